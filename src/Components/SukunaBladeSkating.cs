using System;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // More ground speed while the blade stance is engaged and moving; using a combat skill drops the stance.
    internal sealed class SukunaBladeSkating : MonoBehaviour, IGlideCharge
    {
        internal const float ChargeDuration = 2.5f;
        internal const float SkateSpeedScale = 1.9f;
        private const float ChargeDrainDuration = 1.125f;
        private const float FootingCharge = 0.2f;
        private const float SkateGrip = 0.45f;
        private const float CarveTurnRate = 540f;
        private const float MinimumTravelSpeed = 1f;
        private const float ExternalSpeedMargin = 1.1f;
        private const float RecalculateStep = 0.02f;

        private static bool hooked;
        /// <summary>
        /// Counts enabled instances. The stat hook does nothing while the count is zero. The hook
        /// itself is added only once per process.
        /// </summary>
        private static int active;

        private CharacterBody body;
        private CharacterMotor motor;
        private JujutsuStance stance;

        private float charge;
        /// <summary>
        /// Starts at -1 so the first change in charge always leads to a stat recalculation.
        /// </summary>
        private float appliedCharge = -1f;
        private Vector3 previousPosition;
        private bool positionSampled;
        private float heldSpeed;

        public float Charge => charge;

        internal static void Initialize()
        {
            if (hooked)
            {
                return;
            }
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
            if (body)
            {
                body.onSkillActivatedAuthority -= DropTheBlades;
            }
            // Disabling always clears sprinting in any direction, even if the stance is still
            // engaged.
            AllowEveryDirection(false);
        }

        private void DropTheBlades(GenericSkill skill)
        {
            if (!skill || !skill.isCombatSkill || !stance)
            {
                return;
            }
            stance.Set(false);
        }

        private void FixedUpdate()
        {
            if (!body)
            {
                return;
            }
            float deltaTime = Time.fixedDeltaTime;
            bool engaged = stance && stance.Engaged;
            AllowEveryDirection(engaged);

            float travel = MeasureTravel(deltaTime, out bool grounded);
            bool skating = engaged && travel >= MinimumTravelSpeed;
            // Charge builds only while skating on the ground, taking 2.5 s from empty to full. It
            // holds while skating in the air and drains in 1.125 s when not skating.
            if (skating && grounded)
            {
                charge += deltaTime / ChargeDuration;
            }
            else if (!skating)
            {
                charge -= deltaTime / ChargeDrainDuration;
            }
            charge = Mathf.Clamp01(charge);
            Carve(deltaTime);

            if (charge == appliedCharge)
            {
                return;
            }
            // Stats are recalculated only when charge has moved by 0.02 or reaches 0 or 1, so the
            // end values are always applied exactly.
            if (charge <= 0f || charge >= 1f || Mathf.Abs(charge - appliedCharge) >= RecalculateStep)
            {
                appliedCharge = charge;
                body.RecalculateStats();
            }
        }

        private float MeasureTravel(float deltaTime, out bool grounded)
        {
            Vector3 position = transform.position;
            float speed = positionSampled && deltaTime > 0f
                ? Vector3.ProjectOnPlane(position - previousPosition, Vector3.up).magnitude / deltaTime
                : 0f;
            previousPosition = position;
            positionSampled = true;

            // Without authority the motor velocity is not used. Speed comes from the change in
            // position over the step, and the body counts as grounded.
            if (!Util.HasEffectiveAuthority(gameObject))
            {
                grounded = true;
                return speed;
            }

            grounded = motor && motor.isGrounded;
            return Vector3.ProjectOnPlane(motor ? motor.velocity : Vector3.zero, Vector3.up).magnitude;
        }

        // Turns the horizontal heading toward the input; the vertical velocity is kept.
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
            Vector3 horizontal = new(velocity.x, 0f, velocity.z);
            float current = horizontal.magnitude;
            // Horizontal speed above 1.1 times move speed is left alone.
            if (current < MinimumTravelSpeed || current > body.moveSpeed * ExternalSpeedMargin)
            {
                heldSpeed = 0f;
                return;
            }

            float ownCeiling = body.moveSpeed * Mathf.Clamp01(intent.magnitude);
            // Speed lost in a turn is restored up to the previous held speed, but never above what
            // the input asks for.
            float held = Mathf.Max(current, Mathf.Min(heldSpeed, ownCeiling));
            // At full charge the heading turns at most 540°/s, which is 10.8° per 0.02 s step.
            float maxTurn = CarveTurnRate * charge * deltaTime;
            float turn = Mathf.Clamp(Vector3.SignedAngle(horizontal, intent, Vector3.up), -maxTurn, maxTurn);
            Vector3 carved = Quaternion.AngleAxis(turn, Vector3.up) * (horizontal / current * held);

            motor.velocity = new Vector3(carved.x, velocity.y, carved.z);
            heldSpeed = held;
        }

        private void AllowEveryDirection(bool allowed)
        {
            if (!body)
            {
                return;
            }
            if (allowed)
            {
                body.bodyFlags |= CharacterBody.BodyFlags.SprintAnyDirection;
            }
            else
            {
                body.bodyFlags &= ~CharacterBody.BodyFlags.SprintAnyDirection;
            }
        }

        private static void AddSkatingSpeed(On.RoR2.CharacterBody.orig_RecalculateStats original, CharacterBody self)
        {
            original.Invoke(self);
            if (active <= 0 || !self)
            {
                return;
            }
            SukunaBladeSkating skating = self.GetComponent<SukunaBladeSkating>();
            if (!skating || skating.charge <= 0f)
            {
                return;
            }

            // Progress below FootingCharge ramps up to the run cap, above it ramps the rest.
            float charge = skating.charge;
            float run = Mathf.Max(1f, self.sprintingSpeedMultiplier);
            // With a run multiplier of 1.45: charge 0.1 gives 1.225, and charge 0.6 gives 1.45 +
            // (2.755 − 1.45) × 0.5 ≈ 2.10.
            float carving = charge < FootingCharge
                ? Mathf.Lerp(1f, run, charge / FootingCharge)
                : Mathf.Lerp(run, run * SkateSpeedScale, (charge - FootingCharge) / (1f - FootingCharge));
            float sprinting = self.isSprinting ? run : 1f;
            // While sprinting, the run multiplier is divided out so it is not applied twice. The
            // factor never drops below 1.
            float factor = Mathf.Max(1f, carving / sprinting);

            self.moveSpeed *= factor;
            // Acceleration eases toward 0.45 of the boosted value at full charge. For example,
            // factor 2 at charge 1 gives 0.9.
            self.acceleration *= factor * Mathf.Lerp(1f, SkateGrip, charge);
        }
    }
}
