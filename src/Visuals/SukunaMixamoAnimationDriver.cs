using EntityStates;
using GojoSatoruMod.States;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Follows the body's posed states for the imported Mixamo rig: each frame it takes the pose of
    /// the highest-priority state that drives one (Idle when none does) so SukunaHeianArms can
    /// follow it. It moves no bones itself.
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
            if (body)
            {
                foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>())
                {
                    if (machine.state is IPosedState posed && posed.DrivesPose && posed.PosePriority > priority)
                    {
                        priority = posed.PosePriority;
                        pose = posed.Pose;
                        phase = posed.PosePhase;
                    }
                }
            }
            LastPose = pose;
            LastPosePhase = phase;
        }
    }
}
