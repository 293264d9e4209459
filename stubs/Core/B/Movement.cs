// Stand-in for the shared core's movement helpers: the Instant Step close-in dash, crosshair set-up and attack-state motor edits.
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    public partial class JujutsuCloseDash
    {
        private const float ArriveDistance = 0.3f;
        private const int StallFrames = 3;
        private static readonly HashSet<CharacterBody> ignoring = new HashSet<CharacterBody>();
        private float speed, elapsed, limit;
        private Vector3 last;
        private int stalls;

        public bool Running { get; private set; }
        public bool Stopped { get; private set; }

        public void Begin(Vector3 from, Vector3 to, float speed, string label)
        {
            this.speed = Mathf.Max(1f, speed);
            float distance = Vector3.Distance(from, to);
            limit = distance / this.speed + 0.5f;
            elapsed = 0f;
            stalls = 0;
            last = from;
            Running = true;
            Stopped = false;
            Plugin.Log?.LogInfo($"{label} close dash: distance={distance:0.00} speed={this.speed:0}");
        }

        public bool Advance(CharacterMotor motor, Vector3 current, Vector3 target, float deltaTime)
        {
            if (!Running) return true;
            Vector3 offset = target - current;
            float distance = offset.magnitude;
            if (distance <= ArriveDistance) return End(motor, false);
            stalls = elapsed > 0f && (current - last).magnitude < speed * deltaTime * 0.1f ? stalls + 1 : 0;
            elapsed += deltaTime;
            last = current;
            if (stalls >= StallFrames || elapsed > limit) return End(motor, true);
            if (motor) motor.velocity = offset / distance * Mathf.Min(speed, distance / deltaTime);
            return false;
        }

        private bool End(CharacterMotor motor, bool stopped)
        {
            Running = false;
            Stopped = stopped;
            if (motor) motor.velocity = Vector3.zero;
            return true;
        }

        public static void IgnoreFalls(CharacterBody body, bool ignore, bool restore)
        {
            if (!body) return;
            if (ignore)
            {
                if ((body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0) return;
                body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
                ignoring.Add(body);
            }
            else if (!restore || ignoring.Remove(body)) body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
        }
    }

    public static partial class JujutsuCrosshairAim
    {
        public static void Apply(GameObject bodyPrefab) { }
    }
}

namespace GojoSatoruMod.States
{
    public static partial class GojoStateUtils
    {
        public static void SlowMovementDuringAttack(CharacterMotor motor, bool isAuthority, float retained)
        {
            CharacterBody body = motor ? motor.GetComponent<CharacterBody>() : null;
            if (!isAuthority || !body) return;
            Vector3 flat = new Vector3(motor.velocity.x, 0f, motor.velocity.z);
            float cap = body.moveSpeed * retained;
            if (flat.magnitude <= cap) return;
            flat = flat.normalized * cap;
            motor.velocity = new Vector3(flat.x, motor.velocity.y, flat.z);
        }

        public static void NoSprintDuring(CharacterBody body, bool isAuthority)
        {
            if (isAuthority && body) body.isSprinting = false;
        }

        public static void GlideIntoBlow(CharacterMotor motor, bool isAuthority, Vector3 direction, float distance, float age, float duration,
            float hitFrame)
        {
            float window = duration * hitFrame;
            if (!isAuthority || !motor || age >= window) return;
            motor.rootMotion += Vector3.ProjectOnPlane(direction, Vector3.up).normalized * (distance / window * Time.fixedDeltaTime);
        }
    }
}
