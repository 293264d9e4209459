/*
 * Drives a separate set of target bones from the pose of a source Animator. Configure supplies the
 * Animator and two index-parallel arrays of target names and bones. Initialize then builds links
 * from target names to source humanoid bones. Each source bone comes from the Animator's humanoid
 * mapping or, failing that, from a name-alias search over the Animator's hierarchy. Initialize
 * also scales and moves this object so the two rigs line up at the hips, and stores a rotation
 * offset per link from the current pose. Each LateUpdate keeps retrying Initialize until at least
 * one link exists, then writes the source rotation times the stored offset onto every target, and
 * copies the hips position.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal sealed class SukunaModelRetargeter : MonoBehaviour
    {
        [SerializeField] private Animator sourceAnimator;
        /// <summary>
        /// Paired by index with targetBones, and only up to the shorter array's length; a null bone
        /// entry is skipped.
        /// </summary>
        [SerializeField] private string[] targetNames;
        [SerializeField] private Transform[] targetBones;

        private readonly List<BoneLink> links = new List<BoneLink>();
        /// <summary>
        /// Maps a normalized transform name to the first transform with that name under the source
        /// Animator. It is filled at most once, on the first name-based lookup.
        /// </summary>
        private readonly Dictionary<string, Transform> sourceBonesByName = new Dictionary<string, Transform>(System.StringComparer.Ordinal);
        /// <summary>
        /// Set only when the "root.x" target resolves. ScaleAndAlign and LateUpdate both do nothing
        /// hip-specific while it is null.
        /// </summary>
        private BoneLink hipsLink;
        private bool initialized;
        /// <summary>
        /// The two warnings share this flag. After the missing-Animator warning has been logged,
        /// the unresolved-bones warning never appears.
        /// </summary>
        private bool warned;

        /// <summary>
        /// Only stores the inputs. Once initialization has succeeded, a later call changes nothing,
        /// because Initialize returns early and the existing links are kept.
        /// </summary>
        internal void Configure(Animator animator, string[] names, Transform[] bones)
        {
            sourceAnimator = animator;
            targetNames = names;
            targetBones = bones;
        }

        private void Start() =>
            Initialize();

        private void Initialize()
        {
            // Null name or bone arrays also return here, but only a missing Animator produces a
            // warning.
            if (initialized || !sourceAnimator || targetNames == null || targetBones == null)
            {
                if (!warned && !sourceAnimator)
                {
                    warned = true;
                    Plugin.Log.LogWarning("retarget: source Animator missing rig=bind_pose");
                }
                return;
            }

            // If the same name appears twice, the later bone replaces the earlier one.
            Dictionary<string, Transform> targets = new Dictionary<string, Transform>(System.StringComparer.Ordinal);
            int count = Mathf.Min(targetNames.Length, targetBones.Length);
            for (int i = 0; i < count; i++)
            {
                if (targetBones[i])
                    targets[targetNames[i]] = targetBones[i];
            }

            // Only this link is flagged as the hips. Its source and target positions drive the
            // alignment in ScaleAndAlign and the position copy in LateUpdate.
            AddLink(targets, "root.x", HumanBodyBones.Hips, true);
            AddLink(targets, "spine_str_cns_01.x", HumanBodyBones.Spine);
            AddLink(targets, "spine_str_cns_02.x", HumanBodyBones.Chest);
            // Rigs without an UpperChest fall back to Chest. In that case both spine_str_cns_02.x
            // and spine_str_cns_03.x follow the same source transform.
            AddLink(targets, "spine_str_cns_03.x", HumanBodyBones.UpperChest, false, HumanBodyBones.Chest);
            AddLink(targets, "neck.x", HumanBodyBones.Neck);
            AddLink(targets, "head.x", HumanBodyBones.Head);
            AddLimbLinks(targets, ".l", true);
            AddLimbLinks(targets, ".r", false);
            AddFingerLinks(targets, ".l", true);
            AddFingerLinks(targets, ".r", false);
            // Scaling and moving happen before the offsets are taken. The offsets below are read
            // from the world rotations at that moment, so both rigs are expected to be in matching
            // rest poses now.
            ScaleAndAlign(targets);

            for (int i = 0; i < links.Count; i++)
            {
                BoneLink link = links[i];
                // offset = inverse(source) * target. With a source rotation Rs and a target
                // rotation Rt, LateUpdate later writes Rs' * Rs⁻¹ * Rt, which gives back Rt
                // exactly while the source stays at Rs.
                link.RotationOffset = Quaternion.Inverse(link.Source.rotation) * link.Target.rotation;
            }

            // With zero links the component stays uninitialized and LateUpdate retries every
            // frame. Because the list is still empty, a retry cannot duplicate links. The name
            // index is kept from the first scan, though, so a retry does not rescan the hierarchy.
            initialized = links.Count > 0;
            if (initialized)
                Plugin.Log.LogInfo("retarget: initialized links=" + links.Count +
                                   " animator=" + sourceAnimator.name);
            else if (!warned)
            {
                warned = true;
                Plugin.Log.LogWarning("retarget: Mercenary bones unresolved animator=" + sourceAnimator.name +
                                      " sourceTransforms=" + sourceBonesByName.Count);
            }
        }

        /// <summary>
        /// Adds eight links per side. The suffix goes onto the target names, and left chooses the
        /// Left or Right humanoid bones.
        /// </summary>
        private void AddLimbLinks(Dictionary<string, Transform> targets, string suffix, bool left)
        {
            AddLink(targets, "shoulder" + suffix, left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder);
            AddLink(targets, "arm_stretch" + suffix, left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
            AddLink(targets, "forearm_stretch" + suffix, left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
            AddLink(targets, "hand" + suffix, left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            AddLink(targets, "thigh_stretch" + suffix, left ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg);
            AddLink(targets, "leg_stretch" + suffix, left ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg);
            AddLink(targets, "foot" + suffix, left ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot);
            AddLink(targets, "toes_01" + suffix, left ? HumanBodyBones.LeftToes : HumanBodyBones.RightToes);
        }

        private void AddFingerLinks(Dictionary<string, Transform> targets, string suffix, bool left)
        {
            // Index-parallel with mapped: five fingers with three joints each, fifteen entries,
            // and names[i] + suffix links to mapped[i].
            string[] names =
            {
                "thumb1", "c_thumb2", "c_thumb3", "index1", "c_index2", "c_index3",
                "middle1", "c_middle2", "c_middle3", "ring1", "c_ring2", "c_ring3",
                "pinky1", "c_pinky2", "c_pinky3"
            };
            HumanBodyBones[] mapped = left
                ? new[]
                {
                    HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftThumbDistal,
                    HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal,
                    HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal,
                    HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal,
                    HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal
                }
                : new[]
                {
                    HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightThumbDistal,
                    HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal,
                    HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal,
                    HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal,
                    HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal
                };
            for (int i = 0; i < names.Length; i++)
                AddLink(targets, names[i] + suffix, mapped[i]);
        }

        /// <summary>
        /// Returns without adding anything when the target name is absent or no source bone
        /// resolves. LastBone as the fallback stands for "no fallback".
        /// </summary>
        private void AddLink(Dictionary<string, Transform> targets, string targetName, HumanBodyBones sourceBone,
            bool isHips = false, HumanBodyBones fallback = HumanBodyBones.LastBone)
        {
            if (!targets.TryGetValue(targetName, out Transform target))
                return;

            Transform source = GetSourceBone(sourceBone);
            if (!source && fallback != HumanBodyBones.LastBone)
                source = GetSourceBone(fallback);
            if (!source)
                return;

            BoneLink link = new BoneLink { Source = source, Target = target };
            links.Add(link);
            if (isHips)
                hipsLink = link;
        }

        /// <summary>
        /// Tries three lookups in order: the Animator's humanoid mapping, then an exact match on
        /// each normalized alias in listed order, then any indexed name that ends with a normalized
        /// alias. An exception from the humanoid lookup is caught and falls through to the name
        /// search.
        /// </summary>
        private Transform GetSourceBone(HumanBodyBones bone)
        {
            try
            {
                Transform mapped = sourceAnimator.GetBoneTransform(bone);
                if (mapped)
                    return mapped;
            }
            catch
            {
                // Generic model contracts are resolved by the body-agnostic transform index below.
            }

            EnsureGenericSourceBones();
            string[] aliases = GetGenericAliases(bone);
            for (int i = 0; i < aliases.Length; i++)
            {
                string normalized = NormalizeBoneName(aliases[i]);
                if (sourceBonesByName.TryGetValue(normalized, out Transform exact) && exact)
                    return exact;
            }

            // This is the suffix pass; for example "mdl_Hand_L" normalizes to "mdlhandl", which
            // ends with "handl" from the alias "HandL". Dictionary enumeration order is not fixed
            // by this code, so when several names end with the same alias, which one is returned
            // is not set here.
            foreach (KeyValuePair<string, Transform> pair in sourceBonesByName)
            {
                for (int i = 0; i < aliases.Length; i++)
                {
                    if (pair.Key.EndsWith(NormalizeBoneName(aliases[i]), System.StringComparison.Ordinal) && pair.Value)
                        return pair.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns early once the index has any entry, so the hierarchy is scanned at most once.
        /// Inactive children are included.
        /// </summary>
        private void EnsureGenericSourceBones()
        {
            if (sourceBonesByName.Count > 0 || !sourceAnimator)
                return;

            Transform[] transforms = sourceAnimator.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform candidate = transforms[i];
                // Skips this object and everything under it, so target bones placed under the
                // source Animator can never be picked as sources.
                if (!candidate || candidate == transform || candidate.IsChildOf(transform))
                    continue;

                string normalized = NormalizeBoneName(candidate.name);
                // On name clashes the first transform returned by GetComponentsInChildren wins. A
                // name with no letters or digits normalizes to empty and is never indexed.
                if (normalized.Length > 0 && !sourceBonesByName.ContainsKey(normalized))
                    sourceBonesByName.Add(normalized, candidate);
            }
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased with the invariant culture: "Hand_L" becomes
        /// "handl" and "Spine.01" becomes "spine01". Null or empty input gives an empty string.
        /// </summary>
        private static string NormalizeBoneName(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            char[] chars = new char[value.Length];
            int length = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char character = value[i];
                if (char.IsLetterOrDigit(character))
                    chars[length++] = char.ToLowerInvariant(character);
            }
            return new string(chars, 0, length);
        }

        /// <summary>
        /// Alias lists are tried in the order given. Chest and UpperChest share "Chest" and
        /// "Spine2", so both can resolve to the same transform. Any bone not listed gets an empty
        /// array and can only come from the humanoid mapping.
        /// </summary>
        private static string[] GetGenericAliases(HumanBodyBones bone)
        {
            switch (bone)
            {
                case HumanBodyBones.Hips: return new[] { "Pelvis", "Hips", "Hip", "Base" };
                case HumanBodyBones.Spine: return new[] { "Stomach", "Spine", "Spine1" };
                case HumanBodyBones.Chest: return new[] { "Chest", "Spine2", "UpperBody" };
                case HumanBodyBones.UpperChest: return new[] { "Chest", "Spine2", "Spine3" };
                case HumanBodyBones.Neck: return new[] { "Neck", "Neck1" };
                case HumanBodyBones.Head: return new[] { "Head" };
                case HumanBodyBones.LeftShoulder: return new[] { "ShoulderL", "ClavicleL", "LShoulder", "LClavicle" };
                case HumanBodyBones.LeftUpperArm: return new[] { "UpperArmL", "ArmL", "LUpperArm", "LArm" };
                case HumanBodyBones.LeftLowerArm: return new[] { "LowerArmL", "ForearmL", "LLowerArm", "LForearm" };
                case HumanBodyBones.LeftHand: return new[] { "HandL", "LHand" };
                case HumanBodyBones.RightShoulder: return new[] { "ShoulderR", "ClavicleR", "RShoulder", "RClavicle" };
                case HumanBodyBones.RightUpperArm: return new[] { "UpperArmR", "ArmR", "RUpperArm", "RArm" };
                case HumanBodyBones.RightLowerArm: return new[] { "LowerArmR", "ForearmR", "RLowerArm", "RForearm" };
                case HumanBodyBones.RightHand: return new[] { "HandR", "RHand" };
                case HumanBodyBones.LeftUpperLeg: return new[] { "ThighL", "UpperLegL", "LThigh", "LUpperLeg" };
                case HumanBodyBones.LeftLowerLeg: return new[] { "CalfL", "LowerLegL", "ShinL", "LCalf", "LLowerLeg" };
                case HumanBodyBones.LeftFoot: return new[] { "FootL", "LFoot" };
                case HumanBodyBones.LeftToes: return new[] { "ToeL", "ToesL", "LToe", "LToes" };
                case HumanBodyBones.RightUpperLeg: return new[] { "ThighR", "UpperLegR", "RThigh", "RUpperLeg" };
                case HumanBodyBones.RightLowerLeg: return new[] { "CalfR", "LowerLegR", "ShinR", "RCalf", "RLowerLeg" };
                case HumanBodyBones.RightFoot: return new[] { "FootR", "RFoot" };
                case HumanBodyBones.RightToes: return new[] { "ToeR", "ToesR", "RToe", "RToes" };
                case HumanBodyBones.LeftThumbProximal: return new[] { "Finger0L", "Thumb1L", "LThumb1" };
                case HumanBodyBones.LeftThumbIntermediate: return new[] { "Finger01L", "Thumb2L", "LThumb2" };
                case HumanBodyBones.LeftThumbDistal: return new[] { "Finger02L", "Thumb3L", "LThumb3" };
                case HumanBodyBones.LeftIndexProximal: return new[] { "Finger1L", "Index1L", "LIndex1" };
                case HumanBodyBones.LeftIndexIntermediate: return new[] { "Finger11L", "Index2L", "LIndex2" };
                case HumanBodyBones.LeftIndexDistal: return new[] { "Finger12L", "Index3L", "LIndex3" };
                case HumanBodyBones.LeftMiddleProximal: return new[] { "Finger2L", "Middle1L", "LMiddle1" };
                case HumanBodyBones.LeftMiddleIntermediate: return new[] { "Finger21L", "Middle2L", "LMiddle2" };
                case HumanBodyBones.LeftMiddleDistal: return new[] { "Finger22L", "Middle3L", "LMiddle3" };
                case HumanBodyBones.LeftRingProximal: return new[] { "Finger3L", "Ring1L", "LRing1" };
                case HumanBodyBones.LeftRingIntermediate: return new[] { "Finger31L", "Ring2L", "LRing2" };
                case HumanBodyBones.LeftRingDistal: return new[] { "Finger32L", "Ring3L", "LRing3" };
                case HumanBodyBones.LeftLittleProximal: return new[] { "Finger4L", "Pinky1L", "LPinky1" };
                case HumanBodyBones.LeftLittleIntermediate: return new[] { "Finger41L", "Pinky2L", "LPinky2" };
                case HumanBodyBones.LeftLittleDistal: return new[] { "Finger42L", "Pinky3L", "LPinky3" };
                case HumanBodyBones.RightThumbProximal: return new[] { "Finger0R", "Thumb1R", "RThumb1" };
                case HumanBodyBones.RightThumbIntermediate: return new[] { "Finger01R", "Thumb2R", "RThumb2" };
                case HumanBodyBones.RightThumbDistal: return new[] { "Finger02R", "Thumb3R", "RThumb3" };
                case HumanBodyBones.RightIndexProximal: return new[] { "Finger1R", "Index1R", "RIndex1" };
                case HumanBodyBones.RightIndexIntermediate: return new[] { "Finger11R", "Index2R", "RIndex2" };
                case HumanBodyBones.RightIndexDistal: return new[] { "Finger12R", "Index3R", "RIndex3" };
                case HumanBodyBones.RightMiddleProximal: return new[] { "Finger2R", "Middle1R", "RMiddle1" };
                case HumanBodyBones.RightMiddleIntermediate: return new[] { "Finger21R", "Middle2R", "RMiddle2" };
                case HumanBodyBones.RightMiddleDistal: return new[] { "Finger22R", "Middle3R", "RMiddle3" };
                case HumanBodyBones.RightRingProximal: return new[] { "Finger3R", "Ring1R", "RRing1" };
                case HumanBodyBones.RightRingIntermediate: return new[] { "Finger31R", "Ring2R", "RRing2" };
                case HumanBodyBones.RightRingDistal: return new[] { "Finger32R", "Ring3R", "RRing3" };
                case HumanBodyBones.RightLittleProximal: return new[] { "Finger4R", "Pinky1R", "RPinky1" };
                case HumanBodyBones.RightLittleIntermediate: return new[] { "Finger41R", "Pinky2R", "RPinky2" };
                case HumanBodyBones.RightLittleDistal: return new[] { "Finger42R", "Pinky3R", "RPinky3" };
                default: return System.Array.Empty<string>();
            }
        }

        /// <summary>
        /// Stature is the absolute height of the head above the midpoint of the two feet, measured
        /// in world space before any scaling. For example, a source with its head at 1.8 and feet
        /// at 0.1 gives 1.7, and a target with its head at 2.0 and feet at 0 gives 2.0, so the
        /// scale is 0.85. That lies inside the clamp range of 0.65 to 1.7.
        /// </summary>
        private void ScaleAndAlign(Dictionary<string, Transform> targets)
        {
            if (hipsLink == null)
                return;

            Transform sourceHead = GetSourceBone(HumanBodyBones.Head);
            Transform sourceLeftFoot = GetSourceBone(HumanBodyBones.LeftFoot);
            Transform sourceRightFoot = GetSourceBone(HumanBodyBones.RightFoot);
            targets.TryGetValue("head.x", out Transform targetHead);
            targets.TryGetValue("foot.l", out Transform targetLeftFoot);
            targets.TryGetValue("foot.r", out Transform targetRightFoot);
            if (sourceHead && sourceLeftFoot && sourceRightFoot && targetHead && targetLeftFoot && targetRightFoot)
            {
                float sourceStature = Mathf.Abs(sourceHead.position.y -
                                      ((sourceLeftFoot.position.y + sourceRightFoot.position.y) * 0.5f));
                float targetStature = Mathf.Abs(targetHead.position.y -
                                      ((targetLeftFoot.position.y + targetRightFoot.position.y) * 0.5f));
                // Both heights must exceed 0.1, which keeps the ratio away from dividing by a
                // near-zero target. Otherwise the scale is left unchanged.
                if (sourceStature > 0.1f && targetStature > 0.1f)
                {
                    float scale = Mathf.Clamp(sourceStature / targetStature, 0.65f, 1.7f);
                    // The new scale is uniform and replaces any earlier local scale, rather than
                    // multiplying it.
                    transform.localScale = Vector3.one * scale;
                }
            }

            // Runs after scaling because scaling shifts the target hips' world position. The whole
            // object moves by the remaining gap, which puts the target hips on the source hips
            // when they sit under this object.
            transform.position += hipsLink.Source.position - hipsLink.Target.position;
        }

        /// <summary>
        /// Runs after the Animator has evaluated its pose for the frame, so the source rotations
        /// read here are current.
        /// </summary>
        private void LateUpdate()
        {
            if (!initialized)
            {
                Initialize();
                if (!initialized)
                    return;
            }

            for (int i = 0; i < links.Count; i++)
            {
                BoneLink link = links[i];
                // Writes world rotations, so each target's result depends only on its own source
                // bone and offset, not on its parent's value.
                link.Target.rotation = link.Source.rotation * link.RotationOffset;
            }

            // Rotations solve the pose; the hips also follow the source position.
            if (hipsLink != null)
                hipsLink.Target.position = hipsLink.Source.position;
        }

        /// <summary>
        /// A class rather than a struct, so the offset assigned through the local variable in
        /// Initialize is stored in the element kept in the list.
        /// </summary>
        private sealed class BoneLink
        {
            internal Transform Source;
            internal Transform Target;
            internal Quaternion RotationOffset;
        }
    }
}
