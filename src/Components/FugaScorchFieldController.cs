/*
 * Spawns a temporary ground field that burns everything in a sphere on the server and scatters
 * small flame bursts over the ground on every machine. Create builds a host object, clamps the
 * radius and lifetime, samples the terrain once, and schedules the host's destruction 2.5 seconds
 * after the lifetime ends. The shared age counter, advanced only in FixedUpdate, stops both
 * ignition and flares once it reaches the lifetime. The host then sits idle until it is destroyed.
 * Flare placement reads only the terrain sample taken in Create.
 */
using System;
using GojoSatoruMod.Visuals;
using HG;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using static GojoSatoruMod.Plugin;
using static GojoSatoruMod.States.JujutsuDamageUtility;
using static GojoSatoruMod.Visuals.FugaExplosionDetail;
using static GojoSatoruMod.Visuals.JujutsuGroundField;
using static GojoSatoruMod.Visuals.SukunaFugaVisuals;

namespace GojoSatoruMod.Components
{
    internal sealed class FugaScorchFieldController : MonoBehaviour
    {
        private const float IgniteInterval = 0.5f;
        private const float FlareInterval = 0.62f;
        private const int GroundSpokes = 16;
        private const int GroundRings = 4;
        private const int PlacementAttempts = 4;
        private const float MinimumFlareCoverage = 0.75f;

        private GameObject attacker;
        private TeamIndex ownerTeam;
        private float radius;
        private float lifetime;
        private float burnDuration;
        private float burnMultiplier;
        private float age;
        private float igniteStopwatch;
        private float flareStopwatch;
        private JujutsuGroundField ground;

        internal static void Create(GameObject attacker, TeamIndex ownerTeam, Vector3 position, float radius, float lifetime,
            float burnDuration, float burnMultiplier)
        {
            GameObject host = new("SukunaFugaScorch") { transform = { position = position } };
            FugaScorchFieldController controller = host.AddComponent<FugaScorchFieldController>();
            controller.attacker = attacker;
            controller.ownerTeam = ownerTeam;
            // A radius below 1 or a lifetime below 0.5 is raised to that floor, so a zero or
            // negative argument still gives a working field; a radius of 0.3 becomes 1.
            controller.radius = Mathf.Max(1f, radius);
            controller.lifetime = Mathf.Max(0.5f, lifetime);
            controller.burnDuration = burnDuration;
            controller.burnMultiplier = burnMultiplier;
            // Terrain is sampled here only, on 16 spokes by 4 rings, so ground that changes after
            // creation is not seen by later flare placement.
            controller.ground = Sample(position, controller.radius, GroundSpokes, GroundRings);
            Destroy(host, controller.lifetime + 2.5f);
        }

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= lifetime)
            {
                return;
            }
            igniteStopwatch += Time.fixedDeltaTime;
            // Clients keep accumulating the stopwatch without resetting it, but only the server
            // applies burning.
            if (igniteStopwatch < IgniteInterval || !NetworkServer.active)
            {
                return;
            }
            // The stopwatch resets to zero rather than subtracting the interval, so overshoot past
            // 0.5 s is dropped and ignitions drift slightly later.
            igniteStopwatch = 0f;
            IgniteSphere(attacker, ownerTeam, transform.position, radius, burnDuration, burnMultiplier);
        }

        private void Update()
        {
            if (age >= lifetime)
            {
                return;
            }
            flareStopwatch += Time.deltaTime;
            if (flareStopwatch < FlareInterval)
            {
                return;
            }
            flareStopwatch = 0f;
            // The stopwatch is already reset, so a failed search skips this flare and the next try
            // comes a full 0.62 s later.
            if (!TryFindFlareSpot(out Vector3 groundSpot))
            {
                return;
            }
            // The burst starts 0.4 units above the ground point and is sized to 30% of the field
            // radius, for example 3 for a radius of 10.
            CreateFugaExplosion(groundSpot + Vector3.up * 0.4f, groundSpot, radius * 0.3f, 1.7f, Flare);
        }

        private bool TryFindFlareSpot(out Vector3 groundSpot)
        {
            groundSpot = transform.position;
            if (ground == null)
            {
                return false;
            }
            for (int attempt = 0; attempt < PlacementAttempts; attempt++)
            {
                // Spots come from a disc of 0.72 of the unit radius, so flares stay within the
                // inner 72% of the field. For example, a spot of (0.3, 0.4) has magnitude 0.5,
                // which gives 5 units out at a radius of 10, at about 0.93 radians.
                Vector2 spot = UnityEngine.Random.insideUnitCircle * 0.72f;
                float spotRadius = spot.magnitude * radius;
                float spotAngle = Mathf.Atan2(spot.y, spot.x);
                // Spots where the sampled coverage is under 0.75 are rejected; after four
                // rejections the search fails and no flare appears.
                if (ground.CoverageAt(spotAngle, spotRadius) < MinimumFlareCoverage)
                {
                    continue;
                }
                groundSpot = ground.PointAt(spotAngle, spotRadius, 0f);
                return true;
            }
            return false;
        }
    }
}
