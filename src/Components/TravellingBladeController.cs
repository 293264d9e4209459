using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using GojoSatoruMod.States;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Server-side host for blade damage that is spread over time.
    /// <para>
    /// A sweep moves one capsule segment along the path from start to end at a fixed speed. Each fixed
    /// update damages the stretch covered in that step, and a shared victim set makes sure every target
    /// is hit at most once over the whole sweep. A domain wall on the path ends the sweep where it is struck.
    /// </para>
    /// <para>
    /// A delayed sphere waits for the given delay and then fires a single adaptive burst at its centre.
    /// </para>
    /// </summary>
    internal sealed class TravellingBladeController : MonoBehaviour
    {
        private const float WallMargin = 0.3f;
        private static bool wallLogged;

        private GameObject attacker;
        private TeamIndex ownerTeam;
        private float damage;
        private Vector3 force;
        private bool crit;
        private float procCoefficient;
        private DamageTypeCombo damageType;
        private bool adaptive = true;

        private bool isSweep;
        private Vector3 start;
        private Vector3 direction;
        private float totalDistance;
        private float speed;
        private float travelled;
        private float radius;
        private HashSet<HealthComponent> victims;

        private Vector3 centre;
        private float delay;
        private float age;

        internal static void Sweep(GameObject attacker, TeamIndex ownerTeam, Vector3 start, Vector3 end, float radius, float speed,
                                    float damage, Vector3 force, bool crit, float procCoefficient, DamageTypeCombo damageType)
        {
            // Damage is only dealt on the server; on clients both entry points do nothing.
            if (!NetworkServer.active) return;

            Vector3 span = end - start;
            float total = span.magnitude;
            // Below 0.01 m the direction would be unstable to normalise, so a single capsule is
            // fired instead of a host.
            if (total < 0.01f)
            {
                // A leg with no distance in it is the same as the point it lands on; say it once, directly.
                JujutsuDamageUtility.FireCapsule(attacker, ownerTeam, start, end, radius, damage, force, crit, procCoefficient, damageType);
                return;
            }

            TravellingBladeController host = CreateHost(start);
            host.isSweep = true;
            host.attacker = attacker;
            host.ownerTeam = ownerTeam;
            host.damage = damage;
            host.force = force;
            host.crit = crit;
            host.procCoefficient = procCoefficient;
            host.damageType = damageType;
            host.start = start;
            host.direction = span / total;
            host.totalDistance = total;
            // Speed is floored at 1 so a zero or negative value cannot stall the sweep forever.
            host.speed = Mathf.Max(1f, speed);
            // The radius is floored so that a zero or negative value still gives a usable capsule
            // or sphere.
            host.radius = Mathf.Max(0.1f, radius);
            host.victims = new HashSet<HealthComponent>();
        }

        internal static void DelayedSphere(GameObject attacker, TeamIndex ownerTeam, Vector3 centre, float radius, float delay,
                                            float damage, Vector3 force, bool crit, float procCoefficient, DamageTypeCombo damageType,
                                            bool adaptive = true)
        {
            if (!NetworkServer.active) return;
            // No delay is just the burst itself.
            if (delay <= 0f)
            {
                JujutsuDamageUtility.FireAdaptiveSphere(attacker, ownerTeam, centre, radius, damage, force, crit, procCoefficient, damageType, adaptive: adaptive);
                return;
            }

            TravellingBladeController host = CreateHost(centre);
            host.isSweep = false;
            host.attacker = attacker;
            host.ownerTeam = ownerTeam;
            host.damage = damage;
            host.force = force;
            host.crit = crit;
            host.procCoefficient = procCoefficient;
            host.damageType = damageType;
            host.centre = centre;
            host.radius = Mathf.Max(0.1f, radius);
            host.delay = delay;
            host.adaptive = adaptive;
        }

        private static TravellingBladeController CreateHost(Vector3 position)
        {
            return new GameObject("SukunaTravellingBlade") { transform = { position = position } }
                .AddComponent<TravellingBladeController>();
        }

        private void FixedUpdate()
        {
            // A missing attacker ends either mode at once without dealing damage.
            if (!attacker) { Destroy(gameObject); return; }

            if (isSweep) { AdvanceSweep(); return; }

            age += Time.fixedDeltaTime;
            // The burst fires on the first fixed update at which the accumulated age reaches the
            // delay, so it may land up to one step late.
            if (age < delay) return;
            JujutsuDamageUtility.FireAdaptiveSphere(attacker, ownerTeam, centre, radius, damage, force, crit, procCoefficient, damageType, adaptive: adaptive);
            Destroy(gameObject);
        }

        private void AdvanceSweep()
        {
            // Clamped to the path length, so the last step ends exactly at the end point. Example:
            // speed 40 at a 0.02 s step covers 0.8 m per update.
            float to = Mathf.Min(travelled + speed * Time.fixedDeltaTime, totalDistance);
            Vector3 from = start + direction * travelled;
            Vector3 next = start + direction * to;

            // A wall ends the leg where it is struck.
            bool walled = DomainBarrier.FirstWall(from, next, WallMargin, out Vector3 struck, out DomainRegistry.Room room);
            if (walled) next = struck;

            transform.position = next;
            // The same list every pulse the leg spends, so a body cannot be offered a swing more than once.
            JujutsuDamageUtility.FireCapsuleSegment(attacker, ownerTeam, from, next, radius, damage, force, crit,
                                                    procCoefficient, damageType, victims);
            // On a wall hit travelled still takes the unclamped step value, so the logged distance
            // can go past the struck point.
            travelled = to;

            if (walled)
            {
                StruckWall(room, struck);
                Destroy(gameObject);
                return;
            }
            // Without this the host would keep firing empty capsules at the end point every
            // update.
            if (travelled >= totalDistance) Destroy(gameObject);
        }

        private void StruckWall(DomainRegistry.Room room, Vector3 at)
        {
            // The static flag is shared by all hosts, so only the first wall stop in the process
            // is logged; Touch still runs every time.
            if (!wallLogged)
            {
                wallLogged = true;
                Plugin.Log.LogInfo("blade: first sweep stopped by a domain wall room="
                    + (room != null && room.Caster ? room.Caster.GetDisplayName() : "none")
                    + " travelled=" + travelled.ToString("F1", CultureInfo.InvariantCulture) + "m");
            }
            DomainBarrier.Touch(room, at);
        }
    }
}
