using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.States;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Follows the body's state for the imported Mixamo rig: each frame it takes the family of the
    /// highest-priority posed state's pose, else Punch during the jab, else the body's own movement,
    /// so SukunaHeianArms can follow it. It moves no bones itself.
    /// </summary>
    internal sealed class SukunaMixamoAnimationDriver : MonoBehaviour
    {
        private CharacterBody body;

        internal GojoCpuPose LastPose { get; private set; } = GojoCpuPose.Idle;
        internal float LastPosePhase { get; private set; }

        internal void Configure(string[] boneNames, Transform[] skeleton)
        {
            Plugin.Log?.LogInfo("mixamo driver: bound bones=" + (skeleton != null ? skeleton.Length : 0));
        }

        private void Update()
        {
            if (!body) body = GetComponentInParent<CharacterBody>();
            GojoCpuPose pose = GojoCpuPose.Idle;
            float phase = 0f;
            int priority = int.MinValue;
            bool jab = false;
            if (body)
            {
                foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>())
                {
                    jab |= machine.state is SukunaJabState;
                    if (machine.state is IPosedState posed && posed.DrivesPose && posed.PosePriority > priority)
                    {
                        priority = posed.PosePriority;
                        pose = Family(posed.Pose);
                        phase = posed.PosePhase;
                    }
                }
                if (priority == int.MinValue) pose = jab ? GojoCpuPose.Punch : Movement();
            }
            LastPose = pose;
            LastPosePhase = phase;
        }

        // The states name their own poses; the Heian arms read the families those poses belong to.
        private static GojoCpuPose Family(GojoCpuPose pose)
        {
            switch (pose)
            {
                case GojoCpuPose.FugaCharging: return GojoCpuPose.Fuga;
                case GojoCpuPose.DomainCast: return GojoCpuPose.Domain;
                case GojoCpuPose.WaterGather: return GojoCpuPose.Beam;
                case GojoCpuPose.Slash:
                case GojoCpuPose.RightSlash:
                case GojoCpuPose.Confluence:
                case GojoCpuPose.SukunaStep: return GojoCpuPose.Cleave;
                default: return pose;
            }
        }

        // With no posed state: the motor gives footing and speed, the input the heading against the aim.
        private GojoCpuPose Movement()
        {
            CharacterMotor motor = body.characterMotor;
            InputBankTest input = body.GetComponent<InputBankTest>();
            if (!motor || !input) return GojoCpuPose.Stand;
            if (!motor.isGrounded) return motor.velocity.y > 0f ? GojoCpuPose.Jump : GojoCpuPose.Fall;
            Vector3 move = input.moveVector;
            if (move.sqrMagnitude < 0.01f) return GojoCpuPose.Stand;
            SukunaBladeSkating skating = body.GetComponent<SukunaBladeSkating>();
            if (skating && skating.Charge > 0f) return GojoCpuPose.Skate;
            if (body.isSprinting) return GojoCpuPose.Sprint;
            Vector3 aim = Vector3.ProjectOnPlane(input.aimDirection, Vector3.up).normalized;
            float ahead = Vector3.Dot(move, aim), side = Vector3.Dot(move, Vector3.Cross(Vector3.up, aim));
            if (Mathf.Abs(side) > Mathf.Abs(ahead)) return side > 0f ? GojoCpuPose.StrafeRight : GojoCpuPose.StrafeLeft;
            if (ahead < 0f) return GojoCpuPose.Backpedal;
            return Vector3.ProjectOnPlane(motor.velocity, Vector3.up).magnitude < body.moveSpeed * 0.5f ? GojoCpuPose.Walk : GojoCpuPose.Run;
        }
    }
}
