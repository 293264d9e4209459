using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// A water tank that the beam drains and that refills on its own after a short pause.
    /// </summary>
    internal sealed class SukunaTorrentReservoir : MonoBehaviour
    {
        internal const float Capacity = 100f;
        internal const float DrainPerSecond = 33f;   // a full tank is 3.0s of fire
        internal const float RefillPerSecond = 16f;  // 6.25s from empty to full
        internal const float RefillDelay = 0.55f;    // pauses between bursts
        /// <summary>
        /// Opening needs at least 25 of 100, but once open the beam keeps draining down to zero.
        /// </summary>
        private const float MinimumToOpen = 25f;

        private float amount = Capacity;
        /// <summary>
        /// Far in the past, so the refill delay has already run out from the start.
        /// </summary>
        private float lastDrainedAt = -1000f; // first tick fills

        internal float Fraction { get { return Mathf.Clamp01(amount / Capacity); } }
        internal bool CanOpen { get { return amount >= MinimumToOpen; } }
        internal bool IsEmpty { get { return amount <= 0f; } }

        /// <summary>
        /// Returns false once the tank reaches zero; amount is clamped and never stays negative.
        /// </summary>
        internal bool Drain(float deltaTime)
        {
            // Each drain call restarts the refill delay, so refilling only begins 0.55s after the
            // last drain.
            lastDrainedAt = Time.time;
            amount -= DrainPerSecond * deltaTime;
            if (amount > 0f) return true;
            amount = 0f;
            return false;
        }

        private void Update()
        {
            if (amount >= Capacity || Time.time - lastDrainedAt < RefillDelay) return;
            amount = Mathf.Min(Capacity, amount + RefillPerSecond * Time.deltaTime);
        }
    }
}
