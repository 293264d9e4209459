/*
 * Runs Sukuna's cutting-wall skill in three phases: a wind-up, a strike and a short recovery.
 * During the wind-up, each tick holds the character still, rebuilds an orthonormal basis from the
 * aim ray, grows a ring aperture at the spot ahead and sprays heat motes. When fixedAge reaches
 * WindupDuration, Strike fixes the wall centre, plays the burst and hands the damage to
 * SukunaBladeWallRider along with the shared victim set. The lattice lines are then emitted a few
 * per tick. After RecoveryDuration the authority returns to the main state. Domain-boost factors
 * read on entry scale the damage and the wall's extent.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Sukuna.Visuals;
using GojoSatoruMod.Visuals;
using HG;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    // Fuga: Cleave.  After a wind-up a cutting wall forms a step before
    // Sukuna, its lattice of verticals and crossbands drawn progressively,
    // and is launched forward along its own face.
    public sealed class SukunaBladeWallState : BaseSkillState, IPosedState
    {
        internal const float WindupDuration = 1.35f;
        private const float RecoveryDuration = 0.3f;
        internal const float WallDistance = 6f; // forward of Sukuna's chest
        internal const float WallHalfWidth = 21f;
        internal const float WallHalfHeight = 12f; // ~24m: a real wall to look through
        private const int WallRows = 7;
        private const float RowRadius = 3.3f;

        private const int Verticals = 9;
        /// <summary>
        /// Indices 0 to 8 are verticals and 9 to 15 are crossbands. DrawLine skips the first and
        /// last of each group, so 7 verticals and 5 crossbands actually appear.
        /// </summary>
        private const int TotalLines = Verticals + WallRows;
        /// <summary>
        /// All 16 indices are issued within 0.25s of the strike, which is inside the 0.3s recovery,
        /// so the lattice is complete before the state hands back to main.
        /// </summary>
        private const float WallDrawDuration = 0.25f;
        private const float LatticeTilt = 45f;

        internal const float AdvanceSpeed = 14f;
        internal const float AdvanceDuration = 5f;
        private const float RedrawInterval = 0.18f;
        private const float CutWidth = 0.85f;
        private const float CutOpenShare = 0.22f;
        private const float GatherInterval = 0.17f;
        internal const float WallDamage = 62f;

        private Vector3 direction;
        private Vector3 right;
        private Vector3 up;
        private Vector3 wallCentre;
        private float nextRedrawAt;
        private float nextGatherAt;
        private int drawnLines;
        /// <summary>
        /// Set once by Strike. It gates the wind-up branch of FixedUpdate and the post-strike
        /// drawing.
        /// </summary>
        private bool struck;
        /// <summary>
        /// Both factors stay at 1 until OnEnter reads the domain boost. They are read once, so a
        /// boost change mid-cast has no effect on this cast.
        /// </summary>
        private float empower = 1f;
        private float spread = 1f;
        /// <summary>
        /// A fresh set exists per state instance and is handed to SukunaBladeWallRider.Launch, so
        /// each cast starts with no recorded victims.
        /// </summary>
        private readonly HashSet<HealthComponent> cutVictims = new HashSet<HealthComponent>();
        private SukunaFxKit.Layered aperture;

        bool IPosedState.DrivesPose => HoldsPose;
        GojoCpuPose IPosedState.Pose => GojoCpuPose.Slash;
        float IPosedState.PosePhase => AnimationPhase;
        float IPosedState.PoseBob => 0f;
        float IPosedState.PosePitch => -8f;
        bool IPosedState.HoldsSlashPose => true;
        int IPosedState.PosePriority => 30;

        /// <summary>
        /// Rises from 0 to 1 across the wind-up and then stays at 1. It feeds both the pose phase
        /// and the aperture's growth.
        /// </summary>
        internal float AnimationPhase => Mathf.Clamp01(fixedAge / WindupDuration);
        private float HalfWidth => WallHalfWidth * spread;
        private float HalfHeight => WallHalfHeight * spread;
        // The lattice lines reach to the wall's corners.
        private float LatticeReach => Mathf.Sqrt(HalfWidth * HalfWidth + HalfHeight * HalfHeight);

        // Past the strike the pose is held a while longer.
        private const float PoseHoldAfterStrike = 1f;
        internal bool HoldsPose => !struck || fixedAge < WindupDuration + PoseHoldAfterStrike;

        public override void OnEnter()
        {
            base.OnEnter();
            // Keeps the aim held for the whole wind-up plus a 0.3s margin.
            base.characterBody.SetAimTimer(WindupDuration + 0.3f);
            // This Push is matched by the Pop in OnExit. The null-conditional skips both calls
            // when the body has no such controller.
            GojoSatoruMod.Components.RootedArmorController.Find(base.characterBody)?.Push();
            empower = SukunaDomainBoost.DamageFactor(base.characterBody);
            spread = SukunaDomainBoost.SizeFactor(base.characterBody);
            UpdateBasis();
            if ((bool)base.characterMotor) base.characterMotor.velocity = Vector3.zero;
            JujutsuSfxAssets.PlayLightWhoosh(base.characterBody.corePosition, 0.55f);
            OpenAperture();
            // The laugh plays only on the authority.
            if (base.isAuthority) SukunaAssets.PlayLaugh(base.characterBody.corePosition);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!struck)
            {
                if ((bool)base.characterMotor)
                    base.characterMotor.velocity = Vector3.zero;
                UpdateBasis();
                DrawAperture();
                Gather();
                // Strike sets struck, so this branch runs only once. The post-strike lattice
                // drawing below then runs in the same tick.
                if (fixedAge >= WindupDuration) Strike();
            }
            // The lattice draws in after the strike.
            if (struck && drawnLines < TotalLines)
                DrawWallProgressively();
            // Only the authority changes state, and only once the recovery has passed: for
            // example, at fixedAge 1.65 or later.
            if (struck && fixedAge >= WindupDuration + RecoveryDuration && isAuthority) outer.SetNextStateToMain();
        }

        private void Advance()
        {
            if (fixedAge - WindupDuration > AdvanceDuration) return;
            Vector3 from = wallCentre;
            wallCentre += direction * (AdvanceSpeed * Time.fixedDeltaTime);
            SweepSlab(from, wallCentre);
            if (drawnLines < TotalLines)
                DrawWallProgressively();
            else if (fixedAge >= nextRedrawAt)
            {
                nextRedrawAt = fixedAge + RedrawInterval;
                for (int i = 0; i < TotalLines; i++)
                    DrawLine(i, RedrawInterval * 1.35f);
            }
        }

        private void DrawWallProgressively()
        {
            if (drawnLines >= TotalLines) return;
            float elapsed = fixedAge - WindupDuration;
            // The target line count grows linearly with time since the strike. For example, 0.1s
            // gives ceil(16 × 0.4) = ceil(6.4) = 7 lines, and anything past 0.25s clamps to 16.
            int target = Mathf.Clamp(
                Mathf.CeilToInt(TotalLines * (elapsed / WallDrawDuration)), 0, TotalLines);
            while (drawnLines < target)
            {
                // Skipped indices are counted too, so drawnLines reaches TotalLines even though
                // only 12 lines are visible.
                DrawLine(drawnLines, 0.7f);
                drawnLines++;
            }
        }

        private void DrawLine(int index, float lifetime)
        {
            // The lattice is rotated 45° about the travel direction. At spread 1, reach is
            // sqrt(21² + 12²) ≈ 24.19m.
            Quaternion tilt = Quaternion.AngleAxis(LatticeTilt, direction);
            Vector3 tiltedRight = tilt * right;
            Vector3 tiltedUp = tilt * up;
            float reach = LatticeReach;
            // Verticals first, then the crossbands.
            if (index < Verticals)
            {
                if (index == 0 || index == Verticals - 1) return; // open eaves
                // Index 4 gives t = 0.5 and x = 0, which is the vertical through the wall centre.
                float t = index / (float)(Verticals - 1);
                float x = Mathf.Lerp(-reach, reach, t);
                Cut(wallCentre + tiltedRight * x, tiltedUp, reach, lifetime, SukunaAssets.Slash);
                return;
            }
            int row = index - Verticals;
            if (row == 0 || row == WallRows - 1) return; // open sky, open ground
            // Row 3 gives 3/6 = 0.5 and y = 0, the crossband through the centre. Rows 2 and 4 are
            // crimson; rows 1, 3 and 5 are grey.
            float y = Mathf.Lerp(-reach, reach, row / (float)(WallRows - 1));
            // Alternate rows carry the crimson.
            Cut(wallCentre + tiltedUp * y, tiltedRight, reach,
                lifetime, row % 2 == 0 ? SukunaAssets.Crimson : SukunaVisuals.GreySlash);
        }

        // One line, swept open from its centre over its life.
        private void Cut(Vector3 centre, Vector3 axis, float reach, float lifetime, Color colour)
        {
            var cut = SukunaFxKit.Shape("SukunaLatticeCut", centre, Quaternion.identity,
                                        colour, JujutsuFxTextures.Blade, lifetime);
            if (cut == null) return;
            // Copied into a local so the ribbon keeps the facing that applied when the cut was
            // made.
            Vector3 face = direction;
            JujutsuFxSequence.Run(lifetime).While(t =>
            {
                // The 0.04 floor keeps a visible sliver of the line before the opening ease
                // starts.
                float open = Mathf.Max(0.04f,
                    JujutsuEase.OutExpo(JujutsuEase.Window(t, 0f, CutOpenShare)));
                List<Vector3> path = SukunaFxKit.Path();
                // Ten points spaced evenly from -reach·open to +reach·open along the line's axis,
                // relative to the shape.
                for (int i = 0; i <= 9; i++)
                    path.Add(axis * Mathf.Lerp(-reach * open, reach * open, i / 9f));
                SukunaFxKit.Ribbon(cut, path, face, CutWidth, true, 1f);
                cut.Envelope(JujutsuEase.Snap(t, 0.34f));
            });
        }

        private void UpdateBasis()
        {
            Vector3 aim = GetAimRay().direction;
            // A near-zero aim falls back to the body's forward, so normalizing never divides by
            // almost nothing.
            if (aim.sqrMagnitude < 0.01f) aim = base.characterBody.transform.forward;
            direction = aim.normalized;
            // For an aim of (0,0,1), this gives right = (1,0,0), and the line below yields up =
            // (0,1,0).
            right = Vector3.Cross(Vector3.up, direction);
            // Near-vertical aim makes the cross with world up vanish. The body's forward is tried
            // first, then world right.
            if (right.sqrMagnitude < 0.001f)
            {
                right = Vector3.Cross(base.characterBody.transform.forward, direction);
                if (right.sqrMagnitude < 0.001f) right = Vector3.Cross(Vector3.right, direction);
            }
            right.Normalize();
            // Direction, right and up form an orthonormal basis for every offset used by the wall.
            up = Vector3.Cross(direction, right).normalized;
        }

        // Where the wall will stand once it has stepped ahead.
        private Vector3 PlannedCentre()
            => base.characterBody.corePosition + direction * WallDistance;

        private void OpenAperture()
        {
            // The rotation maps the shape's up onto the aim. Its 1.6s lifetime outlasts the 1.35s
            // wind-up.
            aperture = SukunaFxKit.Shape("SukunaBladeWallAperture", PlannedCentre(),
                Quaternion.FromToRotation(Vector3.up, direction),
                SukunaAssets.Slash, null, 1.6f);
            // The first mote burst comes 0.17s into the cast.
            nextGatherAt = GatherInterval;
        }

        private void DrawAperture()
        {
            if (aperture == null) return;
            // Once the shape has expired, the reference is dropped so later ticks return at the
            // null check.
            if (!aperture.Alive) { aperture = null; return; }
            float ease = JujutsuEase.InCubic(AnimationPhase);
            aperture.Place(PlannedCentre(), Quaternion.FromToRotation(Vector3.up, direction));
            // At spread 1, the aperture grows from 21 × 0.12 = 2.52m to 21 × 0.92 = 19.32m.
            float reach = Mathf.Lerp(HalfWidth * 0.12f, HalfWidth * 0.92f, ease);
            float underfill = reach * Mathf.Lerp(RecoveryDuration, 0.07f, ease);
            // The ring's band is reach ± underfill. The 0.05 floor keeps the inner radius
            // positive.
            SukunaFxKit.Ring(aperture, Mathf.Max(0.05f, reach - underfill),
                reach + underfill, 56,
                SukunaFxKit.Seed(base.characterBody.corePosition), 0.5f);
            aperture.Envelope(Mathf.Lerp(0.2f, 1f, ease)
                * JujutsuEase.FlickerScaled(Time.time, 0.72f, 13f));
        }

        private void Gather()
        {
            if (fixedAge < nextGatherAt) return;
            // Each burst schedules the next one 0.17s after the current age.
            nextGatherAt = fixedAge + GatherInterval;
            JujutsuMotes.Burst(base.characterBody.corePosition + direction * 1.1f,
                direction, SukunaAssets.Slash, 1.6f, JujutsuMoteKind.Heat, 9);
        }

        private void Strike()
        {
            struck = true;
            // The wall centre is fixed here, 6m ahead of the core along the final aim.
            wallCentre = PlannedCentre();
            ShowWallBurst(wallCentre);
            JujutsuSfxAssets.PlayHeavyWhoosh(wallCentre, 0.95f);
            JujutsuSfxAssets.PlaySlash(wallCentre, 0.8f);
            base.AddRecoil(-4f, -7f, -1.2f, 1.2f);
            // The damage is damageStat × 62 × empower. Crit is rolled once for the whole wall.
            SukunaBladeWallRider.Launch(gameObject, GetTeam(), damageStat * WallDamage * empower,
                wallCentre, direction, right, up, spread, cutVictims, RollCrit());
            // Logs only when the domain boost has raised damage, and only on the authority.
            if (empower > 1f && isAuthority)
                Plugin.Log.LogInfo($"blade wall: domain cast coef={WallDamage * empower:0.#} " +
                                   $"face={HalfWidth * 2f:0.#}x{HalfHeight * 2f:0.#}m " +
                                   $"empower=x{empower:0.##} spread=x{spread:0.##}");
        }

        private void SweepSlab(Vector3 from, Vector3 to)
        {
            bool crit = RollCrit();
            for (int row = 0; row < WallRows; row++)
            {
                float t = row / (float)(WallRows - 1);
                float height = Mathf.Lerp(-HalfHeight, HalfHeight, t);
                Vector3 offset = up * height;
                JujutsuDamageUtility.FireCapsule(gameObject, GetTeam(),
                    from + offset - right * HalfWidth, to + offset + right * HalfWidth,
                    RowRadius * spread, damageStat * WallDamage * empower, -direction * 900f + Vector3.up * 420f,
                    crit, 1f, DamageTypeCombo.GenericSpecial | DamageType.BypassBlock, cutVictims, null, true);
            }
        }

        private void ShowWallBurst(Vector3 centre)
        {
            float weight = JujutsuFxScale.Weight(WallDamage * empower);
            JujutsuFxHitStop.Hold(base.characterBody, 0.08f);
            JujutsuFxShake.Directional(centre, direction, weight);
            float close = SukunaFxKit.Nearness(centre, HalfWidth * 1.6f);
            // The flash is skipped when the viewer is far away. Its alpha scales with nearness, up
            // to 0.38.
            if (close > 0.02f) JujutsuFxScreen.Flash(new Color(1f, 0.88f, 0.9f, 0.38f * close), RedrawInterval);
            SukunaFxKit.Spark("SukunaBladeWallFlash", centre,
                SukunaAssets.Slash, HalfWidth * 0.55f, 0.34f);
            SukunaFxKit.Shockwave(centre, direction, SukunaAssets.Slash,
                HalfWidth * 0.95f, 0.5f);
            SukunaFxKit.Muzzle(centre, direction, SukunaAssets.Crimson,
                HalfWidth * 0.5f, HalfWidth * 0.7f);
            JujutsuFxLights.Borrow(centre,
                Color.Lerp(SukunaAssets.Slash, Color.white, 0.45f),
                AdvanceSpeed, Mathf.Clamp(HalfWidth * 1.6f, 8f, LatticeTilt), 0.16f);
            // Heat at the step, motes across the panel plane, and haze
            // settling afterwards.
            JujutsuMotes.Burst(centre, direction, SukunaAssets.Slash,
                HalfWidth * 0.35f, JujutsuMoteKind.Shatter, 34);
            JujutsuMotes.Burst(centre, Vector3.up, SukunaAssets.Slash,
                HalfWidth * RecoveryDuration, JujutsuMoteKind.Haze, 0);
            JujutsuFxDebris.Throw(centre, direction, SukunaAssets.Crimson,
                HalfWidth * RecoveryDuration, 18, gravity: 0f, glow: 0.9f);
        }

        public override void OnExit()
        {
            // Pops the armor pushed in OnEnter before the base exit runs.
            GojoSatoruMod.Components.RootedArmorController.Find(base.characterBody)?.Pop();
            base.OnExit();
        }
        /// <summary>
        /// Only interrupts at PrioritySkill or above can cut the cast short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
