using GojoSatoruMod.States;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Owns travelling hitboxes: delayed blasts and the world-cleaving slash. It lives on its own host
    /// GameObject rather than on the attacker, so nothing on the attacker is touched when a blade is spawned
    /// beside him. The blade advances by a per-tick position delta, so every victim in the swept path takes
    /// the hit once.
    /// </summary>
    internal sealed class TravellingBladeController : MonoBehaviour
    {
        GameObject attacker;
        TeamIndex ownerTeam;
        float damage;
        Vector3 force;
        bool crit;
        float procCoefficient;
        DamageTypeCombo damageType;

        // Sweep: a capsule that travels start→end through the current position at `speed`, de-duplicated so a
        // blade swings through a whole enemy rather than stopping at its outline. Sphere: a blast held at
        // `centre` for `delay`, then fired once and destroyed.
        bool isSweep;
        Vector3 start, direction;
        float totalDistance, speed, travelled, radius;
        HashSet<HealthComponent> victims;
        Vector3 centre;
        float delay, age;
        bool adaptive = true;

        /// <summary>Spawns a world-cleaving slash that sweeps from <paramref name="start"/> to <paramref name="end"/>.</summary>
        internal static void Sweep(GameObject attacker, TeamIndex ownerTeam, Vector3 start, Vector3 end, float radius, float speed,
                                   float damage, Vector3 force, bool crit, float procCoefficient, DamageTypeCombo damageType)
        {
            // Damage is host-only; on a client this returns without spawning anything.
            if (!NetworkServer.active) return;

            Vector3 span = end - start;
            float length = span.magnitude;
            // A near-zero span cannot be normalised, so it fires as one capsule at once.
            if (length < 0.01f)
            {
                JujutsuDamageUtility.FireCapsule(attacker, ownerTeam, start, end, radius, damage, force, crit, procCoefficient, damageType);
                return;
            }

            var blade = CreateHost(start);
            blade.isSweep = true;
            blade.attacker = attacker;
            blade.ownerTeam = ownerTeam;
            blade.damage = damage;
            blade.force = force;
            blade.crit = crit;
            blade.procCoefficient = procCoefficient;
            blade.damageType = damageType;
            blade.start = start;
            // Unit direction; the length is stored apart so each tick can clamp to the end.
            blade.direction = span / length;
            blade.totalDistance = length;
            // Floors: speed at least 1 so the blade always finishes, radius at least 0.1.
            blade.speed = Mathf.Max(1f, speed);
            blade.radius = Mathf.Max(0.1f, radius);
            // One set for the whole sweep, passed to every segment, so an enemy spanning several
            // ticks is hit once.
            blade.victims = new HashSet<HealthComponent>();
        }

        /// <summary>
        /// Holds a blast at <paramref name="centre"/> for <paramref name="delay"/> seconds before it fires.
        /// A zero delay fires immediately.
        /// </summary>
        internal static void DelayedSphere(GameObject attacker, TeamIndex ownerTeam, Vector3 centre, float radius, float delay,
                                           float damage, Vector3 force, bool crit, float procCoefficient, DamageTypeCombo damageType,
                                           bool adaptive = true)
        {
            if (!NetworkServer.active) return;

            // A non-positive delay fires now and spawns no host.
            if (delay <= 0f)
            {
                JujutsuDamageUtility.FireAdaptiveSphere(attacker, ownerTeam, centre, radius, damage, force, crit, procCoefficient, damageType, adaptive: adaptive);
                return;
            }

            var host = CreateHost(centre);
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

        /// <summary>
        /// Callers set the fields right after this; no FixedUpdate runs in between.
        /// </summary>
        static TravellingBladeController CreateHost(Vector3 position)
            => new GameObject("SukunaTravellingBlade") { transform = { position = position } }.AddComponent<TravellingBladeController>();

        void FixedUpdate()
        {
            // If the attacker is gone, the blade or pending blast vanishes without dealing damage.
            if (!attacker)
            {
                UnityEngine.Object.Destroy(this.gameObject);
                return;
            }

            if (isSweep) AdvanceSweep();
            else
            {
                age += Time.fixedDeltaTime;
                // Fires on the first tick where age reaches delay, so the delay rounds up to whole
                // ticks: 0.05 s at 0.02 s steps fires at 0.06 s.
                if (age < delay) return;
                JujutsuDamageUtility.FireAdaptiveSphere(attacker, ownerTeam, centre, radius, damage, force, crit, procCoefficient, damageType, adaptive: adaptive);
                UnityEngine.Object.Destroy(this.gameObject);
            }
        }

        void AdvanceSweep()
        {
            // Clamping stops the sweep exactly at its end: 10 units at 40 per second with 0.02 s
            // ticks takes 12 steps of 0.8 and a last of 0.4.
            float target = Mathf.Min(travelled + speed * Time.fixedDeltaTime, totalDistance);
            // Each segment starts where the last ended, leaving no gaps.
            Vector3 from = start + direction * travelled;
            Vector3 to = start + direction * target;
            transform.position = to;
            JujutsuDamageUtility.FireCapsuleSegment(attacker, ownerTeam, from, to, radius, damage, force, crit, procCoefficient, damageType, victims);
            travelled = target;
            if (travelled >= totalDistance) UnityEngine.Object.Destroy(this.gameObject);
        }
    }
}
