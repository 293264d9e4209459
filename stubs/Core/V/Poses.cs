// Stand-in for the shared core's pose, model-animator, camera and domain cut-in helpers (handles and values only, no animation or camera work).
using RoR2;
using UnityEngine;
using GojoSatoruMod.Visuals;

namespace GojoSatoruMod.States
{
    public interface IPosedState
    {
        bool DrivesPose { get; }
        GojoCpuPose Pose { get; }
        float PosePhase { get; }
        float PoseBob { get; }
        float PosePitch { get; }
        bool HoldsSlashPose { get; }
        int PosePriority { get; }
    }
}

namespace GojoSatoruMod.Visuals
{
    public enum GojoCpuPose
    {
        Idle, Stand, Walk, Backpedal, Run, Sprint, StrafeLeft, StrafeRight, Skid, Jump, Fall, Land, Roll, Skate,
        Punch, PunchCombo, Kick, Slash, RightSlash, Dismantle, Cleave, Fuga, FugaCharging, Beam, WaterGather, Confluence,
        Heal, SukunaStep, Domain, DomainCast, TenShadows, SukunaIncarnationCrouch, SukunaIncarnationReveal,
        Hurt, Emote, Taunt, Death, Spawn
    }

    public partial class GojoModelAnimator : MonoBehaviour
    {
        public static GojoModelAnimator Find(CharacterBody body)
        {
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            return model ? model.GetComponentInChildren<GojoModelAnimator>() : null;
        }

        public void Configure(CharacterModel model, string[] boneNames, Transform[] skeleton) { }
        public void TriggerDismantle(float duration) { }
        public void TriggerPunch(bool rightHand, float duration, int comboStep, float hitFrame, bool lunge) { }
        public void TriggerSpinKick(float duration, float hitPhase) { }
        public void ClearAttackPose() { }
    }

    public partial class GojoModelVisibilityController : MonoBehaviour
    {
        public void Configure(Renderer[] originalRenderers, Renderer[] importedRenderers, Light[] originalLights)
        {
            foreach (var renderer in originalRenderers) if (renderer) renderer.enabled = false;
            foreach (var light in originalLights) if (light) light.enabled = false;
        }
    }

    public partial class GojoFaceCamera
    {
        public static GojoFaceCamera Push(CharacterBody body, float sideAngle = 0f, float rise = 0f) => new GojoFaceCamera();
        public void Release() { }
    }

    public enum DomainShots { Sukuna, SukunaHeian }

    public partial class DomainCast
    {
        public void Seal() { }
        public void Release() { }
    }

    public static partial class DomainCutIn
    {
        public static DomainCast Announce(CharacterBody caster, DomainShots shot, float castDuration, bool authority) => new DomainCast();
    }
}
