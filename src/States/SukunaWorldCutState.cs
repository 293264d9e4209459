using EntityStates;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// <b>Grand Dismantle.</b> During the wind-up a glowing mark is drawn on the ground along the
    /// aim. Then a blade drops from above onto that line and cuts along its whole length for a
    /// coefficient of <b>x20</b>. The ground under the line is sampled so the blade lands on it.
    /// </summary>
    public sealed class SukunaWorldCutState : BaseSkillState
    {
        private const float WindUp = 0.52f;          // wind-up before the blade falls
        internal const float Duration = 1.05f;       // minimum length of the state
        private const float Standoff = 6f;           // where the line starts ahead of the feet
        internal const float Reach = 90f;            // length of the line
        private const float NearHeight = 14f;        // blade height at the near end
        private const float FarHeight = 2.5f;        // blade height at the far end
        private const float CutRadius = 3.4f;        // radius of the damage capsules
        internal const float Coefficient = 20f;      // damage coefficient of the cut
        private const float FallHeight = 62f;        // height the blade falls from
        private const float FallSeconds = 0.34f;     // base fall time
        /// <summary>
        /// Pushes the blade's travel past the ground as well; FallSecondsFor counts it in the total
        /// distance.
        /// </summary>
        private const float BiteDepth = 2.2f;        // its edge comes down past the ground, not to it
        private const float RestSeconds = 0.34f;
        private const float Tail = 0.18999997f;      // time the state lingers after the blade lands
        /// <summary>Height above the caster's feet from which the ground is probed downward.</summary>
        private const float ProbeLift = 62f;
        /// <summary>
        /// Ground deeper than this below the probe start is not found. LandCut also clamps the drop
        /// to this value.
        /// </summary>
        internal const float MaxDrop = 150f;
        private const int ProbeStations = 6;

        private SukunaFxKit.Layered fin;

        // The telegraph: a glowing mark on the ground where the cut will land, inside the wind-up.
        private SukunaFxKit.Layered telegraph;
        private const float TelegraphFade = 0.22f; // fade-out after release
        private const float TelegraphWidth = 1.5f;

        // The embers gathering at the line before the blade comes.
        private const float EmberInterval = 0.13f;
        /// <summary>
        /// Stations sit at bin centres: with 5 of them, progress is 0.1, 0.3, 0.5, 0.7 and 0.9
        /// along the line.
        /// </summary>
        private const int Stations = 5;              // the cut is sampled here, along the line
        private const int MarkStations = 3;          // stations that also get a scorch mark
        private Vector3 aimDirection;
        /// <summary>
        /// A negative value means the fall has not started. fallStartedAt uses fixedAge for the
        /// logic; drawFallStartedAt uses age for drawing.
        /// </summary>
        private float fallStartedAt = -1f;
        private float drawFallStartedAt = -1f;
        private float fallSeconds = FallSeconds;
        private bool cut;
        private float nextEmberAt;
        private float restHeight;
        private float drop;
        internal const string CutHit = "sukuna-world-cut";
        internal const float NearEndReach = 12f;

        public override void Update()
        {
            base.Update();
            DrawTelegraph();
            if (drawFallStartedAt >= 0f && fin != null)
            {
                // Drawn from Update with age so the fin moves smoothly between fixed steps;
                // FixedUpdate alone decides when the cut lands.
                float t = Mathf.Clamp01((age - drawFallStartedAt) / fallSeconds);
                float eased = 1f - t;
                // The quadratic ease starts high and lands at -2.2, which is BiteDepth below the
                // rest line.
                float lift = Mathf.Lerp(-2.2f, FallHeight + drop, eased * eased);
                PlaceFin(lift, t);
            }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            aimDirection = GetAimRay().direction.normalized;
            if (aimDirection.sqrMagnitude < 0.01f) aimDirection = characterBody.transform.forward;
            characterBody.SetAimTimer(1.3499999f);
            GojoModelAnimator puppet = GojoModelAnimator.Find(characterBody);
            if (puppet) puppet.TriggerDismantle(Duration);
            Content.JujutsuSfxAssets.PlayMeleeLight(characterBody.corePosition);
            SampleRest();
            BuildTelegraph();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, 0.12f);
            if (!cut && fixedAge >= WindUp)
            {
                if (fallStartedAt < 0f)
                {
                    fallStartedAt = fixedAge;
                    drawFallStartedAt = age;
                    // The height the blade has to cover below the caster's feet.
                    drop = Mathf.Max(0f, characterBody.footPosition.y - restHeight);
                    fallSeconds = FallSecondsFor(drop);
                    // Keeps the caster aiming through the fall, the tail, and 0.3 s more.
                    characterBody.SetAimTimer(fallSeconds + Tail + 0.30f);
                    BuildFin();
                    Descend();
                }
                if (fixedAge - fallStartedAt >= fallSeconds)
                {
                    cut = true;
                    Cut();
                }
            }
            else if (!cut)
            {
                // A walking cast must not cut against the old line: re-sample while the player
                // can still turn.
                SampleRest();
                Gather();
            }
            // EndsAt grows once the fall starts, so a long drop can push the end past Duration.
            if (fixedAge >= EndsAt && isAuthority) outer.SetNextStateToMain();
        }

        private float EndsAt
        {
            get
            {
                if (fallStartedAt < 0f) return Duration;
                // Example: a fall starting at 0.52 s with a 0.5 s fall gives max(1.05, 0.52 + 0.5
                // + 0.19) = 1.21 s.
                return Mathf.Max(Duration, fallStartedAt + fallSeconds + Tail);
            }
        }

        /// <summary>
        /// Scales the fall time with the distance the blade covers, so a longer drop falls at the
        /// same speed as the base one.
        /// </summary>
        private static float FallSecondsFor(float drop)
        {
            // The time is proportional to the distance, so the speed stays fixed. For example,
            // drop 16 gives 0.34 × 80.2 / 64.2 ≈ 0.425 s.
            return FallSeconds * (FallHeight + drop + BiteDepth) / (FallHeight + BiteDepth);
        }

        /// <summary>The line ahead of the caster's feet along the flattened aim.</summary>
        private void FootLine(out Vector3 near, out Vector3 far)
        {
            Vector3 forward = aimDirection;
            forward.y = 0f;
            // Aim straight up or down has no flat part, so the body's forward is used, then world
            // forward as a last resort.
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = characterBody.transform.forward;
                forward.y = 0f;
                if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
            }
            forward.Normalize();
            Vector3 feet = characterBody.footPosition;
            near = feet + forward * Standoff;
            // The line runs from 6 m to 96 m ahead of the feet, at the height of the feet.
            far = feet + forward * (Standoff + Reach);
        }

        private void RestLine(out Vector3 near, out Vector3 far)
        {
            FootLine(out near, out far);
            near.y = restHeight;
            far.y = restHeight;
        }

        private void SampleRest()
        {
            FootLine(out Vector3 near, out Vector3 far);
            restHeight = RestHeight(near, far);
        }

        private static float RestHeight(Vector3 near, Vector3 far)
        {
            // Every probe starts 62 m above the near end's height, not above each point, and
            // reaches down to 150 m below that height.
            float floor = near.y;
            float high = float.NegativeInfinity;
            for (int station = 0; station < ProbeStations; station++)
            {
                Vector3 p = Vector3.Lerp(near, far, station / (float)(ProbeStations - 1));
                if (Physics.Raycast(new Vector3(p.x, floor + ProbeLift, p.z), Vector3.down, out RaycastHit hit,
                    ProbeLift + MaxDrop, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    high = Mathf.Max(high, hit.point.y);
                }
            }
            // The result is the highest ground hit, but never above the feet; with no hit at all,
            // the feet height is used.
            return float.IsNegativeInfinity(high) ? floor : Mathf.Min(floor, high);
        }

        private void BuildTelegraph()
        {
            RestLine(out Vector3 near, out Vector3 far);
            telegraph = SukunaFxKit.Shape("SukunaGrandDismantleMark", near, Quaternion.identity,
                SukunaAssets.Slash, JujutsuFxTextures.Blade, 0.79f);
            nextEmberAt = EmberInterval;
        }

        /// <summary>The mark widens and brightens through the wind-up, then fades out after the
        /// release.</summary>
        private void DrawTelegraph()
        {
            if (telegraph == null || !characterBody) return;
            if (!telegraph.Alive) { telegraph = null; return; }
            RestLine(out Vector3 near, out Vector3 far);
            float rise = JujutsuEase.InCubic(Mathf.Clamp01(age / WindUp));
            // Hold to the release edge, then fade over a short window.
            float released;
            if (age <= WindUp)
                released = 1f;
            else
                released = 1f - JujutsuEase.OutCubic(Mathf.Clamp01((age - WindUp) / TelegraphFade));
            telegraph.Place(near);
            List<Vector3> points = SukunaFxKit.Path();
            Vector3 span = far - near;
            for (int w = 0; w <= 10; w++) points.Add(span * (w / 10f) + Vector3.up * 0.1f);
            // The width grows from 35% to 100% of 1.5 m over the wind-up.
            SukunaFxKit.Ribbon(telegraph, points, Vector3.up, TelegraphWidth * Mathf.Lerp(0.35f, 1f, rise), true, rise);
            telegraph.Envelope(rise * released * JujutsuEase.FlickerScaled(Time.time, 0.68f, 19f));
        }

        /// <summary>Sends motes up along the first half of the marked line at a steady interval.</summary>
        private void Gather()
        {
            if (fixedAge < nextEmberAt) return;
            nextEmberAt = fixedAge + EmberInterval;
            RestLine(out Vector3 near, out Vector3 far);
            // The spawn point sweeps the first 55% of the line, wrapping 2.7 times a second.
            float carried = Mathf.Repeat(fixedAge * 2.7f, 1f);
            JujutsuMotes.Burst(Vector3.Lerp(near, far, carried * 0.55f), Vector3.up,
                SukunaAssets.Slash, FarHeight, JujutsuMoteKind.Rise, 7);
        }

        private void BuildFin()
        {
            RestLine(out Vector3 near, out Vector3 far);
            fin = SukunaFxKit.Shape("SukunaGrandDismantleFin", near, Quaternion.identity,
                SukunaAssets.Slash, JujutsuFxTextures.Blade, fallSeconds + FallSeconds + 0.2f);
        }

        private void Descend()
        {
            FootLine(out Vector3 near, out Vector3 far);
            Vector3 origin = near + Vector3.up * 37.2f;
            SukunaFxKit.Spark("SukunaGrandDismantleBirth", origin, SukunaAssets.Slash, 11f * 0.7f, 0.3f, 55f);
            SukunaFxKit.Muzzle(origin, (far - near).normalized, SukunaAssets.Slash, 7f * 0.7f,
                45f * 0.5f, 0.3f);
            JujutsuFxLights.Borrow(origin, Color.Lerp(SukunaAssets.Slash, Color.white, 0.4f),
                11f, Mathf.Min(45f, 36.399998f), 0.14f);
            JujutsuFxShake.Tier(near, 0.45f);
            Content.JujutsuSfxAssets.PlayHeavyWhoosh(near, 0.75f);
        }

        private void PlaceFin(float lift, float progress)
        {
            if (fin == null) return;
            if (!fin.Alive) { fin = null; return; }
            RestLine(out Vector3 near, out Vector3 far);
            Vector3 nearBase = near + Vector3.up * lift;
            Vector3 farBase = far + Vector3.up * lift;
            fin.Place(nearBase);
            SukunaFxKit.Fin(fin, Vector3.zero, farBase - nearBase, NearHeight, FarHeight, 1f);
            // After landing, the fin fades out over FallSeconds, measured from the moment of
            // touchdown.
            float decayT = cut ? Mathf.Clamp01((age - drawFallStartedAt - fallSeconds) / FallSeconds) : 0f;
            fin.Envelope(progress < 1f ? 1f : JujutsuEase.Snap(decayT, 0.3f));
        }

        /// <summary>
        /// Applies the cut: the line is lowered by the clamped drop, two capsule passes sweep it at
        /// two heights with a shared hit set, then ground impacts are placed along it.
        /// </summary>
        internal static void LandCut(CharacterBody body, Vector3 near, Vector3 far, float drop, bool unusedFlash)
        {
            // Receivers clamp the drop themselves, so a synced value cannot lower the line by more
            // than 150 m.
            float reading = Mathf.Clamp(drop, 0f, MaxDrop);
            near.y -= reading;
            far.y -= reading;
            // The hit set is shared between both passes, so a body caught by both is damaged once.
            HashSet<HealthComponent> seen = new HashSet<HealthComponent>();
            float damage = body.damage * Coefficient;
            // Crit is rolled once for the whole cut, so both passes agree.
            bool victimCrit = Util.CheckRoll(body.crit, body.master);
            Vector3 cleaveDirection = (far - near).normalized;
            if (cleaveDirection.sqrMagnitude < 0.01f) cleaveDirection = body.transform.forward;
            Vector3 launch = cleaveDirection * 2200f + Vector3.up * 600f;
            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
            for (int pass = 0; pass < 2; pass++)
            {
                float above = CapsuleLift(pass);
                JujutsuDamageUtility.FireCapsule(body.gameObject, team,
                    near + Vector3.up * above, far + Vector3.up * above, CutRadius,
                    damage, launch, victimCrit, 1f,
                    DamageTypeCombo.GenericSecondary | DamageType.BleedOnHit, seen, null, false);
            }
            for (int station = 0; station < Stations; station++)
            {
                float progress = (station + 0.5f) / Stations;
                Vector3 stationAt = Vector3.Lerp(near, far, progress);
                JujutsuImpact.Surface(stationAt, Vector3.up, 6.8f);
            }
        }

        private static float CapsuleLift(int pass)
        {
            // The low pass sits one radius above the line; the high pass reaches the top of the 14
            // m blade.
            return pass == 0 ? CutRadius : Mathf.Max(NearHeight, FarHeight) - CutRadius;
        }

        private void Cut()
        {
            FootLine(out Vector3 footNear, out Vector3 footFar);
            RestLine(out Vector3 near, out Vector3 far);
            Vector3 forward = (far - near).normalized;
            // The sync is sent foot-height points plus this drop, and LandCut lowers them by it to
            // reach the rest line.
            float drop = footNear.y - restHeight;
            Content.JujutsuSfxAssets.PlayMeleeHeavy((near + far) * 0.5f);
            JujutsuFxShake.Detonation(near, NearHeight);
            Land(near, far, forward);
            // Visuals play on every copy, but the damage request comes only from the authority.
            if (!isAuthority) return;
            GojoSatoruMod.Components.JujutsuHitSync.Request(
                characterBody, CutHit, footNear, footFar, drop, false);
        }

        private void Land(Vector3 near, Vector3 far, Vector3 forward)
        {
            float severity = JujutsuFxScale.Weight(Coefficient);
            JujutsuFxHitStop.Hold(characterBody, 0.09f);
            float nearness = SukunaFxKit.Nearness(near, Reach * 0.55f);
            if (nearness > 0.02f)
            {
                JujutsuFxScreen.Flash(new Color(1f, 0.86f, 0.86f, 0.42f * nearness), 0.2f);
            }
            JujutsuImpact.Cut(near, forward, SukunaAssets.Slash, Reach, severity);
            for (int station = 0; station < Stations; station++)
            {
                float progress = (station + 0.5f) / Stations;
                Vector3 at = Vector3.Lerp(near, far, progress);
                float height = Mathf.Lerp(NearHeight, FarHeight, progress);
                SukunaFxKit.Shockwave(at, Vector3.up, SukunaAssets.Slash, height * 0.8f, 0.55f);
                JujutsuMotes.Burst(at, Vector3.up, SukunaAssets.Slash, height * 0.5f, JujutsuMoteKind.Decay, 0);
                JujutsuFxDebris.Throw(at, Vector3.up, SukunaAssets.Slash, height * 0.4f, 10, 0f, 0.8f);
                if (station < MarkStations)
                {
                    JujutsuMotes.Burst(at, Vector3.up, SukunaAssets.Slash, height * 0.55f, JujutsuMoteKind.Ember, 0);
                    // Scorch marks on the ground at the sampled station.
                    JujutsuFxScorch.Mark(at, SukunaAssets.Crimson, Mathf.Max(4f, height * 0.9f), 18f);
                    JujutsuFxLights.Borrow(at + Vector3.up * TelegraphWidth, Color.Lerp(SukunaAssets.Slash, Color.white, 0.4f),
                        13f, Mathf.Clamp(height * 2.4f, 6f, 45f), 0.15f);
                }
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
