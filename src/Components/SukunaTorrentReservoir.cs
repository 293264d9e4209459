using UnityEngine;

namespace GojoSatoruMod.Components;

/// <summary>
/// The reservoir drawn by the torrent. It refills on its own, but only once draining
/// has stopped for a short while.
/// </summary>
internal sealed class SukunaTorrentReservoir : MonoBehaviour
{
    internal const float Capacity = 100f;

    /// <summary>About three seconds of pour from full.</summary>
    internal const float DrainPerSecond = 33f;

    /// <summary>Roughly a six-second rebuild.</summary>
    internal const float RefillPerSecond = 16f;

    /// <summary>Refilling stops for this long after each drain.</summary>
    internal const float RefillDelay = 0.55f;

    /// <summary>Under this there is not enough to begin.</summary>
    private const float MinimumToOpen = 25f;

    private float amount = Capacity;
    private float lastDrainedAt = -1000f;

    internal float Fraction => Mathf.Clamp01(amount / Capacity);
    internal bool CanOpen => amount >= MinimumToOpen;
    internal bool IsEmpty => amount <= 0f;

    /// <summary>Spends the cost of one tick. False on the tick that leaves the
    /// reservoir empty.</summary>
    internal bool Drain(float deltaTime)
    {
        // Stamped even on the tick that empties it, so refilling always waits RefillDelay after
        // the last drain.
        lastDrainedAt = Time.time;
        amount -= DrainPerSecond * deltaTime;
        // From full at 33 per second, a pour lasts about 3.03 s (100 / 33).
        if (amount > 0f) return true;
        amount = 0f;
        return false;
    }

    private void Update()
    {
        if (amount >= Capacity) return;
        if (Time.time - lastDrainedAt < RefillDelay) return;
        // From empty, refilling takes 0.55 s of delay, then 6.25 s to full (100 / 16).
        amount = Mathf.Min(Capacity, amount + RefillPerSecond * Time.deltaTime);
    }
}
