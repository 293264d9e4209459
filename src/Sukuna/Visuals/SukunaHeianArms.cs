using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using UnityEngine;

namespace GojoSatoruMod.Sukuna.Visuals {
    /// <summary>
    /// This LateUpdate runs after scripts with a lower execution order, so the main-arm rotations
    /// it records and the poses it writes come after theirs in the same frame.
    /// </summary>
    [DefaultExecutionOrder(510)]
    internal sealed class SukunaHeianArms : MonoBehaviour {
        internal enum Mode { Clone, Carry, Rest }

        private const string PoseFileName = "heian-poses.txt";
        private const string HostPoseFileName = "heian-host.txt";
        private const string CarryPose = "Carry";
        private const string ShrinePose = "Shrine";
        /// <summary>
        /// Each side is a run of four bones, shoulder to hand, so index i and i + 4 are the same
        /// joint on opposite sides. BlendChain and DampChain treat every run of four as one
        /// parent-to-child chain.
        /// </summary>
        private const int SideStride = 4;
        /// <summary>
        /// Ring buffer depth in frames. At 60 fps, 32 frames cover about 0.53 s, more than the 0.25
        /// s delay cap in SetTuning.
        /// </summary>
        private const int HistoryLength = 32;
        /// <summary>
        /// Approach moves a weight by deltaTime / 0.12 per frame, so a full 0 to 1 fade takes 0.12
        /// s; at 60 fps each step is about 0.14.
        /// </summary>
        private const float TransitionSeconds = 0.12f;
        /// <summary>
        /// Weight reaches 1 once the phase passes 0.42, and phase 0.21 gives 0.5.
        /// </summary>
        private const float DomainApproach = 0.42f;  // pose phase, not render time

        [SerializeField] private Transform modelRoot;
        [SerializeField] private Transform[] sources = Array.Empty<Transform>();
        [SerializeField] private Transform[] targets = Array.Empty<Transform>();
        [SerializeField] private Quaternion[] offsets = Array.Empty<Quaternion>();
        [SerializeField] private Quaternion[] sourceRestLocal = Array.Empty<Quaternion>();
        [SerializeField] private float delaySeconds = 0.08f;
        [SerializeField] private float amplitude = 0.6f;
        [SerializeField] private bool crossed;
        [SerializeField] private Transform[] posable = Array.Empty<Transform>();
        [SerializeField] private Transform[] hostPosable = Array.Empty<Transform>();
        [SerializeField] private GameObject skinGroup;
        [SerializeField] private bool linked;

        private string blend = string.Empty;
        private Quaternion[] history;
        private Quaternion[] damped;
        private Quaternion[] cloned;
        private Quaternion[] held;
        private Quaternion[] mixed;
        private Quaternion[] hostFrom;
        private Quaternion[] hostTo;
        private Quaternion[] hostMixed;
        private float[] stamps;
        private float hostWeight;
        private int written;
        private bool bound;
        private bool ready;
        private SukunaMixamoAnimationDriver driver;
        private float blendWeight;
        /// <summary>
        /// Shared by all instances. It is set only after the main pose file reads, so a missing
        /// file is retried on each Configure and Bind but warned about once.
        /// </summary>
        private static bool posesLoaded;
        private static bool posesWarned;

        private static readonly string[] SourceBones = {
            "mixamorig:LeftShoulder", "mixamorig:LeftArm", "mixamorig:LeftForeArm", "mixamorig:LeftHand",
            "mixamorig:RightShoulder", "mixamorig:RightArm", "mixamorig:RightForeArm", "mixamorig:RightHand"
        };

        private static readonly string[] TargetBones = {
            "heian:ShoulderB.L", "heian:ArmB.L", "heian:ForeArmB.L", "heian:GripB.L",
            "heian:ShoulderB.R", "heian:ArmB.R", "heian:ForeArmB.R", "heian:GripB.R"
        };

        private static readonly string[] FingerBones = BuildFingerNames();
        private static readonly string[] HostFingerBones = BuildHostFingerNames();
        private static readonly string[] HostBones = BuildHostNames();

