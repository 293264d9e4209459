/*
 * A held water-jet attack split across two entity states. The main state first runs a wind-up of
 * `WindupDuration` seconds, re-aiming each fixed step while a water orb shrinks at a point just
 * ahead of the body. It then fires, and each fixed step re-aims, draws the stream to the first
 * wall and fires damage capsules along the full `BeamLength` on a timer. Firing ends when the hold
 * check fails or the reservoir drain fails, and on the authority it hands off to the recovery
 * state, which returns to main after `RecoveryDuration`. The `firing` and `stopped` flags select
 * the phase, and `OnExit` releases any effects and sound still held.
 */
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// Water Technique: a held torrent. After a short gather at the chest the stream fires along the
    /// aim and deals damage ticks along a capsule while the button is held and the reservoir lasts.
    /// Releasing the button or running the reservoir dry ends the cast.
    /// </summary>
    public sealed class SukunaWaterBeamState : BaseSkillState, IPosedState
    {
        internal const float WindupDuration = 0.34f;
        internal const float RecoveryDuration = 0.24f;
        /// <summary>
        /// Passed to every jet sound request as its repeat interval.
        /// </summary>
        private const float JetRepeatInterval = 0.96000004f;
        internal const float TickInterval = 0.1f;
        internal const float TickDamage = 1.6f; // 16 a second
        internal const float BeamLength = 55f;
        private const float BeamRadius = 0.7f;
        private const float JetCore = 0.072f;
        private const float JetBody = 0.17f; // width of the drawn stream
        private const float JetHaze  = 0.38f;
        /// <summary>
        /// The orb's radius when the wind-up starts; it shrinks to `GatherEndRadius` by the time
        /// firing begins.
        /// </summary>
        private const float GatherStartRadius = 1.4f;
        private const float GatherEndRadius = 0.12f;
        /// <summary>
        /// Distance in metres ahead of `corePosition`, along the aim, where the gather point sits
        /// and where the stream starts.
        /// </summary>
        private const float GatherForward = 1.35f;

        /// <summary>Lifetime given to the nozzle and jet effects; they are culled when firing stops.</summary>
        private const float HeldLifeCeiling = 30f;
        /// <summary>How long a cast that is not driven by a player's button keeps firing.</summary>
        private const float HeldFireCeiling = 3.030303f;
        private const float SplashInterval = 0.25f;

        /// <summary>
        /// Always a non-zero direction: `UpdateAim` falls back to the body's forward vector when
        /// the aim ray has no usable length.
        /// </summary>
        private Vector3 aimDirection;
        private RuntimeOrbVisual gatherVisual;
        private NativePcmPlayer.PlaybackHandle jetSound;
        /// <summary>
        /// Set to true on the first step past the wind-up and back to false in `StopFiring`.
        /// Together with `stopped`, it decides which branch `FixedUpdate` takes.
        /// </summary>
        private bool firing;
        /// <summary>
        /// Starts at the firing time, so the first damage tick lands on the first firing step.
        /// After that it moves forward by `TickInterval` after each tick.
        /// </summary>
        private float nextTickAt;
        private float nextSplashAt;
        private float firingSince;
        /// <summary>
        /// Once set to true, `FixedUpdate` runs neither branch, so the gather cannot start again
        /// while the state waits for the authority's state change.
        /// </summary>
        private bool stopped;

        private SukunaFxKit.Layered jet;
        private SukunaFxKit.Layered nozzle;

        /// <summary>
        /// Wind-up progress from 0 to 1. For example, 0.17 s into the state gives 0.17 / 0.34 =
        /// 0.5. It stays at 1 while firing.
        /// </summary>
        internal float AnimationPhase => Mathf.Clamp01(fixedAge / WindupDuration);

        bool   IPosedState.DrivesPose     => true;
        GojoCpuPose IPosedState.Pose      => GojoCpuPose.WaterGather;
        float  IPosedState.PosePhase      => AnimationPhase;
        float  IPosedState.PoseBob        => 0.05f;
        float  IPosedState.PosePitch      => -8f;
        bool   IPosedState.HoldsSlashPose => false;
        int    IPosedState.PosePriority   => 10;

        public override void OnEnter()
        {
            base.OnEnter();
            UpdateAim();
            characterBody.SetAimTimer(4.34f);

            gatherVisual = RuntimeVisuals.CreateOrb(GatherPoint(), SukunaAssets.Water, GatherStartRadius, 0f);
            SukunaFxKit.Implosion(GatherPoint(), SukunaAssets.Water, GatherStartRadius * 2.6f, WindupDuration);
            SukunaFxKit.Implosion(GatherPoint(), SukunaAssets.WaterEdge, GatherStartRadius * 3.4f, WindupDuration * 0.78f);
            if (isAuthority)
            {
                SukunaAssets.TryPlayVoice(characterBody.corePosition, TickInterval, SukunaAssets.KnowYourPlaceSound, SukunaAssets.IdiotSound, SukunaAssets.Voice8Sound);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GojoStateUtils.NoSprintDuring(characterBody, isAuthority);

            // Each fixed step takes one of three branches: gather, fire, or nothing once `stopped`
            // is set.
            if (!firing && !stopped)
            {
                UpdateGather();
                if (fixedAge >= WindupDuration)
                {
                    StartFiring();
                }
            }
            else if (firing)
            {
                UpdateFiring();
            }
        }

        private void UpdateAim()
        {
            Vector3 aim = GetAimRay().direction.normalized;
            // Normalizing a zero-length aim gives a zero vector, so this threshold catches that
            // case and falls back to the body's forward.
            aimDirection = aim.sqrMagnitude > 0.01f ? aim : characterBody.transform.forward;
            characterBody.SetAimTimer(0.5f);
            // Face the direction the torrent is going.
            if (characterDirection)
            {
                // When the aim points straight up or down, the flattened vector is near zero, so
                // the facing direction is left unchanged.
                Vector3 flat = Vector3.ProjectOnPlane(aimDirection, Vector3.up);
                if (flat.sqrMagnitude > 0.01f) characterDirection.forward = flat.normalized;
            }
        }

        private Vector3 GatherPoint()
        {
            return characterBody.corePosition + aimDirection * GatherForward;
        }

        private void UpdateGather()
        {
            UpdateAim();
            // `t` eases the orb's radius from 1.4 toward 0.12 across the wind-up. It uses the same
            // ratio as `AnimationPhase`.
            float t = Mathf.Clamp01(fixedAge / WindupDuration);
            if (gatherVisual)
            {
                gatherVisual.SetPosition(GatherPoint());
                gatherVisual.SetRadius(Mathf.Lerp(GatherStartRadius, GatherEndRadius, JujutsuEase.InCubic(t)));
            }
        }

        private void StartFiring()
        {
            firing = true;
            firingSince = fixedAge;
            // Both timers start at the current time, so the first damage tick and the first splash
            // fire on the next firing step.
            nextTickAt = fixedAge;
            nextSplashAt = fixedAge;

            if (gatherVisual)
            {
                gatherVisual.TriggerPulse(0.40f);
            }
            Vector3 origin = GatherPoint();
            SukunaFxKit.Muzzle(origin, aimDirection, SukunaAssets.Water, 0.55f, 3.2f, RecoveryDuration);
            SukunaFxKit.Spark("SukunaTorrentRelease", origin, SukunaAssets.Water, 1.5f, RecoveryDuration, 120f);
            JujutsuMotes.Burst(origin, aimDirection, SukunaAssets.Water, 1.4f, JujutsuMoteKind.Rush, 22);
            JujutsuFxLights.Borrow(origin, Color.Lerp(SukunaAssets.Water, Color.white, 0.4f), 6, 9, 0.12f);
            JujutsuFxShake.Tier(origin, 0.22f);
            // These effects get a long lifetime and are kept as fields, so `DrawJet` can move them
            // every step until `CloseJet` culls them.
            nozzle = SukunaFxKit.Flare("SukunaTorrentNozzle", origin, SukunaAssets.Water, 0.9f, 150f, HeldLifeCeiling);
            jet = SukunaFxKit.Shape("SukunaTorrentJet", origin, Quaternion.identity, SukunaAssets.Water, JujutsuFxTextures.Streak, HeldLifeCeiling);
            PlayJet();
        }

        private void UpdateFiring()
        {
            UpdateAim();
            Vector3 origin = GatherPoint();
            if (gatherVisual)
            {
                gatherVisual.SetPosition(origin);
                gatherVisual.SetRadius(GatherEndRadius);
            }

            // Damage runs the full length; the drawn stream ends at the first wall.
            Vector3 desired = origin + aimDirection * BeamLength;
            // The draw end comes from a world-only raycast, so the stream is drawn short at walls.
            // The damage capsule still uses `desired`, which is always the full 55 m.
            Vector3 blocked = DrawnEnd(origin);
            DrawJet(origin, blocked);

            if (fixedAge >= nextTickAt)
            {
                nextTickAt = fixedAge + TickInterval;
                // Each tick deals `damageStat` × 1.6 with a push of 140 along the aim. The crit
                // roll is made again on every tick.
                JujutsuDamageUtility.FireCapsule(gameObject, GetTeam(), origin, desired, BeamRadius,
                    damageStat * TickDamage, aimDirection * 140f, RollCrit(), 0.4f,
                    DamageTypeCombo.GenericSecondary);
                PlayJet();
            }
            if (fixedAge >= nextSplashAt)
            {
                nextSplashAt = fixedAge + SplashInterval;
                // Splash where the drawn stream ends.
                Splash(blocked);
            }

            // A player-controlled body on its authority keeps firing while `skill2` is down. Every
            // other case fires for `HeldFireCeiling` seconds, about 3.03, from `firingSince`.
            bool held = isAuthority && characterBody.isPlayerControlled
                ? inputBank != null && inputBank.skill2.down
                : fixedAge < firingSince + HeldFireCeiling;
            // Because of short-circuiting, the reservoir is drained only on steps where the hold
            // check passes.
            if (!held || !SpendFromReservoir())
            {
                StopFiring();
            }
        }

        /// <summary>Draw end: <c>min(55 m, first world blocker)</c> along the live aim axis.</summary>
        private Vector3 DrawnEnd(Vector3 start)
        {
            if (Physics.Raycast(start, aimDirection, out RaycastHit block, BeamLength, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                return block.point;
            }
            return start + aimDirection * BeamLength;
        }

        /// <summary>Drains the reservoir on the authority while firing. At zero the cast ends.</summary>
        private bool SpendFromReservoir()
        {
            // Non-authority copies and bodies without a reservoir never end the cast through this
            // method.
            if (!isAuthority) return true;
            SukunaTorrentReservoir reservoir = characterBody.GetComponent<SukunaTorrentReservoir>();
            if (!reservoir) return true;
            // Drains one fixed step's worth. A false result stops the torrent.
            return reservoir.Drain(Time.fixedDeltaTime);
        }

        private void StopFiring()
        {
            jetSound?.RequestStop();
            jetSound = null;
            firing = false;
            // Marks the cast as finished so `FixedUpdate` stops running both the gather and firing
            // branches.
            stopped = true;
            CloseJet();

            if (gatherVisual)
            {
                gatherVisual.BurstAndDestroy(0.836f, 0.16f);
                // The orb is cleared here after its burst, so `OnExit` does not destroy it a
                // second time.
                gatherVisual = null;
            }

            if (isAuthority)
            {
                // Only the authority changes state. Other copies stay stopped until that change
                // reaches them.
                outer.SetNextState(new SukunaWaterBeamRecoveryState());
            }
        }

        private void PlayJet()
        {
            jetSound = GojoAssets.PlayAttackSound(SukunaAssets.WaterJetSound, GatherPoint(), 0.05f, JetRepeatInterval, "Sukuna");
        }

        /// <summary>Draws the live torrent as a straight ribbon from the mouth to the draw end, with
        /// the nozzle flickering at the mouth.</summary>
        private void DrawJet(Vector3 start, Vector3 end)
        {
            // One flicker value drives both the nozzle and the stream, so their size and
            // brightness pulse together.
            float mouth = JujutsuEase.FlickerScaled(Time.time, 0.86f, 44f);
            if (nozzle != null)
            {
                if (nozzle.Alive)
                {
                    nozzle.Place(start);
                    nozzle.Size(0.85f * mouth);
                    nozzle.Envelope(mouth);
                }
                else nozzle = null;
            }

            if (jet == null) return;
            if (!jet.Alive) { jet = null; return; }

            Vector3 offset = end - start;
            // When a wall is 0.2 m or closer to the mouth, the stream is hidden instead of being
            // drawn as a ribbon too short to see.
            if (offset.magnitude <= 0.2f)
            {
                // A wall on the nose: nothing to draw.
                jet.Envelope(0f);
                return;
            }

            // The ribbon points are offsets from `start`, so the effect is placed at the mouth
            // first.
            jet.Place(start);
            List<Vector3> points = SukunaFxKit.Path();
            // Builds eleven evenly spaced points: 0, 0.1, … 1.0 of the offset. For a 20 m offset
            // they are 2 m apart.
            for (int w = 0; w <= 10; w++) points.Add(offset * (w / 10f));
            SukunaFxKit.Ribbon(jet, points, SukunaFxKit.TowardCamera(start), JetBody * mouth, true, 1f);
            jet.Envelope(mouth);
        }

        /// <summary>Spray where the torrent ends, scaled to the body and the tick damage.</summary>
        private void Splash(Vector3 at)
        {
            // The spray faces back toward the caster, and its size never drops below 0.6.
            JujutsuImpact.Strike(at, -aimDirection, SukunaAssets.Water,
                Mathf.Max(0.6f, JujutsuFxScale.Of(characterBody, 0.55f)),
                JujutsuFxScale.Weight(TickDamage), true, true);
        }

        private void CloseJet()
        {
            if (jet != null) { jet.Cull(); jet = null; }
            if (nozzle != null) { nozzle.Cull(); nozzle = null; }
        }

        /// <summary>
        /// `OnExit` also runs when the state is interrupted during the wind-up or while firing. It
        /// culls the jet effects, stops the sound and destroys the orb outright instead of bursting
        /// it.
        /// </summary>
        public override void OnExit()
        {
            CloseJet();
            jetSound?.RequestStop();
            jetSound = null;
            if (gatherVisual)
            {
                Destroy(gatherVisual.gameObject);
                gatherVisual = null;
            }
            base.OnExit();
        }

        /// <summary>
        /// Only an interrupt of `PrioritySkill` or higher can cut the torrent short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    /// <summary>
    /// Short recovery after the torrent, holding the gather pose.
    /// </summary>
    public sealed class SukunaWaterBeamRecoveryState : BaseState, IPosedState
    {
        bool   IPosedState.DrivesPose     => true;
        GojoCpuPose IPosedState.Pose      => GojoCpuPose.WaterGather;
        /// <summary>
        /// Holds the gather pose at its end, matching the phase value the main state had while
        /// firing.
        /// </summary>
        float  IPosedState.PosePhase      => 1f;
        float  IPosedState.PoseBob        => 0.05f;
        float  IPosedState.PosePitch      => -8f;
        bool   IPosedState.HoldsSlashPose => false;
        int    IPosedState.PosePriority   => 10;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GojoStateUtils.NoSprintDuring(characterBody, isAuthority);
            // The timer is shared with the main state's constant. Only the authority returns to
            // main, and other copies follow that change.
            if (fixedAge >= SukunaWaterBeamState.RecoveryDuration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
