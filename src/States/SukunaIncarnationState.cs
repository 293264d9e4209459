using System.Collections.Generic;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    // The opening beat of the change: the body is rooted, sheltered and turned to the camera
    // while the curse gathers at his feet. The form itself only commits in
    // SukunaIncarnationSettleState, which is where the laugh and the reveal happen.
    public sealed class SukunaIncarnationState : BaseState, IPosedState
    {
        internal const float Duration = 1.4f;

        /// <summary>
        /// Exposed for other code; this state itself trims to a literal 0.5 when cut.
        /// </summary>
        internal const float ShelterTail = 0.4f;
        private const float CutShelter = 0.5f;

        // How close you have to be for the forward reveal / center wash to land. A regional
        // effect does not deserve to reach across a map.
        private const float ScreenReach = 40f;

        private const float GatherInterval = 0.3f;

        private bool handedOver;

        // Gravity is suspended for the change and restored on exit, so the body does not
        // sink while it is held in place.
        private bool gravitySuspended;
        private float nextGatherAt;
        /// <summary>
        /// The handle from JujutsuFxScreen.Vignette. It stays 0 if the body was too far for a
        /// vignette to be opened.
        /// </summary>
        private int vignette;
        private Vector3 lockedFacing;
        private GojoFaceCamera faceCamera;

        bool IPosedState.DrivesPose => true;
        GojoCpuPose IPosedState.Pose => GojoCpuPose.SukunaIncarnationCrouch;
        float IPosedState.PosePhase => fixedAge;
        float IPosedState.PoseBob => 0f;
        float IPosedState.PosePitch => -6f;
        bool IPosedState.HoldsSlashPose => false;
        int IPosedState.PosePriority => 40;


        public override void OnEnter()
        {
            base.OnEnter();
            // Covers both stages: 1.4s here, 1.2s in the settle state, plus slack.
            characterBody.SetAimTimer(Duration + 1.7f);

            // A clamped slash wind-in frame must not hold its pose clamp through the form
            // window — the armour pose is this state's to drive for the whole run.
            GojoModelAnimator.Find(characterBody)?.ClearAttackPose();
            RootedArmorController.Find(characterBody)?.Push();
            // Buffs are server state, so clients skip this and rely on replication. The 3s covers
            // both stages together.
            if (NetworkServer.active && RoR2Content.Buffs.HiddenInvincibility)
            {
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 3f);
            }

            // Only marked when gravity was actually on. Exit then never enables gravity on a motor
            // that had it off.
            if (characterMotor && characterMotor.useGravity)
            {
                gravitySuspended = true;
                characterMotor.useGravity = false;
            }

            // Flattened to the ground plane, so the held facing never tilts the body up or down.
            lockedFacing = FlatFacing(characterBody, characterDirection);
            // Also called on the entry frame, so the body is held from the very first tick.
            LockMovement();
            BeginGather();
            JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.82f);
            if (isAuthority)
            {
                // The camera is pushed only on the authority, and OnExit releases it only if it
                // was pushed here.
                faceCamera = GojoFaceCamera.Push(characterBody);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Re-applied every tick because other movement code can write velocity and facing
            // between ticks.
            LockMovement();
            Gather();

            if (fixedAge >= Duration && isAuthority)
            {
                outer.SetNextState(new SukunaIncarnationSettleState());
            }
        }

        // Opens the gather: a screen vignette when close enough, and an implosion at his feet.
        private void BeginGather()
        {
            nextGatherAt = GatherInterval;
            // The vignette strength scales with nearness. Bodies beyond ScreenReach (40m) get no
            // vignette, and the 0.02 floor skips a near-invisible one.
            float near = SukunaFxKit.Nearness(characterBody.corePosition, ScreenReach);
            if (near > 0.02f)
            {
                vignette = JujutsuFxScreen.Vignette(SukunaAssets.Curse, Duration + 1.2f, 0.32f * near);
            }

            // Vignette duration runs Duration + 1.2s, which is long enough to carry through the
            // settle state that takes it over.
            SukunaFxKit.Implosion(characterBody.footPosition, SukunaAssets.Crimson, JujutsuFxScale.Of(characterBody, 8f), 0.7f, true);
        }

        private void Gather()
        {
            if (fixedAge < nextGatherAt)
            {
                return;
            }
            nextGatherAt = fixedAge + GatherInterval;
            float progress = Mathf.Clamp01(fixedAge / Duration);

            Vector3 at = characterBody.footPosition;
            // The implosion tightens from 7 to 3 and the motes grow from 8 to 26 over the stage.
            // At 0.7s (progress 0.5) that is 5 and 17.
            SukunaFxKit.Implosion(at, SukunaAssets.Crimson, JujutsuFxScale.Of(characterBody, Mathf.Lerp(7f, 3f, progress)), 0.36f);
            JujutsuMotes.Burst(at, Vector3.up, SukunaAssets.Fire, JujutsuFxScale.Of(characterBody, 1.8f),
                JujutsuMoteKind.Gather, Mathf.RoundToInt(Mathf.Lerp(8f, 26f, progress)));
        }

        // Holds the body still and facing the locked direction while the change runs.
        private void LockMovement()
        {
            if (isAuthority)
            {
                Hold(characterMotor, characterDirection, lockedFacing);
            }
        }

        /// <summary>
        /// Falls back to the transform when there is no CharacterDirection. A straight-up forward
        /// projects to zero, and Hold then ignores it.
        /// </summary>
        internal static Vector3 FlatFacing(CharacterBody body, CharacterDirection direction)
        {
            return direction
                ? Vector3.ProjectOnPlane(direction.forward, Vector3.up).normalized
                : Vector3.ProjectOnPlane(body.transform.forward, Vector3.up).normalized;
        }

        internal static void Hold(CharacterMotor motor, CharacterDirection direction, Vector3 facing)
        {
            if (motor)
            {
                motor.velocity = Vector3.zero;
                motor.rootMotion = Vector3.zero;
            }
            // The 0.01 threshold leaves the facing untouched when it is zero or degenerate.
            if (direction && facing.sqrMagnitude > 0.01f)
            {
                direction.moveVector = facing;
                direction.forward = facing;
            }
        }

        /// <summary>
        /// Only ever lowers timers, capping every HiddenInvincibility timer at atMost. Shorter
        /// timers and other buffs are untouched, and nothing is added.
        /// </summary>
        internal static void ShortenShelter(CharacterBody body, float atMost)
        {
            // buffs are server state
            if (!NetworkServer.active || !body || !RoR2Content.Buffs.HiddenInvincibility || body.timedBuffs == null)
            {
                return;
            }
            BuffIndex shelter = RoR2Content.Buffs.HiddenInvincibility.buffIndex;
            List<CharacterBody.TimedBuff> all = body.timedBuffs;
            for (int i = 0; i < all.Count; i++)
            {
                CharacterBody.TimedBuff t = all[i];
                if (t != null && t.buffIndex == shelter && t.timer > atMost)
                {
                    t.timer = atMost;
                }
            }
        }

        public override void ModifyNextState(EntityState nextState)
        {
            base.ModifyNextState(nextState);
            // Any other next state, including an interrupt, counts as a cut.
            handedOver = nextState is SukunaIncarnationSettleState;
        }

        public override void OnExit()
        {
            if (faceCamera != null)
            {
                faceCamera.Release();
                faceCamera = null;
            }
            // Pops exactly once, matching the Push in OnEnter. The settle state pushes its own.
            RootedArmorController.Find(characterBody)?.Pop();
            if (gravitySuspended && characterMotor)
            {
                characterMotor.useGravity = true;
            }
            gravitySuspended = false;

            // On a normal hand-off the vignette is left running so the settle stage can continue
            // it.
            if (!handedOver)
            {
                JujutsuFxScreen.ReleaseVignette(vignette);

                // Cut short: the invincibility must not outlast the change.
                ShortenShelter(characterBody, 0.5f);
                Plugin.Log?.LogInfo($"sukuna form: incarnation cut t={fixedAge:0.00}s "
                    + $"authority={isAuthority} server={NetworkServer.active}");
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    // The back half: announce the change. This is where the laugh happens and where the
    // form actually takes hold.
    public sealed class SukunaIncarnationSettleState : BaseState, IPosedState
    {
        /// <summary>
        /// Ends the change: it re-roots the body, predicts the form locally, commits it on the
        /// server and returns to main after Duration.
        /// </summary>
        internal const float Duration = 1.2f;

        // How close you have to be for the forward reveal / center wash to land. A regional
        // effect does not deserve to reach across a map.
        private const float ScreenReach = 40f;
        private const float RevealSideAngle = 32f;
        private const float RevealRise = 0.4f;
        private const float LateSwapAfter = 0.3f;

        private bool gravitySuspended;
        private bool woreHeian;
        private Vector3 lockedFacing;
        private GojoFaceCamera faceCamera;
        private SukunaFormController form;
        private bool ranItsCourse;

        bool IPosedState.DrivesPose => true;
        GojoCpuPose IPosedState.Pose => GojoCpuPose.SukunaIncarnationReveal;
        float IPosedState.PosePhase => Mathf.Clamp01(fixedAge / Duration);
        float IPosedState.PoseBob => 0.08f;
        float IPosedState.PosePitch => -10f;
        bool IPosedState.HoldsSlashPose => false;
        int IPosedState.PosePriority => 40;

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(Duration + 0.5f);
            // The push is balanced by the Pop in this state's own OnExit, independent of the
            // previous state.
            RootedArmorController.Find(characterBody)?.Push();

            // Taken again rather than inherited: it is harmless if the previous state already
            // did it, and it is the only thing that makes this state safe on its own.
            if (characterMotor && characterMotor.useGravity)
            {
                gravitySuspended = true;
                characterMotor.useGravity = false;
            }
            lockedFacing = SukunaIncarnationState.FlatFacing(characterBody, characterDirection);
            LockMovement();

            form = SukunaFormController.Find(characterBody);
            if (form)
            {
                // Recorded before the prediction, so a form that was already worn never triggers
                // the late-swap burst.
                woreHeian = form.WearsHeian;
                form.PredictHeian();
            }
            ShowChange();
            if (isAuthority)
            {
                // The reveal turns the camera onto him from the side.
                faceCamera = GojoFaceCamera.Push(characterBody, RevealSideAngle, RevealRise);
                SukunaAssets.PlayLaugh(characterBody.corePosition);
            }
            if (NetworkServer.active)
            {
                // The commit is server-only. Clients see the result through the per-frame
                // WearsHeian check.
                SukunaForm.CommitHeianServer(characterBody.master);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            LockMovement();

            // The form is re-read every frame, since the server's commit can land later;
            // a late swap gets its own burst.
            if (!woreHeian && form && form.WearsHeian)
            {
                woreHeian = true;
                // A swap within 0.3s counts as part of the opening burst, so no second burst is
                // shown.
                if (fixedAge >= LateSwapAfter)
                {
                    ShowLateSwap();
                }
            }

            if (fixedAge >= Duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        // The first impact of the real change: a flash, a shake, shockwaves at the feet and
        // the core, embers and a light.
        private void ShowChange()
        {
            Vector3 spellCore = characterBody.footPosition;
            Vector3 power = JujutsuFxScale.Core(characterBody);
            float scale = JujutsuFxScale.Of(characterBody, 7f);
            float near = SukunaFxKit.Nearness(power, ScreenReach);

            if (near > 0.02f)
            {
                JujutsuFxScreen.Flash(new Color(1f, 0.8f, 0.74f, 0.55f * near), 0.32f);
            }
            JujutsuFxShake.Domain(spellCore, scale * 3f);

            // The shell crashing open, the torso wreathed in fire, the floor flaring and
            // embers over his head.
            SukunaFxKit.Shockwave(spellCore, Vector3.up, SukunaAssets.Fire, scale * 1.8f, 0.8f, true );
            SukunaFxKit.Shockwave(power, Vector3.up, SukunaAssets.Crimson, scale * 1.1f, 0.6f);
            JujutsuMotes.Burst(power, Vector3.up, SukunaAssets.Curse, JujutsuFxScale.Of(characterBody, 3f),
                JujutsuMoteKind.Fire, 28);
            JujutsuMotes.Burst(spellCore, Vector3.up, SukunaAssets.Fire, scale * 0.5f,
                JujutsuMoteKind.Gather, 0);
            JujutsuFxLights.Borrow(power,
                Color.Lerp(SukunaAssets.Fire, Color.white, 0.35f), 14f, Mathf.Clamp(scale * 3f, 12f, ScreenReach), 0.25f);
            JujutsuSfxAssets.PlayLowThud(power);
        }

        // A burst of curse embers when the form lands late.
        private void ShowLateSwap()
        {
            JujutsuMotes.Burst(JujutsuFxScale.Core(characterBody), Vector3.up, SukunaAssets.Curse, JujutsuFxScale.Of(characterBody, 2.4f),
                JujutsuMoteKind.Fire, 16);
        }

        // Same hold as the opening beat.
        private void LockMovement()
        {
            if (isAuthority)
            {
                SukunaIncarnationState.Hold(characterMotor, characterDirection, lockedFacing);
            }
        }

        public override void ModifyNextState(EntityState nextState)
        {
            base.ModifyNextState(nextState);
            // Only a hand-off to the machine's main state counts as finishing. Null or any other
            // state counts as a cut.
            ranItsCourse = nextState != null && outer
                && nextState.GetType() == outer.mainStateType.stateType;
        }

        public override void OnExit()
        {
            if (faceCamera != null)
            {
                faceCamera.Release();
                faceCamera = null;
            }
            RootedArmorController.Find(characterBody)?.Pop();
            if (gravitySuspended && characterMotor)
            {
                characterMotor.useGravity = true;
            }
            gravitySuspended = false;

            if (!ranItsCourse)
            {
                // Cut here too: cancelling the settle must not leave the full window running
                // with a character who has already stopped fighting.
                SukunaIncarnationState.ShortenShelter(characterBody, RevealRise);
                Plugin.Log?.LogInfo($"sukuna form: settle cut t={fixedAge:0.00}s "
                    + $"authority={isAuthority} server={NetworkServer.active}");
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
