using System.Collections.Generic;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// World Cleaving Slash.
    ///
    /// One horizontal stroke, aimed along the camera's bearing. After a short
    /// wind-up the edge sweeps out from a few strides ahead of him across the
    /// whole reach, overruns it a little while fading, and the cut lands on
    /// every station along the line.
    /// </summary>
    public sealed class SukunaWorldSplitState : BaseSkillState, IPosedState
    {
        private const float WindUp = 0.20f;
        private const float SweepSeconds = 0.55f;
        private const float OverrunSeconds = 0.30f;
        private const float Recovery = 0.20f;
        /// <summary>
        /// 0.20 + 0.55 + 0.30 + 0.20 gives 1.25 s; the state hands back to main only once fixedAge
        /// passes this, and only on the authority.
        /// </summary>
        internal const float Duration = WindUp + SweepSeconds + OverrunSeconds + Recovery;

        // The line starts a few strides out rather than at his feet.
        private const float Standoff = 4f;

        internal const float Reach = 120f;

        // How far past Reach the edge carries while it fades.
        private const float Overrun = 46f;
        internal const float HalfWidth = 60f;

        internal const float CutRadius = 3f;
        private const float CutLift = 1.5f;
        private const float StationSpacing = 6f;
        private const int SurfaceEvery = 2;
        private const float GroundProbeLift = 8f;
        private const float GroundProbeDrop = 40f;
        private const float MovementRetained = 0.12f;
        private const float EdgeWidth = 2.4f;
        private const float EdgeThinning = 0.55f;
        private const float EdgeBow = 0.04f;
        private const float LeadStandoff = 1.6f;
        private const float LeadShare = 0.3f;
        private const float LeadWhitening = 0.65f;
        private const float OverrunHold = 0.25f;
        private const float WakeSpacing = 18f;
        private const int WakeSparks = 8;
        private const float WakeRadius = 2.5f;
        private const float LaunchShake = 0.7f;
        private const float LaunchFlash = 0.3f;
        private const float FlashReach = 50f;
        private const float LaunchLightIntensity = 14f;
        private const float LaunchLightRange = 40f;
        private const float LeadLightIntensity = 9f;
        private const float LeadLightRange = 26f;
        private const float LeadLightSeconds = 0.12f;
        private const float TelegraphFade = 0.18f;
        private const float TelegraphWidth = 1.1f;
        private const float EmberInterval = 0.11f;

        // The blade walked down the line once the strike goes.
        private SukunaFxKit.Layered edge;

        // A thinner, whiter panel standing just ahead of the blade.
        private SukunaFxKit.Layered lead;

        // The mark across the ground where the cut begins, drawn from the
        // first frame of the state.
        private SukunaFxKit.Layered telegraph;
        private Vector3 aimDirection;
        private bool cut;
        private float nextEmberAt;
        private float nextWakeAt;
        private float drawnHeight;

        internal const string SplitHit = "sukuna-world-split";

        internal const float NearEndReach = 12f;

        bool IPosedState.DrivesPose { get { return true; } }

        GojoCpuPose IPosedState.Pose
        {
            get { return GojoCpuPose.Confluence; }
        }

        float IPosedState.PosePhase { get { return this.AnimationPhase; } }
        float IPosedState.PoseBob { get { return 0f; } }
        float IPosedState.PosePitch { get { return -8f; } }
        bool IPosedState.HoldsSlashPose { get { return true; } }
        int IPosedState.PosePriority { get { return 30; } }

        private float sweepStartedAt = -1f;

        internal static int StationCount
        {
            get
            {
                // Reach / StationSpacing is 120 / 6 = 20 stations; the floor of 2 keeps a line of
                // two points even if the spacing were raised past the reach.
                return Mathf.Max(2, Mathf.RoundToInt(Reach / StationSpacing));
            }
        }

        internal float AnimationPhase
        {
            // Pose phase runs 0..1 over the first 0.75 s, the wind-up plus the sweep, and holds at
            // 1 through the overrun and recovery.
            get { return Mathf.Clamp01(base.fixedAge / 0.75f); }
        }

        private float drawSweepStartedAt = -1f;

        // The domain's size factor, widening the drawn strike.
        private float spread = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            // The aim is read once on entry; the line keeps this bearing for the whole state even
            // if the camera turns afterwards, though its start still follows his feet.
            this.aimDirection = this.GetAimRay().direction.normalized;
            // A near-zero aim falls back to the body's forward so the flattened line still has a
            // bearing.
            if (this.aimDirection.sqrMagnitude < 0.01f)
            {
                this.aimDirection = base.characterBody.transform.forward;
            }
            base.characterBody.SetAimTimer(1.55f);
            this.spread = SukunaDomainBoost.SizeFactor(base.characterBody);
            this.drawnHeight = base.characterBody.corePosition.y;
            GojoModelAnimator animator = GojoModelAnimator.Find(base.characterBody);
            if (animator)
            {
                animator.TriggerDismantle(Duration);
            }
            JujutsuSfxAssets.PlayMeleeLight(base.characterBody.corePosition);
            this.BuildTelegraph();
        }

        public override void Update()
        {
            base.Update();
            this.DrawTelegraph();
            if (this.drawSweepStartedAt < 0f || this.edge == null)
            {
                return;
            }
            // Placed per frame from the render clock so the edge moves
            // smoothly between fixed steps.
            this.PlaceEdge(base.age - this.drawSweepStartedAt);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GojoStateUtils.SlowMovementDuringAttack(base.characterMotor, base.isAuthority, MovementRetained);

            // The sweep start is latched on the first fixed step at or past WindUp; the cut then
            // fires SweepSeconds later, once, because the cut flag closes this branch.
            if (!this.cut && base.fixedAge >= WindUp)
            {
                if (this.sweepStartedAt < 0f)
                {
                    this.sweepStartedAt = base.fixedAge;
                    // The render-clock start is stored beside the fixed one so Update can measure
                    // the sweep on the same footing it draws with.
                    this.drawSweepStartedAt = base.age;
                    this.BuildEdge();
                    this.Open();
                }
                if (base.fixedAge - this.sweepStartedAt >= SweepSeconds)
                {
                    this.cut = true;
                    this.Cut();
                }
            }
            else if (!this.cut)
            {
                // Embers only run in the wind-up; once the cut has landed neither branch runs.
                this.Gather();
            }

            if (base.fixedAge >= Duration && base.isAuthority)
            {
                this.outer.SetNextStateToMain();
            }
        }

        // Where the strike falls, as world positions: the distance it holds
        // off him, and the far end. The line is taken from the aim ray,
        // projected flat, so it lies where you are pointing.
        private void GroundLine(out Vector3 near, out Vector3 far)
        {
            Vector3 direction = this.Flatten(this.aimDirection);
            Vector3 foot = base.characterBody.footPosition;
            near = foot + direction * Standoff;
            far = foot + direction * (Standoff + Reach);
        }

        // Normalized horizontal direction, falling back to the body's own
        // forward when the supplied direction degenerates to zero.
        private Vector3 Flatten(Vector3 direction)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                direction = base.characterBody.transform.forward;
                direction.y = 0f;
                if (direction.sqrMagnitude < 0.001f)
                {
                    direction = Vector3.forward;
                }
            }
            return direction.normalized;
        }

        // The horizontal either side of a cut running along travel.
        private static Vector3 Across(Vector3 travel, Vector3 fallback)
        {
            travel.y = 0f;
            if (travel.sqrMagnitude < 0.001f)
            {
                travel = fallback;
                travel.y = 0f;
                if (travel.sqrMagnitude < 0.001f)
                {
                    travel = Vector3.forward;
                }
            }
            return Vector3.Cross(Vector3.up, travel.normalized).normalized;
        }

        // The points a line's cut is laid over, each read at the ground
        // height where that point stands.
        private static void WalkStations(Vector3 near, Vector3 far, float firstHeight, List<Vector3> into)
        {
            into.Clear();
            int stations = StationCount;
            float ground = firstHeight;
            for (int i = 0; i < stations; i++)
            {
                // Stations sit at the middle of each equal segment, (i + 0.5) / stations; with 20
                // stations the first lies 3 m past near and the last 3 m short of far.
                Vector3 at = Vector3.Lerp(near, far, (i + 0.5f) / stations);
                // Each probe starts from the previous station's height rather than the body's, so
                // the line follows slopes step by step, and a gap in the ground carries the last
                // height on.
                ground = HeightAt(at, ground);
                at.y = ground;
                into.Add(at);
            }
        }

        // The height of the ground under a point, lifted slightly; open air
        // carries the last height on unchanged rather than dropping it to 0.
        private static float HeightAt(Vector3 at, float lastHeight)
        {
            RaycastHit hit;
            // The ray starts GroundProbeLift above the last height and reaches GroundProbeDrop
            // down, so it finds ground from 8 m above to 32 m below the last height; anything
            // outside that band reads as open air.
            if (Physics.Raycast(new Vector3(at.x, lastHeight + GroundProbeLift, at.z), Vector3.down, out hit,
                    GroundProbeDrop, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // CutLift raises the station off the hit point so the capsule sits through the
                // ground's surface rather than half under it.
                return hit.point.y + CutLift;
            }
            return lastHeight;
        }

        // The mark drawn across the ground where the cut will begin.
        private void BuildTelegraph()
        {
            Vector3 near;
            Vector3 far;
            this.GroundLine(out near, out far);
            Vector3 centre = near;
            centre.y = base.characterBody.corePosition.y;
            this.telegraph = SukunaFxKit.Shape(
                "SukunaWorldSplitMark",
                centre,
                Quaternion.identity,
                SukunaAssets.Slash,
                JujutsuFxTextures.Blade,
                0.43f);
            this.nextEmberAt = EmberInterval;
        }

        // Grows the mark to full width over the first moment, then fades it.
        private void DrawTelegraph()
        {
            if (this.telegraph == null || !base.characterBody)
            {
                return;
            }
            if (!this.telegraph.Alive)
            {
                this.telegraph = null;
                return;
            }
            Vector3 near;
            Vector3 far;
            this.GroundLine(out near, out far);
            Vector3 across = Across(far - near, base.characterBody.transform.forward);
            // The mark widens over the first 0.2 s from 15% to the full half-width, then fades
            // across TelegraphFade, so it is gone by about 0.38 s, before the sweep ends.
            float grow = JujutsuEase.InCubic(Mathf.Clamp01(base.age / 0.2f));
            float fade = base.age <= 0.2f
                ? 1f
                : 1f - JujutsuEase.OutCubic(
                    Mathf.Clamp01((base.age - 0.2f) / TelegraphFade));
            Vector3 centre = near;
            centre.y = base.characterBody.corePosition.y;
            this.telegraph.Place(centre);
            float half = HalfWidth * spread * Mathf.Lerp(0.15f, 1f, grow);
            List<Vector3> path = SukunaFxKit.Path();
            for (int i = 0; i <= 12; i++)
            {
                path.Add(across * Mathf.Lerp(-half, half, i / 12f));
            }
            SukunaFxKit.Ribbon(this.telegraph, path, Vector3.up, TelegraphWidth, true, grow);
            this.telegraph.Envelope(grow * fade
                * JujutsuEase.FlickerScaled(Time.time, 0.68f, 19f));
        }

        // Embers drifting up along the start of the line during the wind-up.
        private void Gather()
        {
            if (!base.characterBody || base.fixedAge < this.nextEmberAt)
            {
                return;
            }
            this.nextEmberAt = base.fixedAge + EmberInterval;
            Vector3 near;
            Vector3 far;
            this.GroundLine(out near, out far);
            Vector3 across = Across(far - near, base.characterBody.transform.forward);
            // Repeat over 2 minus 1 slides t from -1 to 1 and jumps back, so embers walk across
            // half the strike's half-width either side of the line's start.
            float t = Mathf.Repeat(base.fixedAge * 3.1f, 2f) - 1f;
            Vector3 spot = near + across * (t * HalfWidth * 0.5f);
            spot.y = base.characterBody.corePosition.y;
            JujutsuMotes.Burst(
                spot, Vector3.up, SukunaAssets.Slash,
                WakeRadius,
                JujutsuMoteKind.Ember,
                7);
        }

        private void BuildEdge()
        {
            Vector3 near;
            Vector3 far;
            this.GroundLine(out near, out far);
            float width = 1.0500001f;
            this.edge = SukunaFxKit.Shape("SukunaWorldSplitEdge", near, Quaternion.identity,
                SukunaAssets.Slash, JujutsuFxTextures.Blade, width);
            this.lead = this.edge == null ? null : SukunaFxKit.Shape(
                "SukunaWorldSplitLead", near, Quaternion.identity,
                Color.Lerp(SukunaAssets.Slash, Color.white, LeadWhitening),
                JujutsuFxTextures.Blade, width);
            this.drawnHeight = base.characterBody.corePosition.y;
            this.nextWakeAt = 0f;
        }

        // The burst, light, shake and flash where the strike leaves his hand.
        private void Open()
        {
            Vector3 near;
            Vector3 far;
            this.GroundLine(out near, out far);
            Vector3 forward = (far - near).normalized;
            Vector3 at = near;
            at.y = base.characterBody.corePosition.y;

            SukunaFxKit.Spark("SukunaWorldSplitBirth", at, SukunaAssets.Slash, 7.2f, 0.28f, 40f);
            SukunaFxKit.Muzzle(at, forward, SukunaAssets.Crimson, 6f, 24f, 0.3f);
            JujutsuFxLights.Borrow(
                at,
                Color.Lerp(SukunaAssets.Slash, Color.white, LeadWhitening),
                LaunchLightIntensity,
                LaunchLightRange,
                0.16f);
            JujutsuFxShake.Directional(at, forward, LaunchShake);
            float nearness = SukunaFxKit.Nearness(at, FlashReach);
            // Flashes too faint to notice are skipped; nearness falls with distance from the
            // launch point out to FlashReach.
            if (nearness > 0.02f)
            {
                JujutsuFxScreen.Flash(
                    new Color(1f, 0.9f, 0.88f, LaunchFlash * nearness), 0.16f);
            }
            JujutsuSfxAssets.PlayHeavyWhoosh(at, 0.9f);
        }

        // How far the strike has come since it left him: accelerating over
        // the sweep, then easing out across the overrun.
        private static float Flown(float elapsed)
        {
            if (elapsed <= SweepSeconds)
            {
                // InQuad makes the blade accelerate: halfway through the sweep it has covered only
                // a quarter of Reach, 30 m.
                return Reach * JujutsuEase.InQuad(Mathf.Clamp01(elapsed / SweepSeconds));
            }
            // The overrun continues from exactly Reach so there is no jump at the join, and eases
            // out to Reach + Overrun, 166 m, past which it stops.
            return Reach + Overrun * JujutsuEase.OutCubic(
                Mathf.Clamp01((elapsed - SweepSeconds) / OverrunSeconds));
        }

        // Places the blade where the sweep has carried it along the ground,
        // the lead panel just ahead of it, and sheds the wake behind.
        private void PlaceEdge(float elapsed)
        {
            if (this.edge == null)
            {
                return;
            }
            if (!this.edge.Alive)
            {
                // Once the edge has expired, the lead is dropped with it so neither is placed
                // again.
                this.edge = this.lead = null;
                return;
            }

            Vector3 near;
            Vector3 far;
            this.GroundLine(out near, out far);
            Vector3 travel = far - near;
            Vector3 forward = travel.normalized;
            Vector3 across = Across(travel, base.characterBody.transform.forward);

            float flown = Flown(elapsed);
            Vector3 centre = near + forward * flown;
            // The blade's height is probed from its last drawn height each frame, so it rides the
            // ground and holds level over open air.
            this.drawnHeight = HeightAt(centre, this.drawnHeight);
            centre.y = this.drawnHeight;

            this.edge.Place(centre);
            // Launch spans sweep and overrun, 0.85 s, thinning the blade from EdgeWidth to 55% of
            // it across the whole flight.
            float launch = Mathf.Clamp01(
                elapsed / (SweepSeconds + OverrunSeconds));
            float half = HalfWidth * spread;
            float width = EdgeWidth
                * Mathf.Lerp(1f, EdgeThinning, launch);
            SukunaFxKit.Ribbon(
                this.edge, Bowed(across, forward, half), Vector3.up,
                width, true, 1f);
            // The blade stays fully lit through the sweep and only fades across the overrun.
            float edgeGrow = elapsed <= SweepSeconds
                ? 1f
                : JujutsuEase.Snap(
                    (elapsed - SweepSeconds) / OverrunSeconds,
                    OverrunHold);
            this.edge.Envelope(edgeGrow);

            if (this.lead != null)
            {
                if (this.lead.Alive)
                {
                    this.lead.Place(centre + forward * LeadStandoff);
                    SukunaFxKit.Ribbon(
                        this.lead, Bowed(across, forward, half),
                        Vector3.up, width * LeadShare, true, 1f);
                    this.lead.Envelope(edgeGrow);
                }
                else
                {
                    this.lead = null;
                }
            }

            this.Shed(centre, forward, flown);
        }

        // A shallow crescent across the strike, bowed back from its middle.
        private static List<Vector3> Bowed(Vector3 right, Vector3 forward, float half)
        {
            // The bow depth is 4% of the half-width, so a 60 m half-width bows back 2.4 m at its
            // middle.
            float depth = half * EdgeBow;
            return SukunaFxKit.Crescent(-forward * depth, right, forward, half, depth, 16);
        }

        // Every WakeSpacing metres of travel: a short light just ahead of
        // the blade and, while still within reach, dust off the ground.
        private void Shed(Vector3 centre, Vector3 forward, float flown)
        {
            // nextWakeAt begins at 0, so the first wake fires at the launch point, then every 18 m
            // of travel.
            if (flown < this.nextWakeAt)
            {
                return;
            }
            this.nextWakeAt = flown + WakeSpacing;
            JujutsuFxLights.Borrow(
                centre + forward * LeadStandoff,
                Color.Lerp(SukunaAssets.Slash, Color.white, LeadWhitening),
                LeadLightIntensity,
                LeadLightRange,
                LeadLightSeconds);
            // Past Reach the light still follows the blade, but the dust stops, since no ground
            // cut lies beyond the reach.
            if (flown > Reach)
            {
                return;
            }
            Vector3 around = centre;
            // The dust drops by CutLift back to the probed ground surface the drawn height was
            // raised from.
            around.y -= CutLift;
            JujutsuMotes.Burst(
                around, Vector3.up, SukunaAssets.Slash,
                WakeRadius,
                JujutsuMoteKind.Microburst,
                WakeSparks);
        }

        // Deals the cut's damage along the line: one capsule across the
        // strike at each station, capped to the full reach.
        internal static void LandSplit(
            CharacterBody body, Vector3 origin, Vector3 far,
            float halfWidth, bool unusedFlash)
        {
            // One shared set across every capsule, so an enemy caught by several overlapping
            // stations is struck once per cut rather than once per station.
            HashSet<HealthComponent> already = new HashSet<HealthComponent>();
            float domainFactor = SukunaDomainBoost.DamageFactor(body);
            float size = SukunaDomainBoost.SizeFactor(body);
            float damage = body.damage * 62f * domainFactor;
            // Crit is rolled once for the whole cut, so every station lands crit or non-crit
            // together.
            bool crit = Util.CheckRoll(body.crit, body.master);
            Vector3 forward = far - origin;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.001f
                ? forward.normalized
                : body.transform.forward;
            Vector3 across = Across(far - origin, body.transform.forward);
            Vector3 push = forward * 2200f + Vector3.up * 600f;
            TeamIndex team = body.teamComponent
                ? body.teamComponent.teamIndex
                : TeamIndex.Player;
            // The requested half-width is clamped to 0..HalfWidth before the domain size factor
            // applies, so a host request cannot ask for a wider cut than the skill allows; the
            // size factor then widens it, e.g. 60 × 1.5 gives 90 either side.
            float half = Mathf.Clamp(halfWidth, 0f, HalfWidth) * size;
            float radius = CutRadius * size;
            Vector3 horizontal = far - origin;
            horizontal.y = 0f;
            // Only the horizontal distance is capped, at Reach; a far point beyond 120 m is pulled
            // back along the same bearing and keeps its own height, so the stations never spread
            // past the full reach.
            float extent = Mathf.Min(horizontal.magnitude, Reach);
            if (horizontal.sqrMagnitude > 0.001f)
            {
                far = new Vector3(
                    origin.x + horizontal.normalized.x * extent,
                    far.y,
                    origin.z + horizontal.normalized.z * extent);
            }
            List<Vector3> stations = new List<Vector3>(StationCount);
            WalkStations(origin, far, body.corePosition.y, stations);
            for (int i = 0; i < stations.Count; i++)
            {
                JujutsuDamageUtility.FireCapsule(
                    body.gameObject,
                    team,
                    stations[i] - across * half,
                    stations[i] + across * half,
                    radius,
                    damage,
                    push,
                    crit,
                    1f,
                    DamageTypeCombo.GenericSecondary | DamageType.BleedOnHit,
                    already,
                    null,
                    false);
                // Surface impacts fall on every second station, even indices, halving the effects
                // along the line.
                if (i % SurfaceEvery == 0)
                {
                    JujutsuImpact.Surface(stations[i], Vector3.up, radius * 2f, true);
                }
            }

            Plugin.Log?.LogInfo(
                $"split: landed on host stations={stations.Count} " +
                $"width={half * 2f:0}m " +
                $"struck={already.Count}");
        }

        private void Cut()
        {
            Vector3 near;
            Vector3 far;
            this.GroundLine(out near, out far);
            // The landing feel plays on every client, but only the authority asks the host to deal
            // the damage, so the cut is counted once.
            this.Land(near, far);
            if (!base.isAuthority)
            {
                return;
            }
            // The unscaled HalfWidth is sent; the receiving side clamps it and applies the domain
            // size factor itself.
            JujutsuHitSync.Request(base.characterBody, SplitHit, near, far, HalfWidth, false);
            Plugin.Log?.LogInfo(
                $"split: cut width={HalfWidth * this.spread * 2f:0}m " +
                $"reach={Reach:0}m stations={StationCount} " +
                $"flight={Standoff + Reach + Overrun:0}m");
        }

        // The local feel of the cut landing: hit-stop, sound, shake, flash,
        // and shockwaves spaced along the line.
        private void Land(Vector3 near, Vector3 far)
        {
            JujutsuFxHitStop.Hold(base.characterBody, 0.09f, false);
            JujutsuSfxAssets.PlayMeleeHeavy(Vector3.Lerp(near, far, 0.35f));
            JujutsuFxShake.Detonation(near, 18f);
            float nearness = SukunaFxKit.Nearness(near, FlashReach);
            if (nearness > 0.02f)
            {
                JujutsuFxScreen.Flash(
                    new Color(1f, 0.86f, 0.86f, 0.45f * nearness), 0.22f);
            }
            for (int i = 0; i < 5; i++)
            {
                // Five shockwaves sit at the middles of five equal segments of the line, at body
                // height rather than ground height.
                Vector3 at = Vector3.Lerp(near, far, (i + 0.5f) / 5f);
                at.y = base.characterBody.corePosition.y;
                SukunaFxKit.Shockwave(at, Vector3.up, SukunaAssets.Slash, 21f, 0.5f, false);
                JujutsuMotes.Burst(at, Vector3.up, SukunaAssets.Slash, 6f, JujutsuMoteKind.Spark, 0);
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
