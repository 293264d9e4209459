/*
 * Casts the domain. The body is rooted in place, gravity is suspended and facing is locked for a
 * fixed three seconds. Gathering effects pulse at intervals, the shrine is raised at 0.65 s and
 * sealed at 3 s with the current damage stat. After a 0.4 s settle the authority returns to the
 * main state. The facing captured on entry is shared with the shrine controller for both the raise
 * and the seal. OnExit undoes what entry set up: it releases the cut-in, cancels a raise that was
 * never sealed, refunds the cost if the seal never happened, pops the armor and restores gravity
 * only if this state turned it off. Through IPosedState it reports a domain-cast pose whose phase
 * follows the cast.
 */
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    public sealed class SukunaMalevolentShrineState : EntityStates.BaseSkillState,
        IPosedState
    {
        /// <summary>
        /// Both times are fixed seconds, not scaled by attack speed. ActivationTime gates the seal
        /// and paces the gather effects, while CastDuration sets the pose phase, the aim timer and
        /// the cut-in length.
        /// </summary>
        private const float ActivationTime = 3f;
        internal const float CastDuration = 3f;
        private const float Settle = 0.4f;
        private const float ShrineRiseTime = 0.65f;
        /// <summary>
        /// This vignette is started at the seal and outlasts the state, which ends 0.4 s later.
        /// </summary>
        private const float DomainVignetteSeconds = 11f;
        /// <summary>
        /// Distance passed to Nearness. Screen effects play only when the result is above 0.02, and
        /// their strength is scaled by it.
        /// </summary>
        private const float ScreenReach = 40f;
        private const float GatherInterval = 0.36f;
        private bool activated;
        private bool raised;
        /// <summary>
        /// Records that this state switched gravity off, so OnExit turns it back on only in that
        /// case.
        /// </summary>
        private bool gravitySuspended;
        private float nextGatherAt;
        /// <summary>
        /// Flattened once on entry. It pins the body's facing every tick and places the shrine for
        /// both the raise and the seal.
        /// </summary>
        private Vector3 lockedFacing;
        private DomainCast cutIn;

        /// <summary>
        /// Runs from 0 to 1 over the cast, for example 0.5 at 1.5 s. It stays at 1 through the
        /// settle from 3.0 s to 3.4 s.
        /// </summary>
        internal float AnimationPhase
        {
            get { return Mathf.Clamp01(fixedAge / CastDuration); }
        }

        bool IPosedState.DrivesPose
        {
            get { return true; }
        }

        GojoCpuPose IPosedState.Pose
        {
            get { return GojoCpuPose.DomainCast; }
        }

        float IPosedState.PosePhase
        {
            get { return AnimationPhase; }
        }

        float IPosedState.PoseBob
        {
            get { return 0.08f; }
        }

        float IPosedState.PosePitch
        {
            get { return -10f; }
        }

        bool IPosedState.HoldsSlashPose
        {
            get { return false; }
        }

        int IPosedState.PosePriority
        {
            get { return 30; }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(CastDuration + 0.5f);
            // Pushed here and popped in OnExit, so the two calls stay paired on every exit path.
            RootedArmorController.Find(characterBody)?.Push();

            if (characterMotor && characterMotor.useGravity)
            {
                gravitySuspended = true;
                characterMotor.useGravity = false;
            }
            // If the facing is vertical, the projection is zero. LockMovement then skips setting
            // the facing because its squared length is not above 0.01.
            lockedFacing = characterDirection
                ? Vector3.ProjectOnPlane(characterDirection.forward, Vector3.up).normalized
                : Vector3.ProjectOnPlane(
                    characterBody.transform.forward, Vector3.up).normalized;

            // Called once on entry so the body stops at once, not one tick later.
            LockMovement();
            BeginCall();
            Util.PlaySound("Play_brother_m2_lunarShard_fire", gameObject);
            // The cut-in announces the domain for the length of the cast, in the shot of the current form.
            cutIn = DomainCutIn.Announce(characterBody,
                GojoSatoruMod.Components.SukunaFormController.Find(characterBody)?.WearsHeian == true
                    ? DomainShots.SukunaHeian : DomainShots.Sukuna, CastDuration, isAuthority);
            if (isAuthority)
            {
                SukunaAssets.PlayDomain(characterBody.corePosition);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            LockMovement();
            Gather();
            // Each stage runs once and in order: the raise at 0.65 s, then the seal at 3 s. The
            // flags keep them from repeating.
            if (!raised && fixedAge >= ShrineRiseTime)
            {
                raised = true;
                characterBody.GetComponent<SukunaShrineController>()
                    ?.Raise(characterBody.footPosition, lockedFacing);
                ShowRise();
            }

            if (!activated && fixedAge >= ActivationTime)
            {
                activated = true;
                cutIn?.Seal();
                // The damage stat is read at the moment of the seal, not at entry.
                characterBody.GetComponent<SukunaShrineController>()
                    ?.Activate(
                        characterBody.footPosition,
                        lockedFacing,
                        damageStat);
                ShowSeal();
                Util.PlaySound("Play_voidRaid_snipe_shoot_final", gameObject);
            }
            // With a 3 s activation and a 0.4 s settle, the state ends at 3.4 s.
            if (fixedAge >= ActivationTime + Settle && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        private void BeginCall()
        {
            // The first gather pulse is due at 0.36 s, not on the first tick.
            nextGatherAt = GatherInterval;
            float near = SukunaFxKit.Nearness(characterBody.corePosition, ScreenReach);
            if (near > 0.02f)
            {
                JujutsuFxScreen.Vignette(SukunaAssets.Curse, ActivationTime + 0.6f, 0.28f * near);
            }
            SukunaFxKit.Implosion(
                characterBody.footPosition,
                SukunaAssets.Crimson,
                JujutsuFxScale.Of(characterBody, 7f),
                ShrineRiseTime);
        }

        private void Gather()
        {
            // No gather pulses play after the seal. Each next pulse is timed from the current age,
            // so pulses follow the fixed-step ticks.
            if (activated || fixedAge < nextGatherAt)
            {
                return;
            }
            nextGatherAt = fixedAge + GatherInterval;

            // Worked example at 1.5 s: progress is 0.5, so the implosion size lerps to 6.5 before
            // body scaling and the mote count to 18.
            float progress = Mathf.Clamp01(fixedAge / ActivationTime);
            Vector3 spot = characterBody.footPosition;
            SukunaFxKit.Implosion(
                spot,
                SukunaAssets.Crimson,
                JujutsuFxScale.Of(characterBody, Mathf.Lerp(9f, 4f, progress)),
                GatherInterval * 1.2f,
                forcePaint: false);
            JujutsuMotes.Burst(
                spot,
                Vector3.up,
                SukunaAssets.Crimson,
                JujutsuFxScale.Of(characterBody, 2f),
                default(JujutsuMoteKind),
                Mathf.RoundToInt(Mathf.Lerp(10f, 26f, progress)));
        }

        private void ShowRise()
        {
            // The rise effects sit 2.5 units behind the feet along the locked facing.
            Vector3 spot = characterBody.footPosition - lockedFacing * 2.5f;
            float scale = JujutsuFxScale.Of(characterBody, 6f);
            SukunaFxKit.Shockwave(spot, Vector3.up, SukunaAssets.Crimson, scale, 0.7f);
            JujutsuMotes.Burst(
                spot, Vector3.up, SukunaAssets.Crimson, scale * 0.6f,
                JujutsuMoteKind.Ember);
            JujutsuFxDebris.Throw(spot, Vector3.up, SukunaAssets.Crimson, scale * 0.5f, 16, 0f, 0.85f);
            JujutsuFxShake.Tier(spot, 0.5f);
        }

        private void ShowSeal()
        {
            Vector3 feet = characterBody.footPosition;
            Vector3 core = JujutsuFxScale.Core(characterBody);
            float scale = JujutsuFxScale.Of(characterBody, 9f);
            JujutsuFxHitStop.Hold(characterBody, 0.09f);
            JujutsuFxShake.Domain(feet, scale * 3f);

            float near = SukunaFxKit.Nearness(core, ScreenReach);
            if (near > 0.02f)
            {
                JujutsuFxScreen.Flash(new Color(1f, 0.82f, 0.84f, 0.5f * near), 0.26f);
                JujutsuFxScreen.Vignette(SukunaAssets.Curse, DomainVignetteSeconds, 0.5f * near);
            }

            SukunaFxKit.Spark(
                "SukunaShrineSeal", core, SukunaAssets.Slash, scale * 0.8f, Settle, -60f);
            SukunaFxKit.Shockwave(
                feet, Vector3.up, SukunaAssets.Slash, scale * 2.2f, 0.9f);
            SukunaFxKit.Shockwave(
                core, Vector3.up, SukunaAssets.Crimson, scale * 1.4f, 0.7f, false);
            JujutsuMotes.Burst(
                feet, Vector3.up, SukunaAssets.Crimson, scale,
                JujutsuMoteKind.Ember);
            JujutsuMotes.Burst(
                feet, Vector3.up, SukunaAssets.Curse, scale * 0.9f,
                JujutsuMoteKind.Curse);
            JujutsuFxDebris.Throw(
                feet, Vector3.up, SukunaAssets.Crimson, scale * 0.7f, 24, 0f, 1f);
            // Settle is reused here as the blend toward white, and the light range is kept between
            // 12 and 45.
            JujutsuFxLights.Borrow(
                core,
                Color.Lerp(SukunaAssets.Slash, Color.white, Settle),
                16f,
                Mathf.Clamp(scale * 3f, 12f, 45f),
                0.2f);
            JujutsuFxScorch.Mark(feet, SukunaAssets.Crimson, scale * 1.6f, 26f, true);
        }

        private void LockMovement()
        {
            // Only the authority writes velocity and facing.
            if (!isAuthority)
            {
                return;
            }
            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.rootMotion = Vector3.zero;
            }
            if (characterDirection && lockedFacing.sqrMagnitude > 0.01f)
            {
                characterDirection.moveVector = lockedFacing;
                characterDirection.forward = lockedFacing;
            }
        }

        public override void OnExit()
        {
            // The cut-in is released whether or not it was sealed.
            cutIn?.Release();
            cutIn = null;
            // Covers a cast cut off between the raise and the seal. It logs the case and withdraws
            // the half-raised shrine.
            if (raised && !activated)
            {
                Plugin.Log.LogWarning(
                    "shrine: call ended unsealed t=" + fixedAge.ToString("0.000") + "s " +
                    "authority=" + isAuthority + " server=" + NetworkServer.active);
                characterBody.GetComponent<SukunaShrineController>()?.CancelRaise();
            }
            // The cost is refunded only when the seal never happened, and only by the authority.
            if (!activated && isAuthority)
            {
                CursedEnergySkillDef.Refund(activatorSkillSlot);
            }
            RootedArmorController.Find(characterBody)?.Pop();
            if (gravitySuspended && characterMotor)
            {
                characterMotor.useGravity = true;
            }
            gravitySuspended = false;
            base.OnExit();
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
        {
            // PrioritySkill holds for the whole state, including the settle after the seal.
            return EntityStates.InterruptPriority.PrioritySkill;
        }
    }
}
