/*
 * Plays a fixed-length cast that summons a shadow partway through and refunds a cast cut short
 * before that point. FixedUpdate runs on every instance: motes gather until the summon beat at
 * 0.605 s (0.55 x 1.1), then arrival effects play everywhere. At that beat only the server,
 * outside the Heian form, calls MahoragaSummon.Summon. The authority returns to the main state at
 * 1.1 s, and OnExit decides the refund from the called flag and the elapsed time.
 */
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States;

/// <summary>
/// Ten Shadows: the call of Mahoraga. A brass implosion gathers at the feet
/// and, at the summon beat, the shadow is called on the server. A cast cut
/// short before that beat is refunded.
/// </summary>
public sealed class SukunaTenShadowsState : BaseSkillState, IPosedState
{
    internal const float Duration = 1.1f;
    private const float SummonFraction = 0.55f;
    // A client cuts its refund window slightly short of the server's summon beat.
    private const float JoinedRefundMargin = 0.05f;
    private const float GatherInterval = 0.16f;

    /// <summary>
    /// Brass shifted 40% of the way toward the curse colour.
    /// </summary>
    private static readonly Color DarkBrass =
        Color.Lerp(MahoragaAssets.Brass, SukunaAssets.Curse, 0.4f);

    /// <summary>
    /// Set once at the summon beat on every instance; it stops the gathering and blocks both a
    /// second summon and the refund.
    /// </summary>
    private bool called;
    private float nextGatherAt;

    bool IPosedState.DrivesPose => true;
    GojoCpuPose IPosedState.Pose => GojoCpuPose.TenShadows;
    /// <summary>
    /// Runs from 0 to 1 over the cast and holds at 1 after it.
    /// </summary>
    float IPosedState.PosePhase => Mathf.Clamp01(fixedAge / Duration);
    float IPosedState.PoseBob => 0.04f;
    float IPosedState.PosePitch => -8f;
    bool IPosedState.HoldsSlashPose => false;
    int IPosedState.PosePriority => 30;

    public override void OnEnter()
    {
        base.OnEnter();
        characterBody.SetAimTimer(1.6f);
        GojoModelAnimator.Find(characterBody)?.ClearAttackPose();
        BeginCall();
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        Gather();
        // The beat fires once, on the first fixed step at or past 0.605 s.
        if (!called && fixedAge >= SummonFraction * Duration)
        {
            called = true;
            ShowArrival();
            // Server only.
            if (NetworkServer.active && SukunaForm.Of(characterBody) != SukunaFormKind.Heian)
            {
                CharacterMaster shadow = MahoragaSummon.Summon(characterBody);
                if (!shadow)
                    Plugin.Log?.LogWarning($"sukuna form: ten shadows called nothing owner={characterBody.GetDisplayName()}");
                else
                    MahoragaAdaptation.GrantWorldSlash(shadow.GetBody(), "ten shadows");
            }
        }
        // Only the authority ends the state.
        if (fixedAge >= Duration && isAuthority) outer.SetNextStateToMain();
    }

    private void BeginCall()
    {
        // The implosion at the feet runs up to the summon beat.
        nextGatherAt = GatherInterval;
        SukunaFxKit.Implosion(characterBody.footPosition, DarkBrass,
            JujutsuFxScale.Of(characterBody, 6f), SummonFraction * Duration, true);
        JujutsuSfxAssets.PlayLowThud(characterBody.corePosition, 0.6f, true);
    }

    private void Gather()
    {
        // Bursts roughly every 0.16 s until the shadow is called, near 0.16, 0.32 and 0.48 s.
        if (called || fixedAge < nextGatherAt) return;
        nextGatherAt = fixedAge + GatherInterval;
        JujutsuMotes.Burst(characterBody.corePosition, Vector3.up, DarkBrass,
            JujutsuFxScale.Of(characterBody, 1.2f), JujutsuMoteKind.Trail, 5);
    }

    private void ShowArrival()
    {
        Vector3 point = characterBody.footPosition;
        float radius = JujutsuFxScale.Of(characterBody, 5f);
        SukunaFxKit.Shockwave(point, Vector3.up, DarkBrass, radius, 0.7f, true);
        JujutsuMotes.Burst(point, Vector3.up, DarkBrass, radius * 0.5f, JujutsuMoteKind.Speed, trailCount: 24);
        JujutsuMotes.Burst(point, Vector3.up, DarkBrass, radius * 0.5f, JujutsuMoteKind.Ground);
        JujutsuFxLights.Borrow(point + Vector3.up * 1.2f, Color.Lerp(DarkBrass, Color.white, 0.4f), 9f,
            Mathf.Clamp(radius * 3f, 10f, 30f), 0.2f);
        JujutsuFxShake.Tier(point, 0.45f);
        JujutsuSfxAssets.PlayLowThud(point, 1f);
    }

    public override void OnExit()
    {
        // Refund only a cast that stopped before the shadow was called.
        float refundUntil = SummonFraction * Duration
            - (NetworkServer.active ? 0f : JoinedRefundMargin);
        // Only the authority refunds, and only with no summon and an exit inside the window: a
        // server cast cut at 0.3 s is refunded, one cut at 0.7 s is not.
        if (!called && isAuthority && fixedAge < refundUntil)
        {
            CursedEnergySkillDef.Refund(activatorSkillSlot);
            Plugin.Log?.LogInfo($"sukuna form: ten shadows cut t={fixedAge:0.00}s, refunded");
        }
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}
