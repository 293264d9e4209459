using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace GojoSatoruMod.Components
{
	/// <summary>
	/// Stance skating: moving on the ground builds charge, which raises move speed through a stats
	/// hook and lets grounded turns carve while keeping speed.
	/// </summary>
	internal sealed class SukunaBladeSkating : MonoBehaviour, IGlideCharge
	{
		internal const float ChargeDuration = 2.5f;
		internal const float SkateSpeedScale = 1.9f;
		private const float FootingCharge = 0.2f;
		private const float SkateGrip = 0.45f;
		private const float CarveTurnRate = 540f;

		// Below this the body is stepping around rather than going somewhere, and nothing is earned.
		private const float MinimumTravelSpeed = 1f;

		// A body moving this much faster than its move speed is being carried - a charge, a blast,
		// a launcher - and is spared the turning.
		private const float ExternalSpeedMargin = 1.1f;

		private const float RecalculateStep = 0.02f;
		private static bool hooked;
		/// <summary>
		/// A count of enabled components, so the global hook can return early when no one is
		/// skating.
		/// </summary>
		private static int active;

		private CharacterBody body;
		private CharacterMotor motor;
		private JujutsuStance stance;

		private float charge;
		private Vector3 previousPosition;
		private bool positionSampled;
		private float heldSpeed;

		public float Charge
		{
			get { return charge; }
		}

		internal static void Initialize()
		{
			// The hook is static and is added once, however many bodies call this.
			if (hooked)
				return;

			hooked = true;
			On.RoR2.CharacterBody.RecalculateStats += AddSkatingSpeed;
		}

		private void Awake()
		{
			body = GetComponent<CharacterBody>();
			motor = GetComponent<CharacterMotor>();
			stance = GetComponent<JujutsuStance>();
		}

		private void OnEnable()
		{
			active++;

			if (body)
			{
				body.onSkillActivatedAuthority += DropTheBlades;
			}
		}

		private void OnDisable()
		{
			active--;

			// The charge goes with the component, and the stats are taken again without its bonus.
			charge = 0f;

			if (body)
			{
				body.onSkillActivatedAuthority -= DropTheBlades;
				body.RecalculateStats();
			}

			// The sprint-any-direction flag is cleared on disable, so it does not stay set on the
			// body.
			AllowEveryDirection(false);
		}

		// Any combat skill leaves the stance.
		private void DropTheBlades(GenericSkill skill)
		{
			if (!skill || !skill.isCombatSkill || !stance)
				return;

			stance.Set(false);
		}

		private void FixedUpdate()
		{
			if (!body)
				return;

			float deltaTime = Time.fixedDeltaTime;
			bool engaged = stance && stance.Engaged;

			AllowEveryDirection(engaged);

			bool grounded;
			float travel = MeasureTravel(deltaTime, out grounded);

			bool skating = engaged && travel >= MinimumTravelSpeed;

			if (skating && grounded)
			{
				charge += deltaTime / ChargeDuration;
			}
			else if (!skating)
			{
				charge -= deltaTime / 1.125f;
			}

			charge = Mathf.Clamp01(charge);
			Carve(deltaTime);

			// Quantised so small changes do not recalculate stats every step.
			// Charge reaching zero or full always applies.
			if (charge != appliedCharge)
			{
				if (charge <= 0f || charge >= 1f || Mathf.Abs(charge - appliedCharge) >= RecalculateStep)
				{
					appliedCharge = charge;
					body.RecalculateStats();
				}
			}
		}

		// On the authoritative copy this is the motor's own velocity. Elsewhere the body has no velocity to
		// read, so it follows the position change since the last step.
		private float MeasureTravel(float deltaTime, out bool grounded)
		{
			Vector3 current = transform.position;
			float measured = positionSampled && deltaTime > 0f
				? Vector3.ProjectOnPlane(current - previousPosition, Vector3.up).magnitude / deltaTime
				: 0f;

			previousPosition = current;
			positionSampled = true;

			if (!Util.HasEffectiveAuthority(gameObject))
			{
				// Non-authority copies cannot see footing, so they treat the body as grounded.
				grounded = true;
				return measured;
			}

			grounded = motor && motor.isGrounded;
			return Vector3.ProjectOnPlane(motor ? motor.velocity : Vector3.zero, Vector3.up).magnitude;
		}

		// One fixed step of the turn the skater has asked for on the ground: the speed is kept, only the
		// heading it carries is allowed to come round.
		private void Carve(float deltaTime)
		{
			if (charge <= 0f || deltaTime <= 0f || !motor || !motor.isGrounded ||
				!Util.HasEffectiveAuthority(gameObject))
			{
				heldSpeed = 0f;
				return;
			}

			Vector3 intent = Vector3.ProjectOnPlane(motor.moveDirection, Vector3.up);

			if (intent.sqrMagnitude < 0.0001f)
			{
				heldSpeed = 0f;
				return;
			}

			Vector3 velocity = motor.velocity;
			Vector3 planar = new Vector3(velocity.x, 0f, velocity.z);
			float speed = planar.magnitude;

			// Standing still there is no heading to carve. External overspeed is being carried, not
			// steered, so it is left alone entirely.
			if (speed < MinimumTravelSpeed || speed > body.moveSpeed * ExternalSpeedMargin)
			{
				heldSpeed = 0f;
				return;
			}

			float forwardSpeed = body.moveSpeed * Mathf.Clamp01(intent.magnitude);
			// The speed from the last carve is kept up to the input-limited move speed, so turning
			// does not lose speed to the motor's friction.
			float reference = Mathf.Max(speed, Mathf.Min(heldSpeed, forwardSpeed));
			Vector3 target = planar / speed * reference;

			// The turn per step is capped at 540 degrees per second times the charge. Example: at
			// half charge over a 0.02s step, that is 5.4 degrees.
			float turned = Mathf.Clamp(Vector3.SignedAngle(planar, intent, Vector3.up),
				-CarveTurnRate * charge * deltaTime, CarveTurnRate * charge * deltaTime);

			Vector3 carved = Quaternion.AngleAxis(turned, Vector3.up) * target;
			motor.velocity = new Vector3(carved.x, velocity.y, carved.z);
			heldSpeed = reference;
		}

		private void AllowEveryDirection(bool allowed)
		{
			if (!body)
				return;

			// A const flag, so enabling and disabling always touch the same bit.
			const CharacterBody.BodyFlags unrestricted = CharacterBody.BodyFlags.SprintAnyDirection;

			if (allowed)
			{
				body.bodyFlags |= unrestricted;
			}
			else
			{
				body.bodyFlags &= ~unrestricted;
			}
		}

		private static void AddSkatingSpeed(On.RoR2.CharacterBody.orig_RecalculateStats original,
			CharacterBody self)
		{
			original.Invoke(self);

			if (active <= 0 || !self)
				return;

			SukunaBladeSkating skating = self.GetComponent<SukunaBladeSkating>();

			if (!skating || skating.charge <= 0f)
				return;

			float charge = skating.charge;

			float forwardMultiplier = Mathf.Max(1f, self.sprintingSpeedMultiplier);

			// Charge from 0 to 0.2 ramps toward the sprint multiplier. From 0.2 to 1 it ramps to
			// 1.9 times that. Example: sprint 1.45 at full charge gives 2.755.
			float speedMultiplier = charge < FootingCharge
				? Mathf.Lerp(1f, forwardMultiplier, charge / FootingCharge)
				: Mathf.Lerp(forwardMultiplier, forwardMultiplier * SkateSpeedScale,
					(charge - FootingCharge) / 0.8f);

			// A sprinting body already carries the sprint multiplier in its move speed.
			float appliedMultiplier = self.isSprinting ? forwardMultiplier : 1f;

			// Never below 1, so skating never slows a body.
			float speedScale = Mathf.Max(1f, speedMultiplier / appliedMultiplier);

			self.moveSpeed *= speedScale;
			// Grip drops to 0.45 at full charge, so the top speed is reached more slowly and the
			// body slides more.
			self.acceleration *= speedScale * Mathf.Lerp(1f, SkateGrip, charge);
		}

		/// <summary>
		/// It starts at -1 so the first step always differs and applies its stats.
		/// </summary>
		private float appliedCharge = -1f;
	}
}
