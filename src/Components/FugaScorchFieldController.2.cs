using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
	/// <summary>
	/// A burning field left on the ground: it ignites foes in the radius every half second on the
	/// server and shows flares on every copy, then stops working once its lifetime is over.
	/// </summary>
	internal sealed class FugaScorchFieldController : MonoBehaviour
	{
		private const float IgniteInterval = 0.5f;
		private const float FlareInterval = 0.62f;
		private const int GroundSpokes = 16;
		private const int GroundRings = 4;
		private const int PlacementAttempts = 4;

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

		internal static void Create(GameObject attacker, TeamIndex ownerTeam, Vector3 position,
			float radius, float lifetime, float burnDuration, float burnMultiplier)
		{
			GameObject gameObject = new GameObject("SukunaFugaScorch")
			{
				transform = { position = position }
			};

			FugaScorchFieldController controller = gameObject.AddComponent<FugaScorchFieldController>();
			controller.attacker = attacker;
			controller.ownerTeam = ownerTeam;
			// Floors keep a zero or negative radius or lifetime from giving an empty or instant
			// field.
			controller.radius = Mathf.Max(1f, radius);
			controller.lifetime = Mathf.Max(0.5f, lifetime);
			controller.burnDuration = burnDuration;
			controller.burnMultiplier = burnMultiplier;
			controller.ground = JujutsuGroundField.Sample(position, controller.radius, GroundSpokes,
				GroundRings);
			// The object outlives the active lifetime by 2.5 seconds, so the last flares can
			// finish before it is destroyed.
			Destroy(gameObject, controller.lifetime + 2.5f);
		}

		private void FixedUpdate()
		{
			age += Time.fixedDeltaTime;

			if (age >= lifetime)
				return;

			igniteStopwatch += Time.fixedDeltaTime;
			// The stopwatch keeps running on clients but only the server applies burns; it resets
			// only when a burn is sent.
			if (igniteStopwatch >= IgniteInterval && NetworkServer.active)
			{
				igniteStopwatch = 0f;
				JujutsuDamageUtility.IgniteSphere(attacker, ownerTeam, transform.position, radius,
					burnDuration, burnMultiplier);
			}
		}

		private void Update()
		{
			if (age >= lifetime)
				return;

			flareStopwatch += Time.deltaTime;
			if (flareStopwatch < FlareInterval)
				return;

			flareStopwatch = 0f;
			if (!TryFindFlareSpot(out Vector3 groundSpot))
				return;

			SukunaFugaVisuals.CreateFugaExplosion(groundSpot + Vector3.up * 0.4f, groundSpot,
				radius * 0.3f, 1.7f, FugaExplosionDetail.Flare);
		}

		private bool TryFindFlareSpot(out Vector3 groundSpot)
		{
			groundSpot = transform.position;

			if (ground == null)
				return false;

			for (int attempt = 0; attempt < PlacementAttempts; attempt++)
			{
				// The sample radius is 0.72 of the field, so flares stay inside the outer edge.
				Vector2 planar = UnityEngine.Random.insideUnitCircle * 0.72f;
				float planarDistance = planar.magnitude * radius;
				float azimuth = Mathf.Atan2(planar.y, planar.x);

				// A spot with under 75% ground coverage is skipped; after four misses no flare is
				// shown for this interval.
				if (ground.CoverageAt(azimuth, planarDistance) < 0.75f)
					continue;

				groundSpot = ground.PointAt(azimuth, planarDistance, 0f);
				return true;
			}

			return false;
		}
	}
}
