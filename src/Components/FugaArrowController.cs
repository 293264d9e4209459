/*
 * Simulates a single thrown fire arrow frame by frame and detonates it where its path ends. Launch
 * builds a bare GameObject, attaches this controller and seeds its position, velocity and visuals.
 * FixedUpdate then moves the arrow along a falling arc and tests each step against domain walls,
 * world geometry and enemies, in that order. Any hit, or the flight-time limit, calls Explode.
 * Explode deals the blast and burn damage, leaves a scorch field and effects, and schedules the
 * object for destruction. Update only draws the trail behind the current position.
 */
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    internal sealed class FugaArrowController : MonoBehaviour
    {
        /// <summary>
        /// Units per second along the launch direction; with a 0.02 s physics step the arrow covers
        /// about 1.24 units per FixedUpdate before gravity bends it.
        /// </summary>
        internal const float ProjectileSpeed = 62f;
        /// <summary>
        /// Downward acceleration added to velocity each step. It is small next to the speed, so
        /// after one second the vertical speed has changed by only 4.5.
        /// </summary>
        internal const float ArrowGravity = 4.5f;
        /// <summary>
        /// Seconds of flight after which the arrow detonates in mid-air even if it has hit nothing.
        /// </summary>
        private const float MaximumFlightTime = 30f;
        private const float ProjectileHitRadius = 1.6f;
        internal const float ExplosionRadius = 26f;
        internal const float BurnDuration = 16f;
        private const float BurnDamageMultiplier = 7f;
        private const float WallMargin = 0.3f;
        /// <summary>
        /// Static, so it is shared by every arrow: only the first wall stop since the class was
        /// loaded is logged.
        /// </summary>
        private static bool wallLogged;
        internal const float ScorchDuration = 9f;
        private const float ScorchBurnDuration = 4f;
        private const float ScorchBurnMultiplier = 2.2f;
        /// <summary>
        /// Seconds between trail slashes (0.055 s).
        /// </summary>
        private const float TrailInterval = 55f / 1000f;

        private GameObject attacker;
        private TeamIndex ownerTeam;
        private float damage;
        private bool crit;
        private Vector3 crossRight;
        private RuntimeOrbVisual arrowVisual;
        private RuntimeFugaProjectileVisual arrowFlames;
        private Vector3 position;
        private Vector3 velocity;
        private Vector3 direction;
        private float age;
        /// <summary>
        /// Overwritten by Launch; the initializer only matters for an instance not created through
        /// Launch.
        /// </summary>
        private float explosionRadius = ExplosionRadius;
        private float trailStopwatch;
        private bool exploded;
        /// <summary>
        /// Only entry point for creating an arrow. The object is not returned, and from here on it
        /// runs on its own through Unity callbacks.
        /// </summary>
        internal static void Launch(GameObject attacker, TeamIndex ownerTeam, Vector3 position, Vector3 direction, float damage, float explosionRadius, bool crit, Vector3 crossRight, RuntimeOrbVisual arrowVisual, RuntimeFugaProjectileVisual arrowFlames)
        {
            var obj = new GameObject("SukunaFugaArrow");
            obj.transform.position = position;
            var controller = obj.AddComponent<FugaArrowController>();
            controller.attacker = attacker;
            controller.ownerTeam = ownerTeam;
            controller.damage = damage;
            // Values of 1 or less count as unset. For example, passing 0 or 1 gives the default
            // 26, while passing 1.5 keeps 1.5.
            controller.explosionRadius = explosionRadius > 1f ? explosionRadius : ExplosionRadius;
            controller.crit = crit;
            controller.crossRight = crossRight;
            controller.arrowVisual = arrowVisual;
            controller.arrowFlames = arrowFlames;
            controller.position = position;
            controller.direction = direction.normalized;
            // A zero direction normalizes to zero, so the arrow would start at rest and only fall
            // under gravity.
            controller.velocity = controller.direction * ProjectileSpeed;
        }

        private void FixedUpdate()
        {
            if (exploded) return;
            age += Time.fixedDeltaTime;
            // The age check comes before movement, so the final step detonates where the arrow
            // already is.
            if (age >= MaximumFlightTime) { Explode(); return; }
            velocity += Vector3.down * (ArrowGravity * Time.fixedDeltaTime);
            float distance = velocity.magnitude * Time.fixedDeltaTime;
            // Keeps the previous heading when velocity is near zero, because normalizing a tiny
            // vector would give an unstable direction.
            if (velocity.sqrMagnitude > 0.0001f)
            {
                direction = velocity.normalized;
                arrowFlames?.SetDirection(direction);
            }
            Vector3 start = position;
            Vector3 target = position + direction * distance;
            // A reported domain wall shortens this step's segment to wallPoint, so the world and
            // enemy tests below never look past the wall.
            bool walled = DomainBarrier.FirstWall(start, target, WallMargin, out Vector3 wallPoint, out var room);
            if (walled) target = wallPoint;
            bool struckWorld = Physics.Linecast(position, target, out RaycastHit hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            position = struckWorld ? hit.point : target;
            // A wall counts only if solid geometry was not met first; after this, at most one of
            // struckWorld and walled is true.
            walled = walled && !struckWorld;
            Vector3 enemyPoint = position;
            // Enemies are searched only along the part of the segment already travelled. When a
            // wall shortened the segment, the enemy counts only if Divides returns null for the
            // path from start to that enemy point.
            bool struckBody = !struckWorld && JujutsuDamageUtility.TryFindFirstEnemyAlong(ownerTeam, start, position, ProjectileHitRadius, out enemyPoint) && (!walled || DomainBarrier.Divides(start, enemyPoint) == null);
            if (struckBody) position = enemyPoint;
            else if (walled) StruckWall(room);
            // The transform is moved on every step, even on the hitting step, so the explosion and
            // sounds play at the final point.
            transform.position = position;
            if (arrowVisual)
            {
                arrowVisual.SetPosition(position);
                arrowVisual.TriggerPulse(0.06f);
            }
            // Any of the three hit kinds ends the flight on this same step.
            if (struckWorld || struckBody || walled) Explode();
        }

        private void StruckWall(DomainRegistry.Room room)
        {
            if (!wallLogged)
            {
                wallLogged = true;
                string caster = room != null && room.Caster ? room.Caster.GetDisplayName() : "none";
                Plugin.Log.LogInfo("fuga: first arrow stopped by a domain wall room=" + caster + " age=" + age.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "s");
            }
            // Called on every wall stop, including the ones that are no longer logged.
            DomainBarrier.Touch(room, position);
        }

        private void Update()
        {
            if (exploded) return;
            trailStopwatch += Time.deltaTime;
            // Subtracting the interval rather than zeroing it carries any leftover time into the
            // next slash. At most one slash is drawn per frame, even after a long frame.
            if (trailStopwatch < TrailInterval) return;
            trailStopwatch -= TrailInterval;
            // Each slash runs from 0.35 units behind the tip to 4.8 units further back, along the
            // current heading.
            Vector3 mark = position - direction * 0.35f;
            SukunaVisuals.CreateSlash(mark - direction * 4.8f, mark, 0.48f, 0.22f,
                new Color(1f, 0.18f, 0.01f, 0.86f), true);
        }

        private void Explode()
        {
            // Guard so a second trigger, such as the age limit and a hit on the same step, cannot
            // deal damage twice.
            if (exploded) return;
            exploded = true;
            JujutsuDamageUtility.FireSphere(attacker, ownerTeam, position, explosionRadius, damage, 3600f, 1200f,
                crit, damageCoefficient: 1f, damageTypeCombo: DamageTypeCombo.GenericSpecial,
                color: null, ignoreImmunity: true);
            JujutsuDamageUtility.IgniteSphere(
                attacker,
                ownerTeam,
                position,
                explosionRadius,
                BurnDuration,
                BurnDamageMultiplier);
            // The scorch field is placed on the ground below the blast and covers three quarters
            // of the blast radius; at the default of 26 that is 19.5.
            FugaScorchFieldController.Create(
                attacker,
                ownerTeam,
                FindGroundPoint(position),
                explosionRadius * 0.75f,
                ScorchDuration,
                ScorchBurnDuration,
                ScorchBurnMultiplier);
            SukunaVisuals.CreateCross(
                position,
                crossRight,
                Vector3.up,
                explosionRadius * 0.72f,
                GojoSatoruMod.Content.SukunaAssets.Fire);
            SukunaFugaVisuals.CreateFugaExplosion(position, FindGroundPoint(position), explosionRadius, 8.5f, FugaExplosionDetail.Blast);
            arrowFlames?.Stop();
            arrowFlames = null;
            // The orb bursts to 1.45 times the radius (about 37.7 at 26) and is released here, so
            // OnDestroy will not destroy it a second time.
            if (arrowVisual)
            {
                arrowVisual.BurstAndDestroy(explosionRadius * 1.45f, 0.42f);
                arrowVisual = null;
            }
            GojoSatoruMod.Content.JujutsuSfxAssets.PlayHeavyWhoosh(position, 0.88f);
            Util.PlaySound("Play_mage_m2_impact", gameObject);
            JujutsuFxShake.Detonation(position, explosionRadius);
            // The delay keeps the object alive for 1.5 s after the blast; FixedUpdate and Update
            // already stop because exploded is true.
            Destroy(gameObject, 1.5f);
        }

        private static Vector3 FindGroundPoint(Vector3 impactPosition)
        {
            // The ray starts 4 units above the impact and is 90 long, so it finds ground up to 86
            // units below. Otherwise it falls back to the impact point itself.
            if (Physics.Raycast(impactPosition + Vector3.up * 4f, Vector3.down, out var hit, 90f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return impactPosition;
        }

        private void OnDestroy()
        {
            // Cleans up the orb visual only if Explode never ran, for example when the arrow
            // object is destroyed during flight.
            if (arrowVisual)
            {
                Destroy(arrowVisual.gameObject);
                arrowVisual = null;
            }
            arrowFlames = null;
        }
    }
}
