// Stand-in for UnityEngine's Animator, HumanBodyBones, AnimationCurve and Keyframe: nothing is animated.
namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        /// <summary>
        /// Every bone gives null in this stub, unlike Unity, where a humanoid Animator gives the
        /// Transform mapped to that bone.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftThumbProximal = 24, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal,
        LeftIndexIntermediate, LeftIndexDistal, LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal,
        LeftRingProximal, LeftRingIntermediate, LeftRingDistal, LeftLittleProximal, LeftLittleIntermediate,
        LeftLittleDistal, RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal,
        RightIndexIntermediate, RightIndexDistal, RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal,
        RightRingProximal, RightRingIntermediate, RightRingDistal, RightLittleProximal, RightLittleIntermediate,
        RightLittleDistal, UpperChest, LastBone
    }

    public partial struct Keyframe
    {
        public Keyframe(float time, float value) { }
    }

    public partial class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { }
    }

    public partial class Light : Behaviour
    {
        public float intensity = 1f, range = 10f;
    }

    public partial class ParticleSystem : Component { }
}