        private static Dictionary<string, Quaternion[]> poses = new Dictionary<string, Quaternion[]>();
        private static Dictionary<string, Quaternion[]> hostPoses = new Dictionary<string, Quaternion[]>();
        /// <summary>
        /// Static, so the bind line is logged once per root name for the life of the process.
        /// </summary>
        private static readonly HashSet<string> reportedBindings = new HashSet<string>(StringComparer.Ordinal);

        private static string[] BuildFingerNames() {
            string[] chains = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
            var paths = new string[chains.Length * 3 * 2];
            var n = 0;
            foreach (var side in new[] { "L", "R" })
                foreach (var chain in chains)
                    for (var b = 1; b <= 3; b++)
                        paths[n++] = $"heian:{chain}B{b}.{side}";
            return paths;
        }

        private static string[] BuildHostFingerNames() {
            string[] chains = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
            var paths = new string[chains.Length * 3 * 2];
            var n = 0;
            foreach (var side in new[] { "Left", "Right" })
                foreach (var chain in chains)
                    for (var b = 1; b <= 3; b++)
                        paths[n++] = $"mixamorig:{side}Hand{chain}{b}";
            return paths;
        }

        private static string[] BuildHostNames() {
            var paths = new string[SourceBones.Length + HostFingerBones.Length];
            Array.Copy(SourceBones, paths, SourceBones.Length);
            Array.Copy(HostFingerBones, 0, paths, SourceBones.Length, HostFingerBones.Length);
            return paths;
        }

        /// <summary>
        /// Resolves the eight arm pairs by name in boneNames, whose indices must line up with
        /// skeleton. Null input or any unresolved pair leaves the component disabled. Only a
        /// partial match is logged; a rig with no second pair stays silent.
        /// </summary>
        internal void Configure(
            string[] boneNames,
            Transform[] skeleton,
            GameObject heianSkinGroup) {
            skinGroup = heianSkinGroup;
            if (boneNames == null || skeleton == null) {
                linked = false;
                enabled = false;
                return;
            }

            sources = new Transform[SourceBones.Length];
            targets = new Transform[TargetBones.Length];
            offsets = new Quaternion[TargetBones.Length];
            sourceRestLocal = new Quaternion[SourceBones.Length];
            modelRoot = transform;

            var count = 0;
            for (var i = 0; i < TargetBones.Length; i++) {
                var sourceIndex = Array.IndexOf(boneNames, SourceBones[i]);
                var targetIndex = Array.IndexOf(boneNames, TargetBones[i]);
                if (sourceIndex < 0 || targetIndex < 0
                    || sourceIndex >= skeleton.Length || targetIndex >= skeleton.Length)
                    continue;
                sources[i] = skeleton[sourceIndex];
                targets[i] = skeleton[targetIndex];
                // Whatever pose the skeleton holds during Configure becomes the reference. Each
                // frame target = source * offset, so this pair relation is kept as the main arm
                // moves.
                offsets[i] = Quaternion.Inverse(sources[i].rotation) * targets[i].rotation;
                // Root-relative rest rotation. It is the amplitude 0 end of DampChain and what
                // Sample returns before any history exists.
                sourceRestLocal[i] = Quaternion.Inverse(modelRoot.rotation) * sources[i].rotation;
                count++;
            }

            linked = count == TargetBones.Length;
            enabled = linked;
            if (!linked) {
                if (count > 0)
                    Plugin.Log.LogWarning($"heian: servo off reason=partial_second_pair linked={count}/{TargetBones.Length}");
                return;
            }

            // Fingers are optional: a prefab without them still lifts, just flat.
            posable = new Transform[TargetBones.Length + FingerBones.Length];
            Array.Copy(targets, posable, targets.Length);
            var fingers = 0;
            for (var i = 0; i < FingerBones.Length; i++) {
                var index = Array.IndexOf(boneNames, FingerBones[i]);
                if (index < 0 || index >= skeleton.Length)
                    continue;
                posable[TargetBones.Length + i] = skeleton[index];
                fingers++;
            }

            // Same layout for the main rig: the eight source arms, then 30 fingers, matching
            // HostBones and the host pose file slots.
            hostPosable = new Transform[HostBones.Length];
            Array.Copy(sources, hostPosable, sources.Length);
            var hostFingers = 0;
            for (var i = 0; i < HostFingerBones.Length; i++) {
                var index = Array.IndexOf(boneNames, HostFingerBones[i]);
                if (index < 0 || index >= skeleton.Length)
                    continue;
                hostPosable[SourceBones.Length + i] = skeleton[index];
                hostFingers++;
            }

            LoadPoses();
            Plugin.Log.LogInfo(
                $"heian: servo linked arms={count} fingers={fingers}/{FingerBones.Length} " +
                $"hostFingers={hostFingers}/{HostFingerBones.Length} " +
                $"poses={poses.Count} hostPoses={hostPoses.Count} " +
                $"skinGate={(skinGroup != null ? skinGroup.name : "NONE")}");
        }

