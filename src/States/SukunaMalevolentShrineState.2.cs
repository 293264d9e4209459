using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// Malevolent Shrine: the King stands rooted through a three-second incantation. The shrine rises at his
    /// feet partway in and is activated with his damage when the cast completes; a cast that never closes
    /// refunds its cost.
    /// </summary>
    public sealed class SukunaMalevolentShrineState : BaseSkillState, IPosedState
    {
        private const float ActivationTime = 3f;
        internal const float CastDuration = 3f;
        private const float Settle = 0.4f;

        /// <summary>When the shrine rises at the King's feet during the incantation.</summary>
        private const float ShrineRiseTime = 0.65f;

        /// <summary>How long the screen stays dyed once the domain ignites.</summary>
        private const float DomainVignetteSeconds = 11f;

        /// <summary>The distance, in metres, within which the screen effects reach a viewer.</summary>
        private const float ScreenReach = 40f;

        /// <summary>Cadence of the faint mote-gathering while the ceremony builds.</summary>
        private const float GatherInterval = 0.36f;

        private bool activated;
        private bool raised;
        private bool gravitySuspended;
        private float nextGatherAt;
        private Vector3 lockedFacing;
        private DomainCast cutIn;
        /// <summary>The seal is not a swing — the King holds still through his own incantation, and
        /// the shared manual pose carries that held read.</summary>
        bool IPosedState.DrivesPose => true;
        GojoCpuPose IPosedState.Pose => GojoCpuPose.Signature;
        float IPosedState.PosePhase => AnimationPhase;
        float IPosedState.PoseBob => 0.08f;
        float IPosedState.PosePitch => -1f * 10f;
        bool IPosedState.HoldsSlashPose => false;
        // The signature outranks any other swing on the tick it happens in.
        int IPosedState.PosePriority => 30;

        /// <summary>
        /// Runs 0 to 1 over the cast and stays at 1 during the trailing settle before exit.
        /// </summary>
        internal float AnimationPhase => Mathf.Clamp01(fixedAge / CastDuration);

        public override void OnEnter()
        {
            base.OnEnter();
            base.characterBody.SetAimTimer(CastDuration + 0.5f); // brief cosmetic hold
            // Paired with the Pop in OnExit; every exit path must reach it or the armour stays
            // pushed.
            RootedArmorController.Find(base.characterBody)?.Push();
            // The body hangs where it stands for the length of the cast.
            if (characterMotor && characterMotor.useGravity)
            {
                gravitySuspended = true;
                characterMotor.useGravity = false;
            }
            // Captured once at entry; the rise, seal and per-tick lock all use this facing, so
            // later aim changes do not turn the shrine.
            lockedFacing = characterDirection
                ? Vector3.ProjectOnPlane(characterDirection.forward, Vector3.up).normalized
                : Vector3.ProjectOnPlane(characterBody.transform.forward, Vector3.up).normalized;
            LockMovement();

            BeginCall();
            Util.PlaySound("Play_brother_m2_lunarShard_fire", gameObject);

            // The cut-in announces the domain for the length of the cast, in the shot of the current form.
            cutIn = DomainCutIn.Announce(characterBody,
                GojoSatoruMod.Components.SukunaFormController.Find(characterBody)?.WearsHeian == true
                    ? DomainShots.SukunaHeian : DomainShots.Sukuna, CastDuration, isAuthority);
            if (isAuthority) SukunaAssets.PlayDomain(characterBody.corePosition);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Re-applied every tick, since other systems may write velocity or facing between
            // ticks.
            LockMovement();
            Gather();

            // 0.65 s into the cast, unscaled by attack speed.
            if (!raised && fixedAge >= ShrineRiseTime)
            {
                raised = true;
                characterBody.GetComponent<SukunaShrineController>()
                    ?.Raise(characterBody.footPosition, lockedFacing);
                ShowRise();
            }

            // The raised and activated flags make the rise and seal each happen exactly once even
            // though fixedAge keeps climbing.
            if (!activated && fixedAge >= CastDuration)
            {
                activated = true;
                cutIn?.Seal();
                characterBody.GetComponent<SukunaShrineController>()
                    ?.Activate(characterBody.footPosition, lockedFacing, damageStat);
                ShowSeal();
                Util.PlaySound("Play_voidRaid_snipe_shoot_final", gameObject);
            }

            // A 0.4 s hold after the seal before handing back to the main state.
            if (fixedAge >= CastDuration + 0.4f && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        /// <summary>The ceremony's first breath: a veil over nearby screens and a red implosion at the
        /// King's feet that closes as the shrine rises.</summary>
        private void BeginCall()
        {
            // The first ring is due one interval in; the opening implosion covers the time before
            // it.
            nextGatherAt = GatherInterval;
            float nearness = SukunaFxKit.Nearness(characterBody.corePosition, ScreenReach);
            // Viewers beyond ScreenReach, where nearness is near zero, get no screen veil at all.
            if (nearness > 0.02f)
            {
                JujutsuFxScreen.Vignette(SukunaAssets.Curse, CastDuration + 0.6f, 0.28f * nearness);
            }
            SukunaFxKit.Implosion(characterBody.footPosition, SukunaAssets.Crimson,
                JujutsuFxScale.Of(characterBody, 7f), ShrineRiseTime, includeNoAnyPlayer: true);
        }

        /// <summary>The gathering telegraph: rings breathe in toward the feet at a relaxed cadence,
        /// tighter and denser as the cast runs out.</summary>
        private void Gather()
        {
            // Stops once the seal has fired, so no gather rings overlap the seal effects.
            if (activated || fixedAge < nextGatherAt) return;
            nextGatherAt = fixedAge + GatherInterval;
            // Shrinks the ring from 9 to 4 and raises motes from 10 to 26 across the cast; at 1.5
            // s, halfway, that is a size of 6.5 and 18 motes.
            float frac = Mathf.Clamp01(fixedAge / ActivationTime);
            Vector3 at = characterBody.footPosition;
            SukunaFxKit.Implosion(at, SukunaAssets.Crimson, JujutsuFxScale.Of(characterBody,
                Mathf.Lerp(9f, 4f, frac)), GatherInterval * 1.2f, includeNoAnyPlayer: false);
            JujutsuMotes.Burst(at, Vector3.up, SukunaAssets.Crimson,
                JujutsuFxScale.Of(characterBody, 2f),
                intensity: Mathf.RoundToInt(Mathf.Lerp(10f, 26f, frac)));
        }

        /// <summary>The ground behind the King goes up as the shrine rises: a ring, a scatter of motes
        /// and debris, and a light shake.</summary>
        private void ShowRise()
        {
            // Placed 2.5 m behind the locked facing, where the shrine rises.
            Vector3 at = characterBody.footPosition - lockedFacing * 2.5f;
            float scale = JujutsuFxScale.Of(characterBody, 6f);
            SukunaFxKit.Shockwave(at, Vector3.up, SukunaAssets.Crimson, scale, 0.7f, true);
            JujutsuMotes.Burst(at, Vector3.up, SukunaAssets.Crimson, scale * 0.6f, JujutsuMoteKind.Scorch);
            JujutsuFxDebris.Throw(at, Vector3.up, SukunaAssets.Crimson, scale * 0.5f, 16, gravity: 0f, contract: 0.85f);
            JujutsuFxShake.Tier(at, 0.5f);
        }

        /// <summary>The seal: a hit stop and shake, a flash and lasting veil for nearby screens, a spark
        /// over the core, rings, motes, debris, a light and a scorch mark on the ground.</summary>
        private void ShowSeal()
        {
            Vector3 at = characterBody.footPosition;
            Vector3 core = JujutsuFxScale.Core(characterBody);
            float scale = JujutsuFxScale.Of(characterBody, 9f);

            JujutsuFxHitStop.Hold(characterBody, 0.09f);
            JujutsuFxShake.Domain(at, scale * 3f);

            float nearness = SukunaFxKit.Nearness(core, ScreenReach);
            if (nearness > 0.02f)
            {
                JujutsuFxScreen.Flash(new Color(1f, 0.82f, 0.84f, 0.5f * nearness), 0.26f);
                JujutsuFxScreen.Vignette(SukunaAssets.Curse, DomainVignetteSeconds, 0.5f * nearness);
            }
            SukunaFxKit.Spark("SukunaShrineSeal", core, SukunaAssets.Slash,
                scale * 0.8f, Settle, -60f); // the flat cast signature
            SukunaFxKit.Shockwave(at, Vector3.up, SukunaAssets.Slash, scale * 2.2f, 0.9f, true); // slab breach
            // The seal lifts the shrine: a rising ring around the core, then motes and debris where the mold lay.
            SukunaFxKit.Shockwave(core, Vector3.up, SukunaAssets.Crimson, scale * 1.4f, 0.7f, false);
            JujutsuMotes.Burst(at, Vector3.up, SukunaAssets.Crimson, scale, JujutsuMoteKind.Scorch);
            JujutsuMotes.Burst(at, Vector3.up, SukunaAssets.Curse, scale * 0.9f, JujutsuMoteKind.Residue);
            JujutsuFxDebris.Throw(at, Vector3.up, SukunaAssets.Crimson, scale * 0.7f, 24, gravity: 0f, contract: 1f);
            JujutsuFxLights.Borrow(core,
                Color.Lerp(SukunaAssets.Slash, Color.white, 0.4f), 16f,
                Mathf.Clamp(scale * 3f, 12f, 45f), 0.2f);
            JujutsuFxScorch.Mark(at, SukunaAssets.Crimson, scale * 1.6f, 26f, true);
        }

        /// <summary>The King holds still through the cast: velocity and root motion zeroed each tick and
        /// the body pinned to the cast-start facing, so nothing turns it mid-incantation.</summary>
        private void LockMovement()
        {
            // Only the owning client drives the motor and facing; other peers take them from the
            // network.
            if (!isAuthority) return;
            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.rootMotion = Vector3.zero;
            }
            // Skipped when the locked facing is degenerate, so a zero vector is never written as
            // the facing.
            if (characterDirection && lockedFacing.sqrMagnitude > 0.01f)
            {
                characterDirection.moveVector = lockedFacing;
                characterDirection.forward = lockedFacing;
            }
        }

        public override void OnExit()
        {
            cutIn?.Release();
            cutIn = null;
            // A state that raised its shrine but ended before the cast resolved (death, stun, an
            // interrupt) leaves a rising shrine with no seal behind it: report it and take it down.
            if (raised && !activated)
            {
                Plugin.Log.LogWarning(
                    $"shrine: call ended unsealed t={fixedAge:0.000}s " +
                    $"authority={isAuthority} server={NetworkServer.active}");
                characterBody.GetComponent<SukunaShrineController>()?.CancelRaise();
            }
            // A cast that never closed costs nothing.
            if (!activated && isAuthority) CursedEnergySkillDef.Refund(activatorSkillSlot);
            RootedArmorController.Find(base.characterBody)?.Pop();
            // Gravity is restored only if this state suspended it, and the flag is cleared so it
            // is never restored twice.
            if (gravitySuspended && characterMotor) characterMotor.useGravity = true;
            gravitySuspended = false;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