        /// <summary>
        /// Runs once per instance on its first LateUpdate. Serialized arrays are re-checked here
        /// because an instantiated copy carries only serialized fields. bound stays set, so a
        /// failed check is not retried.
        /// </summary>
        private void Bind() {
            if (bound)
                return;
            bound = true;
            ready = linked
                    && modelRoot != null
                    && sources != null && sources.Length == SourceBones.Length
                    && targets != null && targets.Length == TargetBones.Length
                    && offsets != null && offsets.Length == TargetBones.Length
                    && sourceRestLocal != null && sourceRestLocal.Length == SourceBones.Length
                    && posable != null && posable.Length == TargetBones.Length + FingerBones.Length;
            for (var i = 0; ready && i < targets.Length; i++)
                if (sources[i] == null || targets[i] == null)
                    ready = false;
            if (!ready) {
                enabled = false;
                if (linked)
                    Plugin.Log.LogWarning("heian: instance incomplete prefab=linked pair=rest");
                return;
            }

            driver = GetComponent<SukunaMixamoAnimationDriver>();
            LoadPoses();
            var root = transform.root != null ? transform.root.name : name;
            if (reportedBindings.Add(root))
                Plugin.Log.LogInfo(
                    $"heian: servo bound root={root} " +
                    $"driver={(driver != null ? "found" : "MISSING")} " +
                    $"poses={poses.Count} crossed={crossed} " +
                    $"delay={delaySeconds:0.###}s gain={amplitude:0.##}");
        }

        /// <summary>
        /// slot maps each bone name to its index in posable. If the main file is absent, nothing is
        /// stored and posesLoaded stays false. A missing host file only leaves hostPoses empty and
        /// still counts as loaded.
        /// </summary>
        private static void LoadPoses() {
            if (posesLoaded)
                return;
            var slot = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var i = 0; i < TargetBones.Length; i++)
                slot[TargetBones[i]] = i;
            for (var i = 0; i < FingerBones.Length; i++)
                slot[FingerBones[i]] = TargetBones.Length + i;

            var read = ReadPoseFile(PoseFileName, slot, TargetBones.Length + FingerBones.Length);
            if (read == null) {
                if (!posesWarned) {
                    posesWarned = true;
                    Plugin.Log.LogWarning(
                        $"heian: poses missing file={PoseFileName} fallback=clone_all");
                }
                return;
            }
            poses = read;

            var hostSlot = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var i = 0; i < HostBones.Length; i++)
                hostSlot[HostBones[i]] = i;
            hostPoses = ReadPoseFile(HostPoseFileName, hostSlot, HostBones.Length);
            if (hostPoses == null) {
                hostPoses = new Dictionary<string, Quaternion[]>();
                Plugin.Log.LogWarning(
                    $"heian: host poses missing file={HostPoseFileName} fallback=host_plays_clip " +
                    "fix=run tools/bake_host_domain.py");
            }
            posesLoaded = true;
        }

        /// <summary>
        /// Line format is pose name, bone name, then x y z w, separated by spaces or tabs, and #
        /// starts a comment. Lines with another token count or an unknown bone are skipped. A pose
        /// gets a full array of identity rotations on its first line, so bones it never lists stay
        /// identity, and the array exists even if that line's numbers fail to parse. A later line
        /// for the same pose and bone overwrites the earlier one.
        /// </summary>
        private static Dictionary<string, Quaternion[]> ReadPoseFile(
            string fileName, Dictionary<string, int> slot, int slots) {
            var path = JujutsuAssetPaths.Find("assets", "sukuna", fileName);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;

            var result = new Dictionary<string, Quaternion[]>(StringComparer.Ordinal);
            foreach (var raw in File.ReadAllLines(path)) {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;
                var word = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (word.Length != 6 || !slot.TryGetValue(word[1], out var bone))
                    continue;
                if (!result.TryGetValue(word[0], out var chain)) {
                    chain = new Quaternion[slots];
                    for (var i = 0; i < chain.Length; i++)
                        chain[i] = Quaternion.identity;
                    result[word[0]] = chain;
                }
                float x, y, z, w;
                if (!float.TryParse(word[2], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    || !float.TryParse(word[3], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                    || !float.TryParse(word[4], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
                    || !float.TryParse(word[5], NumberStyles.Float, CultureInfo.InvariantCulture, out w))
                    continue;
                var q = new Quaternion(x, y, z, w);
                // Rotations are mirrored once at load when SukunaModelBasis.Enabled is set, so
                // every reader sees the same convention.
                chain[bone] = SukunaModelBasis.Enabled ? SukunaModelBasis.MirrorRotation(q) : q;
            }
            return result;
        }

        /// <summary>
        /// Every carry state shares one pose. Any other state returns null, which means plain
        /// cloning.
        /// </summary>
        private static string PoseFor(GojoCpuPose pose) {
            switch (pose) {
                case GojoCpuPose.CarryReady:
                case GojoCpuPose.CarryRun:
                case GojoCpuPose.CarryHit:
                case GojoCpuPose.CarryAir:
                case GojoCpuPose.CarryLand:
                    return CarryPose;
                case GojoCpuPose.DomainCloak:
                    return ShrinePose;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The 0.25 s delay cap keeps the lag inside the 32-frame history at normal frame rates.
        /// </summary>
        internal void SetTuning(bool crossOver, float delay, float gain) {
            crossed = crossOver;
            delaySeconds = Mathf.Clamp(delay, 0f, 0.25f);
            amplitude = Mathf.Clamp01(gain);
        }

        private void LateUpdate() {
            if (!bound)
                Bind();
            if (!ready || modelRoot == null)
                return;
            if (skinGroup == null || !skinGroup.activeInHierarchy) {
                // Gate off: clear LateUpdate's weights so the override re-engages only
                // after a fresh pass blends again, rather than resuming a stale weight.
                hostWeight = 0f;
                blendWeight = 0f;
                // Dropping the sample count discards old history, so when the skin returns Sample
                // starts from fresh frames rather than interpolating across the gap.
                written = 0;
                return;
            }

            var rootRotation = modelRoot.rotation;
            var invRoot = Quaternion.Inverse(rootRotation);
            if (history == null) {
                history = new Quaternion[SourceBones.Length * HistoryLength];
                stamps = new float[HistoryLength];
            }

            // This frame is recorded before sampling so a zero delay returns the current pose.
            // Rotations are stored root-relative, so turning the whole model does not show up as a
            // delayed arm swing.
            var slot = written % HistoryLength;
            stamps[slot] = Time.time;
            for (var i = 0; i < sources.Length; i++)
                history[slot * SourceBones.Length + i] = invRoot * sources[i].rotation;
            written++;

            var wanted = driver == null ? null : PoseFor(driver.LastPose);
            if (wanted != null && !poses.ContainsKey(wanted))
                wanted = null; // a clip without its pose clones, never holds stale
            // blend keeps the last wanted pose name, so when the driver leaves that pose the
            // weight fades out against it instead of cutting off.
            if (wanted != null)
                blend = wanted;

            blendWeight = Approach(wanted, blendWeight,
                wanted != null ? Weight(wanted) : 0f);

            // target stays non-null while the weight fades out, because blend still names the last
            // pose.
            var target = blendWeight > 0f && blend.Length > 0
                && poses.TryGetValue(blend, out var found) ? found : null;

            // The delay is measured in Time.time, so the lag spans the same seconds at any frame
            // rate.
            DampChain(Time.time - delaySeconds);

            if (cloned == null) {
                cloned = new Quaternion[TargetBones.Length];
                held = new Quaternion[TargetBones.Length];
                mixed = new Quaternion[TargetBones.Length];
            }
            for (var i = 0; i < targets.Length; i++) {
                // When crossed, left targets follow right sources and the reverse, since i + 4
                // wraps modulo 8. The rotation is reflected across the model's own YZ plane.
                var local = damped[crossed ? (i + SideStride) % SourceBones.Length : i];
                if (crossed)
                    local = Mirror(local);
                cloned[i] = rootRotation * local * offsets[i];
                // Pose rotations are root-relative, so they turn with the model. With no pose,
                // held equals the clone and blending changes nothing.
                held[i] = target != null ? rootRotation * target[i] : cloned[i];
            }

            if (target != null && blendWeight > 0f) {
                // Each side blends as its own four-bone chain, so one arm's rotation never feeds
                // into the other.
                for (var start = 0; start < TargetBones.Length; start += SideStride)
                    BlendChain(cloned, held, start, blendWeight, mixed);
                for (var i = 0; i < targets.Length; i++)
                    targets[i].rotation = mixed[i];
            }
            else {
                for (var i = 0; i < targets.Length; i++)
                    targets[i].rotation = cloned[i];
            }

            // This runs after this frame's sources went into history, so the shrine override below
            // does not reach the copied pair in the same frame.
            WriteHostPair(wanted, rootRotation);

            if (target == null)
                return;
            // Fingers are posed only while a pose target exists. Weight 0 lines a finger up with
            // its parent, not with its animated rotation, so fingers fade in from straight.
            for (var i = targets.Length; i < posable.Length; i++) {
                var bone = posable[i];
                if (bone == null)
                    continue;
                var parent = bone.parent != null ? bone.parent.rotation : rootRotation;
                bone.rotation = Quaternion.Slerp(parent, rootRotation * target[i], blendWeight);
            }
        }

        /// <summary>
        /// Overrides the main arms and fingers only for the shrine pose, and only if the host file
        /// supplied it; otherwise the weight decays and the clip's rotations are left alone. The
        /// length check skips instances whose host slots differ from the file's 38.
        /// </summary>
        private void WriteHostPair(string wanted, Quaternion rootRotation) {
            var wantHost = wanted == ShrinePose && hostPoses.ContainsKey(ShrinePose);
            hostWeight = Approach(wantHost ? ShrinePose : null, hostWeight,
                wantHost ? Weight(ShrinePose) : 0f);
            if (hostWeight <= 0f || !hostPoses.TryGetValue(ShrinePose, out var target)
                || hostPosable.Length != target.Length)
                return;

            if (hostFrom == null || hostFrom.Length != hostPosable.Length) {
                hostFrom = new Quaternion[hostPosable.Length];
                hostTo = new Quaternion[hostPosable.Length];
                hostMixed = new Quaternion[hostPosable.Length];
            }
            for (var i = 0; i < hostPosable.Length; i++) {
                if (hostPosable[i] != null)
                    hostFrom[i] = hostPosable[i].rotation;
                hostTo[i] = rootRotation * target[i];
            }
            for (var start = 0; start < SourceBones.Length; start += SideStride)
                BlendChain(hostFrom, hostTo, start, hostWeight, hostMixed);
            for (var i = 0; i < hostPosable.Length; i++) {
                var bone = hostPosable[i];
                if (bone == null)
                    continue;
                // Arm bones take the chain blend, while fingers are slerped directly in world
                // space from their current rotation.
                bone.rotation = i < SourceBones.Length
                    ? hostMixed[i]
                    : Quaternion.Slerp(hostFrom[i], hostTo[i], hostWeight);
            }
        }

        /// <summary>
        /// For the shrine pose this is a smoothstep of the driver's pose phase: phase 0.21 gives x
        /// 0.5 and weight 0.5, and phase 0.42 or later gives 1. Every other pose, and a missing
        /// driver, gets full weight.
        /// </summary>
        private float Weight(string pose) {
            if (pose != ShrinePose || driver == null)
                return 1f;
            var x = Mathf.Clamp01(driver.LastPosePhase / DomainApproach);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Rising into the shrine pose follows the phase curve directly. Any fall, and every other
        /// pose, is rate-limited to a 0.12 s full swing.
        /// </summary>
        private static float Approach(string pose, float weight, float goal) {
            if (pose != ShrinePose || goal <= weight)
                return Mathf.MoveTowards(weight, goal, Time.deltaTime / TransitionSeconds);
            return goal;
        }

        /// <summary>
        /// The first joint is slerped in world space. Each later joint slerps its rotation relative
        /// to its parent and is rebuilt on the already blended parent, so the chain stays
        /// connected. This means result must be filled in order from start.
        /// </summary>
        private static void BlendChain(
            Quaternion[] from, Quaternion[] to, int start, float weight, Quaternion[] result) {
            const int joints = SideStride;
            for (var j = 0; j < joints; j++) {
                var index = start + j;
                if (j == 0)
                    result[index] = Quaternion.Slerp(from[index], to[index], weight);
                else {
                    var fromLocal = Quaternion.Inverse(from[index - 1]) * from[index];
                    var toLocal = Quaternion.Inverse(to[index - 1]) * to[index];
                    result[index] = result[index - 1] * Quaternion.Slerp(fromLocal, toLocal, weight);
                }
            }
        }

        /// <summary>
        /// Scales each joint's bend by amplitude. The first joint moves that fraction of the way
        /// from its rest rotation toward the sample. Each child slerps from its rest local rotation
        /// toward its local rotation under the undamped sampled parent, then stacks on the damped
        /// parent. With amplitude 0.6 every joint covers 60% of its own bend; 1 reproduces the
        /// sampled chain and 0 holds the rest pose.
        /// </summary>
        private void DampChain(float when) {
            if (damped == null)
                damped = new Quaternion[SourceBones.Length];
            for (var side = 0; side < SourceBones.Length; side += SideStride) {
                var dampedParent = Quaternion.identity;
                for (var joint = 0; joint < SideStride; joint++) {
                    var bone = side + joint;
                    var sampled = Sample(bone, when);
                    if (joint == 0)
                        damped[bone] = Quaternion.Slerp(sourceRestLocal[bone], sampled, amplitude);
                    else {
                        var sampledLocal = Quaternion.Inverse(dampedParent) * sampled;
                        var restLocal = Quaternion.Inverse(sourceRestLocal[bone - 1])
                            * sourceRestLocal[bone];
                        damped[bone] = damped[bone - 1]
                            * Quaternion.Slerp(restLocal, sampledLocal, amplitude);
                    }
                    dampedParent = sampled;
                }
            }
        }

        private static Quaternion Mirror(Quaternion value)
            => new Quaternion(value.x, -value.y, -value.z, value.w);

        /// <summary>
        /// Returns the recorded root-relative rotation at time when, slerping between the two
        /// frames that bracket it. Before any frame it returns the rest rotation. Later than the
        /// newest frame it returns the newest, and earlier than every stored frame it returns the
        /// oldest.
        /// </summary>
        private Quaternion Sample(int bone, float when) {
            var count = Mathf.Min(written, HistoryLength);
            if (count == 0)
                return sourceRestLocal[bone];
            // written counts every frame, so the newest sits at (written - 1) % 32; written 40
            // gives slot 7.
            var latest = (written - 1) % HistoryLength;
            if (count < 2 || when >= stamps[latest])
                return history[latest * SourceBones.Length + bone];
            for (var back = 1; back < count; back++) {
                var newer = (written - back + HistoryLength) % HistoryLength;
                var older = (written - back - 1 + HistoryLength) % HistoryLength;
                if (stamps[older] > when || when > stamps[newer])
                    continue;
                var span = stamps[newer] - stamps[older];
                // Two frames with the same stamp take the newer one instead of dividing by zero.
                var ratio = span > 0.00001f ? (when - stamps[older]) / span : 1f;
                return Quaternion.Slerp(
                    history[older * SourceBones.Length + bone],
                    history[newer * SourceBones.Length + bone],
                    ratio);
            }
            // Once the ring has wrapped, the oldest frame is the slot about to be overwritten:
            // written 40 gives slot 8.
            var oldest = count < HistoryLength ? 0 : written % HistoryLength;
            return history[oldest * SourceBones.Length + bone];
        }
    }
}
