/*
 * Drives a second, unanimated arm pair (eight arm bones, thirty finger bones) from the upper arms
 * in LateUpdate while the skin group is active. Configure captures bone references and bind-time
 * offsets; Bind, on the first LateUpdate, validates them, loads static pose tables and allocates
 * buffers. Each frame the upper arms are recorded into a time-stamped ring buffer in
 * spine-relative terms, sampled a recipe-chosen delay back, damped toward an attractor, optionally
 * blended toward a held table pose, and written. Recipes come from the driver's last pose and a
 * static preset shared by every instance; during Domain the upper arms are also pushed toward a
 * spread pose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Sukuna.Visuals
{
    // Heian's lower arms are a second skeleton with no animation behind it, so the motion is copied
    // instead: the upper arms' recent pose history is sampled a short delay back and damped toward
    // an attractor pose before it is written onto the lower arms.
    [DefaultExecutionOrder(510)]
    internal sealed class SukunaHeianArms : MonoBehaviour
    {
        /// <summary>
        /// Both files are looked up through JujutsuAssetPaths under the assets and sukuna segments
        /// and parsed by ReadPoseFile. The first keys rows by lower-arm and lower-finger bone names
        /// (38 slots), the second by upper-arm and upper-finger bone names (also 38).
        /// </summary>
        private const string PoseFileName = "heian-poses.txt";
        private const string HostPoseFileName = "heian-host.txt";

        /// <summary>
        /// Host table blended onto the upper arms during Domain. Rest is never read from a file but
        /// built in BuildTables from the bind pose, so it always exists as the fallback attractor.
        /// The spine named here becomes the frame that history and tables are stored against.
        /// </summary>
        private const string HostSpreadPose = "Shrine";
        private const string RestAttractor = "Rest";
        private const string FrameBoneName = "mixamorig:Spine";

        /// <summary>
        /// Eight arm slots are four per side; thirty fingers are two sides of five digits with
        /// three joints each. A pose table is kept only when all 38 slots (SlotCount) were read.
        /// </summary>
        private const int ArmCount = 8;
        private const int FingerCount = 30;
        private const int SlotCount = ArmCount + FingerCount;
        /// <summary>
        /// Bones per arm chain (shoulder, arm, forearm, hand or grip); slot i on the left pairs
        /// with slot i + 4 on the right, and every chain blend starts at 0 and at 4.
        /// </summary>
        private const int SideStride = 4;

        /// <summary>
        /// Shortest gap between kept history rows; faster frames overwrite the newest row instead
        /// of adding one, which bounds the buffer length needed for a given delay.
        /// </summary>
        private const float MinRecordSeconds = 1.0f / 240.0f;

        private const float MinAttackSpeed = 0.1f;   // only to guard the division

        /// <summary>
        /// Fade durations in seconds: hold fade-in, hold fade-out (also used by the host spread), a
        /// swap between two hold tables, and the attractor, gain and delay drift after a clone
        /// recipe change.
        /// </summary>
        private const float EnterSeconds = 0.15f;
        private const float LeaveSeconds = 0.24f;
        private const float SwapSeconds = 0.25f;
        private const float DriftSeconds = 0.2f;
        /// <summary>
        /// Seconds of sample delay that delayNow may change per second; a move from 0.08 s to 0.8 s
        /// therefore takes at least 1.44 s.
        /// </summary>
        private const float MaxDelayRate = 0.5f;

        /// <summary>
        /// Driver pose phase at which phaseRamp reaches 1: phaseRamp = Smooth(phase / 0.42), so
        /// phase 0.21 gives 0.5.
        /// </summary>
        private const float DomainApproach = 0.42f;
        /// <summary>
        /// Large elapsed value written on reset so every Smooth(elapsed / span) gate already reads
        /// 1 and only phaseRamp can limit a weight.
        /// </summary>
        private const float Settled = 1000f;

        /// <summary>
        /// The Recipe constructor clamps every delay to this; struck recipes can still reach delay
        /// / MinAttackSpeed once divided by attack speed.
        /// </summary>
        private const float MaxRecipeDelay = 0.25f;

        /// <summary>
        /// Registered once by InstallCommand; the help text lists the preset differences that
        /// RecipeFor implements.
        /// </summary>
        private const string CommandName = "jjk_heian_arms";
        private const string CommandHelp = "Heian Sukuna's lower arms on this machine: 'jjk_heian_arms safe' (default: the hang run and walk, the spread punch) or 'bold' (the guard run and backpedal, the hang walk, the chambered punch); 'status' or no word prints the preset and each body's recipe. Local only; a switch crossfades like any pose change.";

        /// <summary>
        /// Serialized, so Unity copies the values Configure computed when the object is
        /// instantiated; Bind checks them again before any use.
        /// </summary>
        [UnityEngine.SerializeField] private Transform modelRoot;

        /// <summary>
        /// When true, each lower arm follows the opposite side's upper arm, mirrored through the
        /// body frame; Configure resets it to false.
        /// </summary>
        [UnityEngine.SerializeField] private bool crossed;
        [UnityEngine.SerializeField] private GameObject skinGroup;   // the hide gate, see Configure
        [UnityEngine.SerializeField] private bool linked;
        /// <summary>
        /// The spine bone and its rotation relative to modelRoot at Configure time; Bind uses them
        /// as the frame for history and tables when both are usable.
        /// </summary>
        [UnityEngine.SerializeField] private Transform spine;
        [UnityEngine.SerializeField] private Quaternion spineRest;

        /// <summary>
        /// Shared by all instances: the static pose tables load once, the missing-file warning logs
        /// once, and the console command registers once.
        /// </summary>
        private static bool posesLoaded;
        private static bool posesWarned;
        private static bool commandInstalled;

        /// <summary>
        /// bound means Bind has run, whether or not it succeeded; ready means every binding passed
        /// validation and the buffers exist; active means the skin group was visible last frame, so
        /// a change from false to true resets history.
        /// </summary>
        private bool bound;
        private bool ready;
        private bool active;

        /// <summary>
        /// Source of LastPose and LastPosePhase; without it the pose is taken as Idle and the phase
        /// as 0.
        /// </summary>
        private GojoSatoruMod.Visuals.SukunaMixamoAnimationDriver driver;
        private CharacterModel characterModel;

        // Fixed at bind: the spine. Null leaves the frame identity.
        private Transform frameBone;

        // Lower fingers, three per palm. Both parentings are checked direct before any finger write,
        // per skeleton, because the write path depends on which it is.
        private Transform[] lowerFingers, lowerParents;
        /// <summary>
        /// Host counterparts of lowerFingers and lowerParents, taken from hostPosable with the same
        /// finger index, so finger i is the same digit and joint on both skeletons.
        /// </summary>
        private Transform[] hostFingers, hostParents;
        /// <summary>
        /// fingerPaired marks fingers whose four bones and pre and post corrections all exist; only
        /// paired fingers are recorded and cloned, the rest get identity.
        /// </summary>
        private bool[] fingerPaired, lowerDirect, hostDirect;
        private int fingerPairs;

        // Tables in frame-local terms: the bind rest and every loaded pose.
        // attractor[j] = F^-1 * (R[j] * offsets[j]^-1)
        private Dictionary<string, Quaternion[]> attractors;
        /// <summary>
        /// Per table, the pose rows in frame terms with the offset left in: these are target-bone
        /// rotations that the hold layer uses directly, while attractors hold the source-bone
        /// rotation that would produce the same target.
        /// </summary>
        private Dictionary<string, Quaternion[]> holdRows;
        private Quaternion[] hostOpen;               // Shrine target, built at Bind

        // History: frame-local arm rotations per sample, plus the host finger rotations beside each arm row.
        private float[] stamps;
        private Quaternion[] historyArms;
        private Quaternion[] historyFingers;
        /// <summary>
        /// head indexes the newest row and count is how many rows hold data, at most historyLength.
        /// Setting count to 0 empties the buffer, and the next Record restarts at row 0.
        /// </summary>
        private int head;
        private int count;
        private int historyLength;

        // Scratch (frame-local except 'cloned', 'heldWorld' and 'mixed')
        private Quaternion[] live, liveFingers, damped;
        private Quaternion[] cloned;
        private Quaternion[] heldWorld;
        private Quaternion[] mixed;
        private Quaternion[] fingerBase;
        private Quaternion[] hostFrom, hostTo, hostMixed;

        /// <summary>
        /// Last chosen delta per arm slot for Toward, so the quaternion sign stays continuous
        /// between frames while a hold blend is partial.
        /// </summary>
        private Quaternion[] holdRelative;
        private bool[] holdTracked;

        /// <summary>
        /// The clone layer's destination: attractor table, gain toward the live pose, base delay,
        /// and whether that delay is divided by attack speed.
        /// </summary>
        private Quaternion[] goalAttractor;
        private float goalGain;
        private float goalDelay;
        private bool goalScaled;

        /// <summary>
        /// Values in use this frame; during a drift they are blended from the From copies toward
        /// the goal values.
        /// </summary>
        private Quaternion[] activeAttractor;
        private Quaternion[] attractorFrom;    // frozen copy of the just-left target, read during the blend
        private float activeGain;
        private float gainFrom;
        private float delayNow;
        private float delayFrom;

        /// <summary>
        /// holding means the current recipe is a hold and holdPhase that its weight follows the
        /// driver phase. heldTable and heldGoal stay set after a hold ends, so the fade-out still
        /// blends toward that table's pose.
        /// </summary>
        private bool holding;
        private bool holdPhase;
        private string heldTable;
        private Quaternion[] heldGoal;
        private Quaternion[] heldFingerGoal;
        /// <summary>
        /// heldCur is the hold pose actually used; heldSnap freezes it when a table swap starts so
        /// the swap blends from where it was.
        /// </summary>
        private Quaternion[] heldCur, heldSnap;
        private Quaternion[] heldFingerCur, heldFingerSnap;
        /// <summary>
        /// holdProgress is the linear timer and holdApplied = Smooth(holdProgress) is the weight;
        /// phase-gated paths set the weight and recompute progress with InverseSmooth, so either
        /// path can continue from the other without a jump.
        /// </summary>
        private float holdProgress;
        private float holdApplied;

        /// <summary>
        /// Set when a table swap was started by a Phase recipe, making the swap follow phaseRamp as
        /// well as time.
        /// </summary>
        private bool swapPhaseLed;

        private string currentName;                   // what was asked for last
        /// <summary>
        /// The recipe in effect; it differs from currentName when a hold recipe's table is missing
        /// and Stand is used instead.
        /// </summary>
        private Recipe current;
        private GojoCpuPose currentPose;

        /// <summary>
        /// State of the Domain spread on the upper arms, driven in WriteHostPair with the same
        /// progress and weight pairing as the hold layer.
        /// </summary>
        private bool hostWanted;
        private float hostWeight;
        private float hostProgress;

        /// <summary>
        /// Index-aligned with SourceBones and TargetBones: offsets[i] maps source i to target i at
        /// bind (target = source * offset), and sourceRestLocal[i] is source i relative to
        /// modelRoot at that moment.
        /// </summary>
        [UnityEngine.SerializeField] private Transform[] sources = Array.Empty<Transform>();
        [UnityEngine.SerializeField] private Transform[] targets = Array.Empty<Transform>();
        [UnityEngine.SerializeField] private Quaternion[] offsets = Array.Empty<Quaternion>();
        [UnityEngine.SerializeField] private Quaternion[] sourceRestLocal = Array.Empty<Quaternion>();

        /// <summary>
        /// posable is the 8 targets followed by the 30 lower fingers, hostPosable the 8 sources
        /// followed by the 30 host fingers. Slot ArmCount + i is finger i in both, and ParentSlot
        /// indexes into either.
        /// </summary>
        [UnityEngine.SerializeField] private Transform[] posable = Array.Empty<Transform>();
        [UnityEngine.SerializeField] private Transform[] hostPosable = Array.Empty<Transform>();
        /// <summary>
        /// Per-finger corrections that turn a host finger's parent-local rotation into the lower
        /// finger's; see Configure for how they are derived.
        /// </summary>
        [UnityEngine.SerializeField] private Quaternion[] fingerPre = Array.Empty<Quaternion>();
        [UnityEngine.SerializeField] private Quaternion[] fingerPost = Array.Empty<Quaternion>();

        /// <summary>
        /// Spine rotation relative to the model root at bind, or identity without a spine; every
        /// table is stored relative to it.
        /// </summary>
        private Quaternion frameRest = Quaternion.identity;
        /// <summary>
        /// Progress of the clone-layer drift from 0 to 1; at 1 activeAttractor equals the goal.
        /// </summary>
        private float driftFade = 1f;

        private Fingers heldFingerMode = Fingers.Table;

        /// <summary>
        /// Time span of the phase-gated hold fade-in: EnterSeconds, or SwapSeconds when moving
        /// straight between two hold tables.
        /// </summary>
        private float holdSpan = EnterSeconds;
        /// <summary>
        /// swapProgress and swapApplied are the linear and smoothed parts of a hold-table swap; 1
        /// means no swap is running.
        /// </summary>
        private float swapProgress = 1f;
        private float swapApplied = 1f;

        /// <summary>
        /// Seconds since the recipe last changed, or Settled after a reset.
        /// </summary>
        private float elapsed = Settled;

        private float hostElapsed = Settled;

        // RIGHT side = +4.
        private static readonly string[] SourceBones = new[]
        {
            "mixamorig:LeftShoulder", "mixamorig:LeftArm", "mixamorig:LeftForeArm", "mixamorig:LeftHand",
            "mixamorig:RightShoulder", "mixamorig:RightArm", "mixamorig:RightForeArm", "mixamorig:RightHand"
        };

        /// <summary>
        /// Aligned with SourceBones by index, so lower-arm slot i copies upper-arm slot i.
        /// </summary>
        private static readonly string[] TargetBones = new[]
        {
            "heian:ShoulderB.L", "heian:ArmB.L", "heian:ForeArmB.L", "heian:GripB.L",
            "heian:ShoulderB.R", "heian:ArmB.R", "heian:ForeArmB.R", "heian:GripB.R"
        };

        /// <summary>
        /// Lower-finger names ordered left then right, digits thumb to pinky, joints 1 to 3: index
        /// = side * 15 + digit * 3 + joint - 1, so index 16 is the right thumb's second joint.
        /// </summary>
        private static readonly string[] FingerBones = BuildFingerNames();

        /// <summary>
        /// Same ordering as FingerBones for the upper hands, which is what pairs finger i across
        /// the two skeletons.
        /// </summary>
        private static readonly string[] HostFingerBones = BuildHostFingerNames();

        /// <summary>
        /// The 38 host slots: the eight source arm bones, then the thirty host fingers, matching
        /// hostPosable and the host pose file.
        /// </summary>
        private static readonly string[] HostBones = BuildHostNames();

        /// <summary>
        /// Static tables shared by every instance; LoadPoses replaces them wholesale and keeps only
        /// complete tables.
        /// </summary>
        private static Dictionary<string, Quaternion[]> poses = new Dictionary<string, Quaternion[]>();

        private static Dictionary<string, Quaternion[]> hostPoses = new Dictionary<string, Quaternion[]>();

        /// <summary>
        /// Per complete pose table, each finger's rotation relative to its parent slot, used as the
        /// hold layer's finger goal.
        /// </summary>
        private static Dictionary<string, Quaternion[]> tableFingers = new Dictionary<string, Quaternion[]>();

        /// <summary>
        /// Tables that were read but lacked some of the 38 rows, with the number found, reported by
        /// CheckTables.
        /// </summary>
        private static Dictionary<string, int> incompleteTables = new Dictionary<string, int>();

        /// <summary>
        /// Root names and table names already logged, so bind and missing-table messages appear
        /// once across all instances.
        /// </summary>
        private static readonly HashSet<string> reportedBindings = new HashSet<string>(StringComparer.Ordinal);

        private static readonly HashSet<string> reportedMissing = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Clone recipes: attractor table, gain toward the live upper-arm pose (0 keeps the
        /// attractor, 1 copies outright) and a fixed delay in seconds.
        /// </summary>
        private static readonly Recipe Stand = Recipe.Clone("Stand", "Hang", 0.15f, 0.08f);
        private static readonly Recipe Walk = Recipe.Clone("Walk", "Rest", 0.7f, 0.08f);
        private static readonly Recipe Backpedal = Recipe.Clone("Backpedal", "Rest", 0.7f, 0.08f);
        private static readonly Recipe Run = Recipe.Clone("Run", "Hang", 0.6f, 0.08f);
        private static readonly Recipe Skid = Recipe.Clone("Skid", "Hang", 0.5f, 0.1f);
        private static readonly Recipe Air = Recipe.Clone("Air", "Hang", 0.45f, 0.12f);
        private static readonly Recipe Skate = Recipe.Clone("Skate", "Hang", 0.55f, 0.12f);
        /// <summary>
        /// Struck recipes use a 0.08 s delay divided by attack speed, so faster attacks shorten the
        /// lag.
        /// </summary>
        private static readonly Recipe Punch = Recipe.Struck("Punch", "Rest", 0.5f);
        private static readonly Recipe Kick = Recipe.Struck("Kick", "Rest", 0.5f);
        /// <summary>
        /// Hold recipes show a table pose outright; Phase ones rise with the driver's pose phase,
        /// One ones fade in over time.
        /// </summary>
        private static readonly Recipe Fuga = Recipe.Held("Fuga", "Kindle", Weight.Phase);
        private static readonly Recipe Dismantle = Recipe.Held("Dismantle", "Shrine", Weight.One);
        private static readonly Recipe Cleave = Recipe.Held("Cleave", "Channel", Weight.One);
        private static readonly Recipe Beam = Recipe.Held("Beam", "Channel", Weight.One);
        private static readonly Recipe Heal = Recipe.Clone("Heal", "Hang", 0.25f, 0.1f);
        private static readonly Recipe Domain = Recipe.Held("Domain", "Shrine", Weight.Phase);
        private static readonly Recipe Other = Recipe.Clone("Other", "Hang", 0.15f, 0.08f);
        /// <summary>
        /// Bold preset variants; RecipeFor returns them only for walk, backpedal, run-like and
        /// punch poses.
        /// </summary>
        private static readonly Recipe BoldRun = Recipe.Clone("Run/bold", "Guard", 0.6f, 0.1f);
        private static readonly Recipe BoldPunch = Recipe.Struck("Punch/bold", "Chamber", 0.7f);
        private static readonly Recipe BoldBackpedal = Recipe.Clone("Backpedal/bold", "Guard", 0.5f, 0.1f);
        private static readonly Recipe BoldWalk = Recipe.Clone("Walk/bold", "Hang", 0.5f, 0.14f);

        /// <summary>
        /// Scanned by DeepestDelay to size the history and by CheckTables to report missing tables.
        /// </summary>
        private static readonly Recipe[] AllRecipes = new[]
        {
            Stand, Walk, Backpedal, Run, Skid, Air, Skate, Punch, Kick, Fuga, Dismantle, Cleave, Beam, Heal, Domain, Other,
            BoldRun, BoldPunch, BoldBackpedal, BoldWalk
        };

        /// <summary>
        /// Static, so switching it changes every instance on its next LateUpdate.
        /// </summary>
        private static Preset preset = Preset.Safe;

        /// <summary>
        /// Every instance that has run Bind, ready or not, for the console command; entries leave
        /// in OnDestroy and through LiveServoCount.
        /// </summary>
        private static readonly List<SukunaHeianArms> boundServos = new List<SukunaHeianArms>();

        /// <summary>
        /// Builds the 30 lower-finger names in the order described at FingerBones.
        /// </summary>
        private static string[] BuildFingerNames()
        {
            string[] digits = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
            string[] names = new string[digits.Length * 3 * 2];
            int next = 0;
            foreach (string side in new[] { "L", "R" })
            {
                foreach (string digit in digits)
                {
                    for (int joint = 1; joint <= 3; joint++)
                    {
                        names[next++] = string.Format("heian:{0}B{1}.{2}", digit, joint, side);
                    }
                }
            }
            return names;
        }

        /// <summary>
        /// Same loop order as BuildFingerNames, with the upper-hand naming pattern.
        /// </summary>
        private static string[] BuildHostFingerNames()
        {
            string[] digits = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
            string[] names = new string[digits.Length * 3 * 2];
            int next = 0;
            foreach (string side in new[] { "Left", "Right" })
            {
                foreach (string digit in digits)
                {
                    for (int joint = 1; joint <= 3; joint++)
                    {
                        names[next++] = string.Format("mixamorig:{0}Hand{1}{2}", side, digit, joint);
                    }
                }
            }
            return names;
        }

        /// <summary>
        /// Concatenates SourceBones and HostFingerBones so host slot indices equal hostPosable
        /// indices.
        /// </summary>
        private static string[] BuildHostNames()
        {
            string[] names = new string[SourceBones.Length + HostFingerBones.Length];
            Array.Copy(SourceBones, names, SourceBones.Length);
            Array.Copy(HostFingerBones, 0, names, SourceBones.Length, HostFingerBones.Length);
            return names;
        }

        /// <summary>
        /// Resolves bone transforms by name from the parallel boneNames and skeleton arrays and
        /// captures reference rotations. The component stays disabled unless all eight arm pairs
        /// resolve; fingers and spine are optional. Offsets and corrections come from the rotations
        /// at the moment of the call, so whatever pose the skeleton holds then becomes the
        /// reference.
        /// </summary>
        internal void Configure(string[] boneNames, Transform[] skeleton, GameObject heianSkinGroup)
        {
            // Registered before any early return, so the command exists even when this instance
            // ends up disabled.
            InstallCommand();
            skinGroup = heianSkinGroup;
            crossed = false;
            // Missing inputs leave the component disabled with linked false, so Bind will also
            // mark it not ready.
            if (boneNames == null || skeleton == null)
            {
                linked = false;
                enabled = false;
                return;
            }

            sources = new Transform[SourceBones.Length];
            targets = new Transform[TargetBones.Length];
            offsets = new Quaternion[TargetBones.Length];
            sourceRestLocal = new Quaternion[SourceBones.Length];
            modelRoot = transform;

            int linkedCount = 0;
            for (int i = 0; i < TargetBones.Length; i++)
            {
                // Each index found in boneNames must also fall inside skeleton before it is used.
                int sourceIndex = Array.IndexOf(boneNames, SourceBones[i]);
                int targetIndex = Array.IndexOf(boneNames, TargetBones[i]);
                if (sourceIndex >= 0 && targetIndex >= 0 && sourceIndex < skeleton.Length && targetIndex < skeleton.Length)
                {
                    sources[i] = skeleton[sourceIndex];
                    targets[i] = skeleton[targetIndex];
                    // With offset = inverse(source) * target, target = source * offset holds at
                    // this moment; LateUpdate rebuilds each target the same way from the cloned
                    // source rotation.
                    offsets[i] = Quaternion.Inverse(sources[i].rotation) * targets[i].rotation;
                    // Source rotation relative to the model root, later turned into the built-in
                    // Rest attractor.
                    sourceRestLocal[i] = Quaternion.Inverse(modelRoot.rotation) * sources[i].rotation;
                    linkedCount++;
                }
            }

            // Partial linking counts as failure; the warning is logged only when some but not all
            // pairs were found.
            linked = linkedCount == TargetBones.Length;
            enabled = linked;
            if (!linked)
            {
                if (linkedCount > 0)
                {
                    Plugin.Log.LogWarning(string.Format("heian: servo off reason=partial_second_pair linked={0}/{1}", linkedCount, TargetBones.Length));
                }
                return;
            }

            // Fingers not found leave null slots, which later code skips or leaves unpaired.
            posable = new Transform[TargetBones.Length + FingerBones.Length];
            Array.Copy(targets, posable, targets.Length);
            int fingersFound = 0;
            for (int i = 0; i < FingerBones.Length; i++)
            {
                int index = Array.IndexOf(boneNames, FingerBones[i]);
                if (index >= 0 && index < skeleton.Length)
                {
                    posable[TargetBones.Length + i] = skeleton[index];
                    fingersFound++;
                }
            }

            // Same layout for the host side: sources first, then host fingers.
            hostPosable = new Transform[HostBones.Length];
            Array.Copy(sources, hostPosable, sources.Length);
            int hostFingersFound = 0;
            for (int i = 0; i < HostFingerBones.Length; i++)
            {
                int index = Array.IndexOf(boneNames, HostFingerBones[i]);
                if (index >= 0 && index < skeleton.Length)
                {
                    hostPosable[SourceBones.Length + i] = skeleton[index];
                    hostFingersFound++;
                }
            }

            // Cleared first so a repeated Configure without a spine does not keep an earlier one.
            spine = null;
            spineRest = Quaternion.identity;
            int spineIndex = Array.IndexOf(boneNames, FrameBoneName);
            if (spineIndex >= 0 && spineIndex < skeleton.Length && skeleton[spineIndex] != null)
            {
                spine = skeleton[spineIndex];
                spineRest = Quaternion.Inverse(modelRoot.rotation) * spine.rotation;
                // The lower shoulders are expected to be direct children of the spine, since their
                // rotations are stored against it; only a warning is logged otherwise.
                if (targets[0].parent != spine || targets[SideStride].parent != spine)
                {
                    Plugin.Log.LogWarning("heian: frame warning bone=mixamorig:Spine reason=not_socket_parent");
                }
            }

            // For each finger with all four bones, fingerPre = inverse(lowerParent) * hostParent
            // and fingerPost = inverse(hostFinger) * lowerFinger. Then fingerPre *
            // (inverse(hostParent) * hostFinger) * fingerPost reduces to inverse(lowerParent) *
            // lowerFinger, so the host's reference local rotation maps exactly onto the lower
            // finger's; other fingers get identity.
            fingerPre = new Quaternion[FingerCount];
            fingerPost = new Quaternion[FingerCount];
            int pairs = 0;
            for (int i = 0; i < FingerCount; i++)
            {
                Transform lowerFinger = posable[ArmCount + i];
                Transform lowerParent = posable[ParentSlot(i)];
                Transform hostFinger = hostPosable[ArmCount + i];
                Transform hostParent = hostPosable[ParentSlot(i)];
                if (lowerFinger == null || lowerParent == null || hostFinger == null || hostParent == null)
                {
                    fingerPre[i] = Quaternion.identity;
                    fingerPost[i] = Quaternion.identity;
                }
                else
                {
                    fingerPre[i] = Quaternion.Inverse(lowerParent.rotation) * hostParent.rotation;
                    fingerPost[i] = Quaternion.Inverse(hostFinger.rotation) * lowerFinger.rotation;
                    pairs++;
                }
            }

            // Loads the static tables now so the log line below can report their counts.
            LoadPoses();
            Plugin.Log.LogInfo(
                string.Format("heian: servo linked arms={0} fingers={1}/", linkedCount, fingersFound)
                + string.Format("{0} hostFingers={1}/", FingerBones.Length, hostFingersFound)
                + string.Format("{0} ", HostFingerBones.Length)
                + string.Format("poses={0} hostPoses={1} ", poses.Count, hostPoses.Count)
                + "skinGate=" + (skinGroup != null ? skinGroup.name : "NONE")
                + " spine=" + (spine != null ? "found" : "MISSING") + " "
                + string.Format("fingerPairs={0}/{1}", pairs, FingerCount));
        }

        /// <summary>
        /// Maps a finger index (0 to 29) to the slot of its parent: a first joint (index divisible
        /// by 3) hangs off the hand, slot 3 on the left and 7 on the right; later joints hang off
        /// the previous finger, slot 8 + index - 1. Index 15 gives 7; index 16 gives 23, which is
        /// finger 15.
        /// </summary>
        private static int ParentSlot(int finger)
        {
            if (finger % 3 == 0)
            {
                return (finger < FingerCount / 2 ? 0 : SideStride) + SideStride - 1;
            }
            return ArmCount + finger - 1;
        }

        /// <summary>
        /// Accepts quaternions whose squared length lies between 0.5 and 1.5, rejecting a zero or
        /// badly scaled value from an unset serialized entry.
        /// </summary>
        private static bool IsRotation(Quaternion value)
        {
            float lengthSquared = value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w;
            return lengthSquared > 0.5f && lengthSquared < 1.5f;
        }

        /// <summary>
        /// Runs once, from the first LateUpdate. Validates the serialized bindings, finds the
        /// driver and character model, chooses the frame, builds per-instance tables and buffers,
        /// and snaps the clone layer to Stand. A failure disables the component but leaves it
        /// bound, so validation is not repeated.
        /// </summary>
        private void Bind()
        {
            if (bound)
            {
                return;
            }
            bound = true;
            // Added even when validation fails, so status still lists it as servo=off.
            boundServos.Add(this);

            // ready requires every serialized array at its expected length and, below, every arm
            // pair present with usable rotations.
            ready = linked && modelRoot != null
                && sources != null && sources.Length == SourceBones.Length
                && targets != null && targets.Length == TargetBones.Length
                && offsets != null && offsets.Length == TargetBones.Length
                && sourceRestLocal != null && sourceRestLocal.Length == SourceBones.Length
                && posable != null && posable.Length == TargetBones.Length + FingerBones.Length;
            for (int i = 0; ready && i < targets.Length; i++)
            {
                if (sources[i] == null || targets[i] == null || !IsRotation(offsets[i]) || !IsRotation(sourceRestLocal[i]))
                {
                    ready = false;
                }
            }
            if (!ready)
            {
                enabled = false;
                if (linked)
                {
                    Plugin.Log.LogWarning("heian: instance incomplete prefab=linked pair=rest");
                }
                return;
            }

            driver = GetComponent<GojoSatoruMod.Visuals.SukunaMixamoAnimationDriver>();
            characterModel = GetComponentInParent<CharacterModel>();
            // Retries a load that failed during Configure; once loaded it returns at once.
            LoadPoses();

            // Without a usable spine the frame is the model root each frame and identity at rest.
            bool hasFrame = spine != null && IsRotation(spineRest);
            frameBone = hasFrame ? spine : null;
            frameRest = hasFrame ? spineRest.normalized : Quaternion.identity;

            // Order matters: ResetCloneGoal needs activeAttractor from Allocate and the attractors
            // built by BuildTables.
            BindFingers();
            Allocate();
            BuildTables();
            CheckTables();
            ResetCloneGoal(Stand);

            // Logged once per root name through reportedBindings.
            string root = transform.root != null ? transform.root.name : name;
            if (reportedBindings.Add(root))
            {
                List<string> tables = new List<string>(poses.Keys);
                tables.Sort(StringComparer.Ordinal);
                Plugin.Log.LogInfo("heian: servo bound root=" + root
                    + " driver=" + (driver != null ? "found" : "MISSING") + " "
                    + string.Format("poses={0} crossed={1} ", poses.Count, crossed)
                    + "delay=" + Number(Stand.Delay) + "s gain=" + Number(Stand.Gain)
                    + " spine=" + (frameBone != null ? "found" : "MISSING") + " "
                    + string.Format("fingerPairs={0}/{1} ", fingerPairs, FingerCount)
                    + "body=" + (characterModel != null && characterModel.body != null ? "found" : "none")
                    + " presets=safe|bold preset=" + PresetName(preset)
                    + " tables=" + (tables.Count > 0 ? string.Join(",", tables) : "NONE"));
            }
        }

        /// <summary>
        /// Copies finger and parent transforms out of posable and hostPosable and decides per
        /// finger whether it is paired and whether each side's parent is its direct parent.
        /// </summary>
        private void BindFingers()
        {
            lowerFingers = new Transform[FingerCount];
            lowerParents = new Transform[FingerCount];
            hostFingers = new Transform[FingerCount];
            hostParents = new Transform[FingerCount];
            fingerPaired = new bool[FingerCount];
            lowerDirect = new bool[FingerCount];
            hostDirect = new bool[FingerCount];
            fingerPairs = 0;

            bool hostComplete = hostPosable != null && hostPosable.Length == HostBones.Length;
            bool pairsComplete = fingerPre != null && fingerPre.Length == FingerCount && fingerPost != null && fingerPost.Length == FingerCount;
            for (int i = 0; i < FingerCount; i++)
            {
                lowerFingers[i] = posable[ArmCount + i];
                lowerParents[i] = posable[ParentSlot(i)];
                hostFingers[i] = hostComplete ? hostPosable[ArmCount + i] : null;
                hostParents[i] = hostComplete ? hostPosable[ParentSlot(i)] : null;
                // Direct parenting lets the finger's localRotation be read or written; otherwise
                // world rotations composed with the parent are used.
                lowerDirect[i] = lowerFingers[i] != null && lowerParents[i] != null && lowerFingers[i].parent == lowerParents[i];
                hostDirect[i] = hostFingers[i] != null && hostParents[i] != null && hostFingers[i].parent == hostParents[i];
                fingerPaired[i] = pairsComplete
                    && lowerFingers[i] != null && lowerParents[i] != null
                    && hostFingers[i] != null && hostParents[i] != null
                    && IsRotation(fingerPre[i]) && IsRotation(fingerPost[i]);
                if (fingerPaired[i])
                {
                    fingerPairs++;
                }
            }
        }

        /// <summary>
        /// Sizes the ring buffer and allocates every per-frame scratch array once.
        /// </summary>
        private void Allocate()
        {
            // The deepest delay is a struck recipe's 0.08 s / 0.1 = 0.8 s; at one row per 1/240 s
            // that is 192 rows, plus 4 of margin. Because kept rows are at least MinRecordSeconds
            // apart, that many rows span the longest delay.
            historyLength = Mathf.CeilToInt(DeepestDelay() / MinRecordSeconds) + 4;
            stamps = new float[historyLength];
            historyArms = new Quaternion[historyLength * ArmCount];
            historyFingers = new Quaternion[historyLength * FingerCount];
            head = 0;
            count = 0;

            live = new Quaternion[ArmCount];
            liveFingers = new Quaternion[FingerCount];
            damped = new Quaternion[ArmCount];
            cloned = new Quaternion[ArmCount];
            heldWorld = new Quaternion[ArmCount];
            mixed = new Quaternion[ArmCount];
            fingerBase = new Quaternion[FingerCount];
            activeAttractor = new Quaternion[ArmCount];
            attractorFrom = new Quaternion[ArmCount];
            heldCur = new Quaternion[ArmCount];
            heldSnap = new Quaternion[ArmCount];
            heldFingerCur = new Quaternion[FingerCount];
            heldFingerSnap = new Quaternion[FingerCount];
            holdRelative = new Quaternion[ArmCount];
            holdTracked = new bool[ArmCount];

            Fill(heldCur, Quaternion.identity);
            Fill(heldSnap, Quaternion.identity);
            Fill(heldFingerCur, Quaternion.identity);
            Fill(heldFingerSnap, Quaternion.identity);

            // Host scratch arrays follow hostPosable's length, normally 38.
            int hostCount = hostPosable != null ? hostPosable.Length : 0;
            hostFrom = new Quaternion[hostCount];
            hostTo = new Quaternion[hostCount];
            hostMixed = new Quaternion[hostCount];
        }

        /// <summary>
        /// Re-expresses the bind rest and every loaded pose relative to the spine's rest rotation.
        /// Rest is stored before the loaded poses, so a loaded table named Rest would replace it.
        /// </summary>
        private void BuildTables()
        {
            Quaternion frameInverse = Quaternion.Inverse(frameRest);
            attractors = new Dictionary<string, Quaternion[]>(StringComparer.Ordinal);
            holdRows = new Dictionary<string, Quaternion[]>(StringComparer.Ordinal);

            Quaternion[] rest = new Quaternion[ArmCount];
            for (int i = 0; i < ArmCount; i++)
            {
                // Source rest relative to the root, turned into spine-relative terms.
                rest[i] = frameInverse * sourceRestLocal[i];
            }
            attractors[RestAttractor] = rest;

            foreach (KeyValuePair<string, Quaternion[]> pose in poses)
            {
                Quaternion[] attractor = new Quaternion[ArmCount];
                Quaternion[] hold = new Quaternion[ArmCount];
                for (int i = 0; i < ArmCount; i++)
                {
                    // Table rows are target-bone rotations; removing the offset gives the source
                    // rotation that would produce them, which the clone layer damps toward. The
                    // hold row keeps the target rotation as it is.
                    attractor[i] = frameInverse * (pose.Value[i] * Quaternion.Inverse(offsets[i]));
                    hold[i] = frameInverse * pose.Value[i];
                }
                attractors[pose.Key] = attractor;
                holdRows[pose.Key] = hold;
            }

            // Kept only when its length matches hostPosable; null turns the Domain spread off.
            hostOpen = hostPoses.TryGetValue(HostSpreadPose, out Quaternion[] open) && hostPosable != null && open.Length == hostPosable.Length ? open : null;
        }

        /// <summary>
        /// Warns once per missing table name, and only after a successful load; hold recipes fall
        /// back to Stand and clone recipes to Rest. The row count is added when the table was read
        /// but incomplete.
        /// </summary>
        private static void CheckTables()
        {
            if (!posesLoaded)
            {
                return;
            }
            foreach (Recipe recipe in AllRecipes)
            {
                string table = recipe.Hold ? recipe.Table : recipe.Attractor;
                if (string.IsNullOrEmpty(table) || table == RestAttractor || poses.ContainsKey(table) || !reportedMissing.Add(table))
                {
                    continue;
                }
                string rows = incompleteTables.TryGetValue(table, out int read) ? string.Format(" rows={0}/{1}", read, SlotCount) : string.Empty;
                Plugin.Log.LogWarning("heian: table missing name=" + table + " use=" + (recipe.Hold ? Stand.Name : RestAttractor) + rows);
            }
        }

        /// <summary>
        /// Fills the static tables from both pose files. Returns early once loaded; if the main
        /// file is absent nothing is marked loaded, so later calls retry while the warning is
        /// logged only once. An absent host file does not block loading.
        /// </summary>
        private static void LoadPoses()
        {
            if (posesLoaded)
            {
                return;
            }

            // Row slot per lower bone name: arms 0 to 7, fingers 8 to 37.
            Dictionary<string, int> slots = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < TargetBones.Length; i++)
            {
                slots[TargetBones[i]] = i;
            }
            for (int i = 0; i < FingerBones.Length; i++)
            {
                slots[FingerBones[i]] = TargetBones.Length + i;
            }

            Dictionary<string, int> rowsRead = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, Quaternion[]> read = ReadPoseFile(PoseFileName, slots, SlotCount, rowsRead);
            if (read == null)
            {
                if (!posesWarned)
                {
                    posesWarned = true;
                    Plugin.Log.LogWarning("heian: poses missing file=heian-poses.txt fallback=clone_all");
                }
                return;
            }

            Dictionary<string, Quaternion[]> complete = new Dictionary<string, Quaternion[]>(StringComparer.Ordinal);
            Dictionary<string, Quaternion[]> fingers = new Dictionary<string, Quaternion[]>(StringComparer.Ordinal);
            Dictionary<string, int> incomplete = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, Quaternion[]> pose in read)
            {
                int rows = rowsRead.TryGetValue(pose.Key, out int found) ? found : 0;
                // A table with any missing row is dropped entirely and recorded with its row
                // count.
                if (rows < SlotCount)
                {
                    incomplete[pose.Key] = rows;
                }
                else
                {
                    complete[pose.Key] = pose.Value;
                    Quaternion[] local = new Quaternion[FingerCount];
                    for (int i = 0; i < FingerCount; i++)
                    {
                        // Finger rotation relative to its parent slot's rotation in the same
                        // table, so the hold layer can use it as a local rotation.
                        local[i] = Quaternion.Inverse(pose.Value[ParentSlot(i)]) * pose.Value[ArmCount + i];
                    }
                    fingers[pose.Key] = local;
                }
            }
            // Replaced as whole dictionaries, not merged with earlier contents.
            poses = complete;
            tableFingers = fingers;
            incompleteTables = incomplete;

            // The host file uses the 38 host slots; incomplete host tables are dropped with a
            // warning.
            Dictionary<string, int> hostSlots = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < HostBones.Length; i++)
            {
                hostSlots[HostBones[i]] = i;
            }
            Dictionary<string, int> hostRowsRead = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, Quaternion[]> hostRead = ReadPoseFile(HostPoseFileName, hostSlots, HostBones.Length, hostRowsRead);
            if (hostRead == null)
            {
                hostPoses = new Dictionary<string, Quaternion[]>();
                Plugin.Log.LogWarning("heian: host poses missing file=heian-host.txt fallback=host_plays_clip fix=run tools/bake_host_domain.py");
            }
            else
            {
                hostPoses = new Dictionary<string, Quaternion[]>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, Quaternion[]> pose in hostRead)
                {
                    int rows = hostRowsRead.TryGetValue(pose.Key, out int found) ? found : 0;
                    if (rows < HostBones.Length)
                    {
                        Plugin.Log.LogWarning(string.Format("heian: host poses incomplete name={0} rows={1}/{2} ", pose.Key, rows, HostBones.Length)
                            + "fallback=host_plays_clip fix=run tools/bake_host_domain.py");
                    }
                    else
                    {
                        hostPoses[pose.Key] = pose.Value;
                    }
                }
                // Checks the raw read set, so a Shrine table that was read but incomplete passes
                // here yet is absent from hostPoses.
                if (!hostRead.ContainsKey(HostSpreadPose))
                {
                    Plugin.Log.LogWarning("heian: host poses missing name=Shrine file=heian-host.txt fallback=host_plays_clip");
                }
            }

            // Set even when the host file is absent; only the main file's absence lets a later
            // call retry.
            posesLoaded = true;
        }

        /// <summary>
        /// Parses whitespace-separated lines of table name, bone name, x, y, z and w. Blank lines,
        /// lines starting with #, lines with another field count and lines naming an unknown bone
        /// are skipped. Returns null when the file is not found; otherwise each table has one row
        /// per slot, identity until read, and rowsRead receives the number of distinct slots read
        /// per table.
        /// </summary>
        private static Dictionary<string, Quaternion[]> ReadPoseFile(string fileName, Dictionary<string, int> slot, int slots, Dictionary<string, int> rowsRead)
        {
            string path = JujutsuAssetPaths.Find(new[] { "assets", "sukuna", fileName });
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            Dictionary<string, Quaternion[]> tables = new Dictionary<string, Quaternion[]>(StringComparer.Ordinal);
            Dictionary<string, bool[]> seen = new Dictionary<string, bool[]>(StringComparer.Ordinal);
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length != 6 || !slot.TryGetValue(fields[1], out int index))
                {
                    continue;
                }
                // A table is created on its first usable line, with every row identity and none
                // marked as seen.
                if (!tables.TryGetValue(fields[0], out Quaternion[] rows))
                {
                    rows = new Quaternion[slots];
                    for (int i = 0; i < rows.Length; i++)
                    {
                        rows[i] = Quaternion.identity;
                    }
                    tables[fields[0]] = rows;
                    seen[fields[0]] = new bool[slots];
                }
                // Numbers use the invariant culture, so the decimal separator is a dot; a line
                // with any bad number leaves its row identity and unseen. A repeated bone line
                // overwrites the value but counts once.
                if (float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                    && float.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
                    && float.TryParse(fields[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float w))
                {
                    Quaternion value = new Quaternion(x, y, z, w);
                    // When SukunaModelBasis is enabled each value passes through its
                    // MirrorRotation before it is stored.
                    rows[index] = SukunaModelBasis.Enabled ? SukunaModelBasis.MirrorRotation(value) : value;
                    seen[fields[0]][index] = true;
                }
            }

            if (rowsRead != null)
            {
                foreach (KeyValuePair<string, bool[]> entry in seen)
                {
                    int found = 0;
                    foreach (bool present in entry.Value)
                    {
                        if (present)
                        {
                            found++;
                        }
                    }
                    rowsRead[entry.Key] = found;
                }
            }
            return tables;
        }

        /// <summary>
        /// Marks the servo inactive, so the next visible LateUpdate treats the skin as newly shown
        /// and clears history.
        /// </summary>
        private void OnEnable()
        {
            active = false;
        }

        /// <summary>
        /// Drops this instance from the static list used by the console command.
        /// </summary>
        private void OnDestroy()
        {
            boundServos.Remove(this);
        }

        /// <summary>
        /// The steps record, choose recipe, update clone layer, sample, damp, map to targets, hold
        /// blend, write and host spread must stay in this order, since each reads buffers filled by
        /// the step before.
        /// </summary>
        private void LateUpdate()
        {
            if (!bound)
            {
                Bind();
            }
            if (!ready || modelRoot == null)
            {
                return;
            }
            // While the skin group is hidden nothing is written, and history, hold and host
            // weights are cleared so the next showing starts without stale blends.
            if (skinGroup == null || !skinGroup.activeInHierarchy)
            {
                active = false;
                count = 0;
                hostWeight = 0f;
                hostProgress = 0f;
                hostWanted = false;
                holdApplied = 0f;
                holdProgress = 0f;
                return;
            }

            // On the first visible frame history is emptied and hold sign tracking cleared, so no
            // samples from before the gap are interpolated.
            bool entering = !active;
            active = true;
            if (entering)
            {
                count = 0;
                Array.Clear(holdTracked, 0, ArmCount);
            }

            float now = Time.time;
            float dt = Time.deltaTime;
            Quaternion rootRotation = modelRoot.rotation;
            // History is stored relative to this rotation and rebuilt with the current one, so
            // only arm motion relative to the spine is delayed, not the torso's own turning.
            Quaternion frame = frameBone != null ? frameBone.rotation : rootRotation;
            // Recording first puts this frame's upper-arm pose in the buffer, so a zero delay
            // samples the current frame.
            Record(now, frame);

            GojoCpuPose pose = driver != null ? driver.LastPose : GojoCpuPose.Idle;
            // Phase 0 gives 0, 0.21 gives 0.5, and 0.42 or more gives 1.
            float phaseRamp = Smooth((driver != null ? driver.LastPosePhase : 0f) / DomainApproach);
            float speed = AttackSpeed();
            currentPose = pose;
            Recipe wanted = RecipeFor(pose);

            // A change is detected by recipe name, so Stand to Other, or a preset switch from Run
            // to Run/bold, each count as a change.
            bool switched = false;
            if (entering)
            {
                Apply(wanted, true, phaseRamp, speed);
                ResetHostPair(pose, phaseRamp);
            }
            else if (!string.Equals(wanted.Name, currentName, StringComparison.Ordinal))
            {
                Apply(wanted, false, phaseRamp, speed);
                switched = true;
            }
            else
            {
                elapsed += dt;
            }

            // On a switch or entry frame the timed blends do not advance, so they start moving
            // next frame; dt still drives the delay slew.
            float step = switched || entering ? 0f : dt;
            UpdateCloneLayer(step, dt, speed);
            // Reads the upper-arm pose from delayNow seconds ago, interpolating between recorded
            // rows.
            Sample(now - delayNow);
            // Blends per chain from the attractor toward that delayed pose by activeGain.
            DampChain(activeAttractor, activeGain);

            // bodyFrame is the spine relative to the root, so crossed mode mirrors in root space:
            // the local is lifted into root terms, mirrored, and brought back.
            Quaternion bodyFrame = Quaternion.Inverse(rootRotation) * frame;
            for (int i = 0; i < ArmCount; i++)
            {
                // In crossed mode slot i reads the opposite side's slot, (i + 4) mod 8.
                int from = crossed ? (i + SideStride) % ArmCount : i;
                Quaternion local = damped[from];
                if (crossed)
                {
                    local = Quaternion.Inverse(bodyFrame) * Mirror(bodyFrame * local);
                }
                // Back to world: the current frame, then the damped source-space rotation, then
                // the bind offset to reach the target rotation.
                cloned[i] = frame * local * offsets[i];
            }
            CloneFingers();

            // Runs after CloneFingers because a Clone finger mode reads this frame's fingerBase.
            UpdateHoldLayer(step, phaseRamp);
            float weight = holdApplied;
            Quaternion[] output = cloned;
            if (weight > 0f)
            {
                for (int i = 0; i < ArmCount; i++)
                {
                    heldWorld[i] = frame * heldCur[i];
                }
                // Blends clone toward held per side chain with sign tracking, so a partial blend
                // stays continuous from frame to frame.
                for (int start = 0; start < ArmCount; start += SideStride)
                {
                    BlendChainTracked(cloned, heldWorld, start, weight, mixed);
                }
                output = mixed;
            }
            // Outside a partial blend the tracked signs are dropped, and the next partial blend
            // starts with shortest-arc choices.
            if (weight <= 0f || weight >= 1f)
            {
                Array.Clear(holdTracked, 0, ArmCount);
            }

            for (int i = 0; i < ArmCount; i++)
            {
                targets[i].rotation = output[i];
            }
            // Fingers use the same hold weight as the arms.
            WriteFingers(weight);
            // Runs after the lower arms were written and after Record, so the Domain spread on the
            // upper arms does not feed into this frame's sample.
            WriteHostPair(pose, phaseRamp, step, dt, rootRotation);
        }

        /// <summary>
        /// Attack speed of the body this model belongs to, floored at 0.1 so a scaled delay is at
        /// most ten times its base; 1 when there is no body.
        /// </summary>
        private float AttackSpeed()
        {
            if (characterModel == null)
            {
                return 1f;
            }
            CharacterBody body = characterModel.body;
            if (body == null)
            {
                return 1f;
            }
            return Mathf.Max(MinAttackSpeed, body.attackSpeed);
        }

        /// <summary>
        /// Longest delay any recipe can ask for, dividing scaled delays by the minimum attack
        /// speed.
        /// </summary>
        private static float DeepestDelay()
        {
            float deepest = 0f;
            foreach (Recipe recipe in AllRecipes)
            {
                deepest = Mathf.Max(deepest, recipe.Scaled ? recipe.Delay / MinAttackSpeed : recipe.Delay);
            }
            return deepest;
        }

        /// <summary>
        /// Makes a recipe current. Clone recipes set a new clone goal; hold recipes leave the clone
        /// layer's previous goal running underneath and set up the held table, taking it at once or
        /// starting a swap. reset is true only on entry, where weights jump to their settled values
        /// instead of fading.
        /// </summary>
        private void Apply(Recipe wanted, bool reset, float phaseRamp, float speed)
        {
            bool wasHolding = holding;
            currentName = wanted.Name;
            // A hold recipe whose table was not loaded uses Stand; currentName still records the
            // asked name, so the fallback is not re-applied each frame.
            Recipe recipe = wanted.Hold && (wanted.Table == null || !holdRows.ContainsKey(wanted.Table)) ? Stand : wanted;
            current = recipe;

            if (!recipe.Hold)
            {
                SetCloneGoal(recipe, reset, speed);
            }
            else if (reset)
            {
                // On entry into a hold, the clone layer underneath snaps to the goal it already
                // has.
                SnapCloneLayer(speed);
            }

            holding = recipe.Hold;
            // Settled opens every time gate at once on reset; otherwise the timed ramps restart
            // from 0.
            elapsed = reset ? Settled : 0f;
            if (reset)
            {
                swapProgress = 1f;
                swapApplied = 1f;
            }

            if (recipe.Hold)
            {
                // Compared with the last held table even if clone recipes ran in between, so
                // returning to the same table while it fades out starts no swap.
                bool tableChanged = !string.Equals(recipe.Table, heldTable, StringComparison.Ordinal);
                swapPhaseLed = false;
                // With no visible hold (weight 0) or on reset the new table is taken at once; a
                // table change during a visible hold snapshots heldCur and blends from there over
                // SwapSeconds.
                if (reset || holdApplied <= 0f)
                {
                    swapProgress = 1f;
                    swapApplied = 1f;
                }
                else if (tableChanged)
                {
                    Array.Copy(heldCur, heldSnap, ArmCount);
                    Array.Copy(heldFingerCur, heldFingerSnap, FingerCount);
                    swapProgress = 0f;
                    swapApplied = 0f;
                    swapPhaseLed = recipe.Weight == Weight.Phase;
                }
                if (tableChanged)
                {
                    heldTable = recipe.Table;
                    heldGoal = holdRows[recipe.Table];
                }

                heldFingerMode = recipe.Fingers;
                // Hold recipes use the table's finger rows; when the table has none, fingers go to
                // identity local rotations (Open).
                heldFingerGoal = recipe.Fingers == Fingers.Table && tableFingers.TryGetValue(recipe.Table, out Quaternion[] fingerRows) ? fingerRows : null;
                if (heldFingerMode == Fingers.Table && heldFingerGoal == null)
                {
                    heldFingerMode = Fingers.Open;
                }

                holdPhase = recipe.Weight == Weight.Phase;
                // Moving straight from one hold table to another uses the swap span for the
                // phase-gated fade; otherwise the entry span.
                holdSpan = wasHolding && tableChanged ? SwapSeconds : EnterSeconds;
                // With no swap running the held pose equals the goal immediately.
                if (swapApplied >= 1f)
                {
                    Array.Copy(heldGoal, heldCur, ArmCount);
                }
            }

            // On reset the hold weight is set directly: 0 for clone recipes, the current phaseRamp
            // for Phase holds, 1 otherwise, with progress made to match.
            if (reset)
            {
                holdApplied = !holding ? 0f : holdPhase ? phaseRamp : 1f;
                holdProgress = InverseSmooth(holdApplied);
            }
        }

        /// <summary>
        /// Starts a drift of attractor, gain and delay from their current blended values toward the
        /// recipe's over DriftSeconds.
        /// </summary>
        private void SetCloneGoal(Recipe recipe, bool reset, float speed)
        {
            Quaternion[] attractor = AttractorFor(recipe.Attractor);
            // No restart when nothing differs; the attractor is compared by array reference, which
            // matches because AttractorFor returns the stored table arrays. Stand to Other, both
            // Hang with 0.15 and 0.08, keeps any drift running.
            if (attractor == goalAttractor && goalGain == recipe.Gain && goalDelay == recipe.Delay && goalScaled == recipe.Scaled && !reset)
            {
                return;
            }
            // The current mid-drift values become the new start, so a change during a drift
            // continues without a jump.
            Array.Copy(activeAttractor, attractorFrom, ArmCount);
            gainFrom = activeGain;
            delayFrom = delayNow;
            driftFade = 0f;
            goalAttractor = attractor;
            goalGain = recipe.Gain;
            goalDelay = recipe.Delay;
            goalScaled = recipe.Scaled;
            if (reset)
            {
                SnapCloneLayer(speed);
            }
        }

        /// <summary>
        /// Jumps the clone layer to its goal with no drift, including the delay at the given attack
        /// speed; does nothing before any goal exists.
        /// </summary>
        private void SnapCloneLayer(float speed)
        {
            if (goalAttractor == null)
            {
                return;
            }
            Array.Copy(goalAttractor, activeAttractor, ArmCount);
            Array.Copy(goalAttractor, attractorFrom, ArmCount);
            activeGain = gainFrom = goalGain;
            delayNow = delayFrom = GoalDelay(speed);
            driftFade = 1f;
        }

        /// <summary>
        /// Sets the goal without the comparison or drift bookkeeping, then snaps at attack speed 1.
        /// </summary>
        private void ResetCloneGoal(Recipe recipe)
        {
            goalAttractor = AttractorFor(recipe.Attractor);
            goalGain = recipe.Gain;
            goalDelay = recipe.Delay;
            goalScaled = recipe.Scaled;
            SnapCloneLayer(1f);
        }

        /// <summary>
        /// Null or unknown names fall back to the built-in Rest attractor.
        /// </summary>
        private Quaternion[] AttractorFor(string name)
        {
            if (name != null && attractors.TryGetValue(name, out Quaternion[] attractor))
            {
                return attractor;
            }
            return attractors[RestAttractor];
        }

        /// <summary>
        /// Scaled delays divide by attack speed: 0.08 s at speed 2 is 0.04 s, and at the 0.1 floor
        /// 0.8 s.
        /// </summary>
        private float GoalDelay(float speed)
        {
            if (!goalScaled)
            {
                return goalDelay;
            }
            return goalDelay / speed;
        }

        /// <summary>
        /// Advances the drift by step and blends the attractor per chain and the gain linearly with
        /// the same smoothed t. The delay target is blended too, then delayNow slews toward it at
        /// MaxDelayRate, so the sample time never jumps, even when attack speed changes mid-pose.
        /// </summary>
        private void UpdateCloneLayer(float step, float dt, float speed)
        {
            float delayGoal;
            if (driftFade < 1f)
            {
                driftFade = Mathf.Min(1f, driftFade + step / DriftSeconds);
                float t = Smooth(driftFade);
                for (int start = 0; start < ArmCount; start += SideStride)
                {
                    BlendChain(attractorFrom, goalAttractor, start, t, activeAttractor);
                }
                activeGain = Mathf.Lerp(gainFrom, goalGain, t);
                delayGoal = Mathf.Lerp(delayFrom, GoalDelay(speed), t);
            }
            else
            {
                delayGoal = GoalDelay(speed);
            }
            delayNow = Mathf.MoveTowards(delayNow, delayGoal, MaxDelayRate * dt);
        }

        /// <summary>
        /// Advances the hold weight and the held pose for this frame; step is 0 on switch frames,
        /// so a new ramp begins moving on the next one.
        /// </summary>
        private void UpdateHoldLayer(float step, float phaseRamp)
        {
            // Fading out, linear progress falls over LeaveSeconds and the smoothed weight follows;
            // heldCur stays at the last held pose, which the output fades back from.
            if (!holding)
            {
                holdProgress = Mathf.MoveTowards(holdProgress, 0f, step / LeaveSeconds);
                holdApplied = Smooth(holdProgress);
                return;
            }

            if (swapApplied < 1f)
            {
                // A phase-led swap advances by the smaller of the time ramp and phaseRamp and
                // never moves backward.
                if (swapPhaseLed)
                {
                    swapApplied = Mathf.Max(swapApplied, Mathf.Min(Smooth(elapsed / SwapSeconds), phaseRamp));
                    swapProgress = InverseSmooth(swapApplied);
                }
                else
                {
                    swapProgress = Mathf.Min(1f, swapProgress + step / SwapSeconds);
                    swapApplied = Smooth(swapProgress);
                }
            }

            if (holdPhase)
            {
                // Same rule for a Phase hold: weight = max(previous, min(Smooth(elapsed /
                // holdSpan), phaseRamp)). At 0.075 s of a 0.15 s span the time gate is 0.5; at
                // phase 0.1 the phase gate is about 0.14, so the weight is about 0.14.
                holdApplied = Mathf.Max(holdApplied, Mathf.Min(Smooth(elapsed / holdSpan), phaseRamp));
                holdProgress = InverseSmooth(holdApplied);
            }
            else
            {
                // One-weight holds fade in linearly over EnterSeconds before smoothing.
                holdProgress = Mathf.MoveTowards(holdProgress, 1f, step / EnterSeconds);
                holdApplied = Smooth(holdProgress);
            }

            if (swapApplied >= 1f)
            {
                Array.Copy(heldGoal, heldCur, ArmCount);
            }
            else
            {
                // During a swap heldCur blends per chain from the snapshot to the new goal.
                for (int start = 0; start < ArmCount; start += SideStride)
                {
                    BlendChain(heldSnap, heldGoal, start, swapApplied, heldCur);
                }
            }

            // Finger goals are parent-local: table rows, identity for Open, or this frame's cloned
            // fingerBase for Clone, crossfaded from the snapshot during a swap.
            for (int i = 0; i < FingerCount; i++)
            {
                Quaternion goal = heldFingerMode == Fingers.Table ? heldFingerGoal[i]
                    : heldFingerMode == Fingers.Open ? Quaternion.identity
                    : fingerBase[i];
                heldFingerCur[i] = swapApplied >= 1f ? goal : Quaternion.Slerp(heldFingerSnap[i], goal, swapApplied);
            }
        }

        /// <summary>
        /// Maps each sampled host finger's local rotation through the reference corrections;
        /// unpaired fingers get identity.
        /// </summary>
        private void CloneFingers()
        {
            for (int i = 0; i < FingerCount; i++)
            {
                fingerBase[i] = fingerPaired[i] ? fingerPre[i] * liveFingers[i] * fingerPost[i] : Quaternion.identity;
            }
        }

        /// <summary>
        /// Blends cloned finger locals toward the held ones by the hold weight and writes them, as
        /// localRotation when the parent is direct, otherwise as a world rotation over the
        /// parent's.
        /// </summary>
        private void WriteFingers(float weight)
        {
            for (int i = 0; i < FingerCount; i++)
            {
                Transform finger = lowerFingers[i];
                if (finger == null)
                {
                    continue;
                }
                Quaternion local = weight > 0f ? Quaternion.Slerp(fingerBase[i], heldFingerCur[i], weight) : fingerBase[i];
                Transform parent = lowerParents[i];
                if (lowerDirect[i] || parent == null)
                {
                    finger.localRotation = local;
                }
                else
                {
                    // The parent's rotation is read after this frame's arm writes and after
                    // earlier joints in index order, so each finger follows its freshly posed
                    // parent.
                    finger.rotation = parent.rotation * local;
                }
            }
        }

        /// <summary>
        /// Stores the current upper-arm and host-finger pose at time now. A new row is added only
        /// when the newest row lies at least MinRecordSeconds after the one before it; otherwise
        /// the newest row is overwritten and its stamp moved forward. At 480 fps, rows at 0 and
        /// 1/480 s are followed by overwriting the second with 2/480 s, and only then a new row. A
        /// time not after the newest stamp also overwrites it.
        /// </summary>
        private void Record(float now, Quaternion frame)
        {
            if (count == 0)
            {
                head = 0;
                count = 1;
            }
            else if (now > stamps[head])
            {
                if (count < 2 || stamps[head] - stamps[(head - 1 + historyLength) % historyLength] >= MinRecordSeconds)
                {
                    head = (head + 1) % historyLength;
                    // When full, advancing reuses the oldest row.
                    count = Mathf.Min(count + 1, historyLength);
                }
            }
            stamps[head] = now;

            Quaternion frameInverse = Quaternion.Inverse(frame);
            int armRow = head * ArmCount;
            for (int i = 0; i < ArmCount; i++)
            {
                // Upper-arm rotation relative to this frame's spine rotation.
                historyArms[armRow + i] = frameInverse * sources[i].rotation;
            }

            int fingerRow = head * FingerCount;
            for (int i = 0; i < FingerCount; i++)
            {
                Transform finger = hostFingers[i];
                Quaternion local = Quaternion.identity;
                if (fingerPaired[i])
                {
                    // Host finger local rotation, read directly when parented directly, else
                    // computed from world rotations; unpaired fingers store identity.
                    local = hostDirect[i] ? finger.localRotation : Quaternion.Inverse(hostParents[i].rotation) * finger.rotation;
                }
                historyFingers[fingerRow + i] = local;
            }
        }

        /// <summary>
        /// Fills live and liveFingers with the recorded pose at time when. With fewer than two
        /// rows, or when at or after the newest stamp, the newest row is used; earlier than every
        /// row, the oldest is used. Otherwise the two rows around when are slerped.
        /// </summary>
        private void Sample(float when)
        {
            int older = head;
            int newer = head;
            float t = 0f;
            if (count >= 2 && when < stamps[head])
            {
                older = newer = (head - (count - 1) + historyLength) % historyLength;
                // Walks back from the newest row; the first row not later than when starts the
                // bracket. Stamps 1.00, 1.01 and 1.02 with when = 1.005 pick rows 1.00 and 1.01
                // with t = 0.5.
                for (int back = 1; back < count; back++)
                {
                    int index = (head - back + historyLength) % historyLength;
                    if (stamps[index] <= when)
                    {
                        int next = (index + 1) % historyLength;
                        float span = stamps[next] - stamps[index];
                        older = index;
                        newer = next;
                        // Rows closer than 1e-5 s take the newer one.
                        t = span > 1e-05f ? (when - stamps[index]) / span : 1f;
                        break;
                    }
                }
            }

            int olderRow = older * ArmCount;
            int newerRow = newer * ArmCount;
            for (int i = 0; i < ArmCount; i++)
            {
                live[i] = older == newer ? historyArms[olderRow + i] : Quaternion.Slerp(historyArms[olderRow + i], historyArms[newerRow + i], t);
            }

            olderRow = older * FingerCount;
            newerRow = newer * FingerCount;
            for (int i = 0; i < FingerCount; i++)
            {
                liveFingers[i] = older == newer ? historyFingers[olderRow + i] : Quaternion.Slerp(historyFingers[olderRow + i], historyFingers[newerRow + i], t);
            }
        }

        /// <summary>
        /// Pushes the upper arms and host fingers toward the Shrine host table during Domain,
        /// weighted by the smaller of a time ramp over EnterSeconds and phaseRamp, and fades out
        /// over LeaveSeconds otherwise. Host table rows are root-relative, so they are rotated by
        /// the current root rotation.
        /// </summary>
        private void WriteHostPair(GojoCpuPose pose, float phaseRamp, float step, float dt, Quaternion rootRotation)
        {
            if (pose == GojoCpuPose.Domain && hostOpen != null)
            {
                // hostElapsed restarts only on the first Domain frame, and the weight never falls
                // while Domain holds.
                if (!hostWanted)
                {
                    hostWanted = true;
                    hostElapsed = 0f;
                }
                else
                {
                    hostElapsed += dt;
                }
                hostWeight = Mathf.Max(hostWeight, Mathf.Min(Smooth(hostElapsed / EnterSeconds), phaseRamp));
                hostProgress = InverseSmooth(hostWeight);
            }
            else
            {
                hostWanted = false;
                hostProgress = Mathf.MoveTowards(hostProgress, 0f, step / LeaveSeconds);
                hostWeight = Smooth(hostProgress);
            }

            // At zero weight nothing is written, leaving the upper arms as animated.
            if (hostWeight <= 0f || hostOpen == null)
            {
                return;
            }

            for (int i = 0; i < hostPosable.Length; i++)
            {
                if (hostPosable[i] != null)
                {
                    hostFrom[i] = hostPosable[i].rotation;
                }
                hostTo[i] = rootRotation * hostOpen[i];
            }
            // Arms blend per side chain, so each link blends its parent-relative bend.
            for (int start = 0; start < SourceBones.Length; start += SideStride)
            {
                BlendChain(hostFrom, hostTo, start, hostWeight, hostMixed);
            }
            // Fingers run in index order, so a joint's parent (the hand or the previous joint)
            // already has its mixed rotation, and the parent-relative slerp is re-attached to it.
            // A finger whose parent bone is missing is slerped in world terms.
            for (int i = 0; i < FingerCount; i++)
            {
                int slot = ArmCount + i;
                if (slot >= hostPosable.Length || hostPosable[slot] == null)
                {
                    continue;
                }
                int parent = ParentSlot(i);
                hostMixed[slot] = hostPosable[parent] != null
                    ? hostMixed[parent] * Quaternion.Slerp(Quaternion.Inverse(hostFrom[parent]) * hostFrom[slot], Quaternion.Inverse(hostTo[parent]) * hostTo[slot], hostWeight)
                    : Quaternion.Slerp(hostFrom[slot], hostTo[slot], hostWeight);
            }
            for (int i = 0; i < hostPosable.Length; i++)
            {
                Transform bone = hostPosable[i];
                if (bone != null)
                {
                    bone.rotation = hostMixed[i];
                }
            }
        }

        /// <summary>
        /// On entry the spread weight jumps to phaseRamp, or 0 outside Domain, with the time gate
        /// already open.
        /// </summary>
        private void ResetHostPair(GojoCpuPose pose, float phaseRamp)
        {
            hostWanted = pose == GojoCpuPose.Domain && hostOpen != null;
            hostWeight = hostWanted ? phaseRamp : 0f;
            hostProgress = InverseSmooth(hostWeight);
            hostElapsed = Settled;
        }

        /// <summary>
        /// Blends one four-bone chain from start: the first bone slerps in the arrays' shared
        /// space, and each later bone slerps its rotation relative to its predecessor and is
        /// re-attached to the predecessor's blended result. Blending the bends keeps the chain's
        /// shape between the two poses rather than slerping each bone on its own.
        /// </summary>
        private static void BlendChain(Quaternion[] from, Quaternion[] to, int start, float weight, Quaternion[] result)
        {
            for (int link = 0; link < SideStride; link++)
            {
                int i = start + link;
                if (link == 0)
                {
                    result[i] = Quaternion.Slerp(from[i], to[i], weight);
                }
                else
                {
                    Quaternion fromLocal = Quaternion.Inverse(from[i - 1]) * from[i];
                    Quaternion toLocal = Quaternion.Inverse(to[i - 1]) * to[i];
                    result[i] = result[i - 1] * Quaternion.Slerp(fromLocal, toLocal, weight);
                }
            }
        }

        /// <summary>
        /// Same chain blend, but each joint goes through Toward so the delta's sign carries over
        /// from the previous frame instead of being re-chosen.
        /// </summary>
        private void BlendChainTracked(Quaternion[] from, Quaternion[] to, int start, float weight, Quaternion[] result)
        {
            for (int link = 0; link < SideStride; link++)
            {
                int i = start + link;
                if (link == 0)
                {
                    result[i] = Toward(from[i], to[i], weight, holdRelative, holdTracked, i);
                }
                else
                {
                    Quaternion fromLocal = Quaternion.Inverse(from[i - 1]) * from[i];
                    Quaternion toLocal = Quaternion.Inverse(to[i - 1]) * to[i];
                    result[i] = result[i - 1] * Toward(fromLocal, toLocal, weight, holdRelative, holdTracked, i);
                }
            }
        }

        /// <summary>
        /// Gain 0 leaves the attractor and 1 gives the delayed live pose; Stand's 0.15 moves each
        /// link 15% of the way from Hang toward the live pose.
        /// </summary>
        private void DampChain(Quaternion[] attractor, float gain)
        {
            for (int start = 0; start < ArmCount; start += SideStride)
            {
                BlendChain(attractor, live, start, gain, damped);
            }
        }

        /// <summary>
        /// Returns from rotated a weight fraction of the way to to. The delta is negated when it
        /// disagrees in sign with this joint's previous delta (dot product below 0) or, on a
        /// joint's first use, when w &lt; 0 so the shorter arc is taken. Both signs are the same
        /// rotation, but their fractional powers differ, so keeping the sign stops the blend from
        /// switching sides between frames.
        /// </summary>
        private static Quaternion Toward(Quaternion from, Quaternion to, float weight, Quaternion[] relative, bool[] tracked, int joint)
        {
            Quaternion delta = Quaternion.Inverse(from) * to;
            bool flip = tracked[joint]
                ? delta.x * relative[joint].x + delta.y * relative[joint].y + delta.z * relative[joint].z + delta.w * relative[joint].w < 0f
                : delta.w < 0f;
            if (flip)
            {
                delta = new Quaternion(-delta.x, -delta.y, -delta.z, -delta.w);
            }
            relative[joint] = delta;
            tracked[joint] = true;
            return from * Power(delta, weight);
        }

        /// <summary>
        /// Raises a unit quaternion to power t: with half-angle a = acos(w), the result has
        /// half-angle a * t about the same axis. A 90 degree rotation (w about 0.707, a = 45
        /// degrees) at t = 0.5 gives 45 degrees. When sin(a) is below 1e-6 it returns identity.
        /// </summary>
        private static Quaternion Power(Quaternion value, float t)
        {
            float angle = Mathf.Acos(Mathf.Clamp(value.w, -1f, 1f));
            float sine = Mathf.Sin(angle);
            if (sine < 1e-06f)
            {
                return Quaternion.identity;
            }
            float scale = Mathf.Sin(angle * t) / sine;
            return new Quaternion(value.x * scale, value.y * scale, value.z * scale, Mathf.Cos(angle * t));
        }

        /// <summary>
        /// Reflects a rotation across the plane normal to X: (x, y, z, w) becomes (x, -y, -z, w).
        /// </summary>
        private static Quaternion Mirror(Quaternion value)
        {
            return new Quaternion(value.x, -value.y, -value.z, value.w);
        }

        /// <summary>
        /// Smoothstep on a clamped input: 0.5 stays 0.5, and 0.25 gives 0.15625.
        /// </summary>
        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Inverse of Smooth on 0 to 1 through the trigonometric root of the cubic: 0 gives 0, 0.5
        /// gives 0.5 and 1 gives 1. Used to keep a linear progress in step after a weight was set
        /// directly.
        /// </summary>
        private static float InverseSmooth(float y)
        {
            y = Mathf.Clamp01(y);
            return 0.5f - Mathf.Sin(Mathf.Asin(1f - 2f * y) / 3f);
        }

        private static void Fill(Quaternion[] values, Quaternion value)
        {
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = value;
            }
        }

        /// <summary>
        /// One status line for this instance; the recipe shown is the one in effect, with asked=
        /// added when a hold fell back to Stand.
        /// </summary>
        private string StatusText()
        {
            string root = transform.root != null ? transform.root.name : name;
            string skin = skinGroup != null && skinGroup.activeInHierarchy ? "on" : "off";
            if (!ready)
            {
                return "root=" + root + " servo=off";
            }
            if (currentName == null)
            {
                return "root=" + root + " skin=" + skin + " recipe=none";
            }
            string asked = string.Equals(currentName, current.Name, StringComparison.Ordinal) ? string.Empty : " asked=" + currentName;
            return string.Format("root={0} skin={1} pose={2} recipe=[{3}]{4} ", root, skin, currentPose, Describe(in current), asked)
                + "hold=" + Number(holdApplied)
                + " gain=" + Number(activeGain)
                + " delay=" + Number(delayNow)
                + "s attackSpeed=" + Number(AttackSpeed())
                + " spine=" + (frameBone != null ? "found" : "MISSING");
        }

        private static Recipe RecipeFor(GojoCpuPose pose)
        {
            return RecipeFor(pose, preset);
        }

        /// <summary>
        /// Maps driver poses to recipes; only walk, backpedal, run-like and punch poses depend on
        /// the preset, and unlisted poses use Stand.
        /// </summary>
        private static Recipe RecipeFor(GojoCpuPose pose, Preset table)
        {
            bool bold = table == Preset.Bold;
            switch (pose)
            {
                case GojoCpuPose.Idle:
                case GojoCpuPose.Stand:
                    return Stand;
                case GojoCpuPose.Walk:
                    return bold ? BoldWalk : Walk;
                case GojoCpuPose.Backpedal:
                    return bold ? BoldBackpedal : Backpedal;
                case GojoCpuPose.Run:
                case GojoCpuPose.Sprint:
                case GojoCpuPose.StrafeLeft:
                case GojoCpuPose.StrafeRight:
                    return bold ? BoldRun : Run;
                case GojoCpuPose.Skid:
                    return Skid;
                case GojoCpuPose.Jump:
                case GojoCpuPose.Fall:
                    return Air;
                case GojoCpuPose.Skate:
                    return Skate;
                case GojoCpuPose.Punch:
                case GojoCpuPose.PunchCombo:
                    return bold ? BoldPunch : Punch;
                case GojoCpuPose.Kick:
                    return Kick;
                case GojoCpuPose.Fuga:
                    return Fuga;
                case GojoCpuPose.Dismantle:
                    return Dismantle;
                case GojoCpuPose.Cleave:
                    return Cleave;
                case GojoCpuPose.Beam:
                    return Beam;
                case GojoCpuPose.Heal:
                    return Heal;
                case GojoCpuPose.Domain:
                    return Domain;
                case GojoCpuPose.Land:
                case GojoCpuPose.Roll:
                case GojoCpuPose.Hurt:
                case GojoCpuPose.Emote:
                case GojoCpuPose.Taunt:
                case GojoCpuPose.Death:
                case GojoCpuPose.Spawn:
                    return Other;
                default:
                    return Stand;
            }
        }

        /// <summary>
        /// Registers the command with MahoragaConsole once for all instances.
        /// </summary>
        private static void InstallCommand()
        {
            if (commandInstalled)
            {
                return;
            }
            commandInstalled = true;
            MahoragaConsole.AddCommand(CommandName, Command, CommandHelp, ConVarFlags.None);
        }

        /// <summary>
        /// No argument prints status; the word is trimmed and lower-cased, and anything other than
        /// safe, bold or status prints usage.
        /// </summary>
        private static void Command(ConCommandArgs args)
        {
            string word = args.Count > 0 && args[0] != null ? args[0].Trim().ToLowerInvariant() : "status";
            switch (word)
            {
                case "safe":
                    SwitchPreset(Preset.Safe);
                    return;
                case "bold":
                    SwitchPreset(Preset.Bold);
                    return;
                case "status":
                    PrintStatus();
                    return;
                default:
                    Debug.Log("jjk_heian_arms: give safe, bold or status (no word prints the status).");
                    return;
            }
        }

        /// <summary>
        /// Changes only the static preset; each instance sees a different recipe name on its next
        /// LateUpdate and crossfades through Apply. The printed count is of ready instances after
        /// pruning destroyed ones.
        /// </summary>
        private static void SwitchPreset(Preset wanted)
        {
            Preset was = preset;
            preset = wanted;
            int bodies = 0;
            LiveServoCount();
            foreach (SukunaHeianArms servo in boundServos)
            {
                if (servo.ready)
                {
                    bodies++;
                }
            }
            Plugin.Log.LogInfo(string.Format("heian: preset={0} was={1} bodies={2}", PresetName(wanted), PresetName(was), bodies));
            Debug.Log("jjk_heian_arms: preset " + PresetName(wanted) + " (was " + PresetName(was) + "); "
                + string.Format("{0} bound bod{1} crossfade on the next frame.", bodies, bodies == 1 ? "y" : "ies"));
        }

        /// <summary>
        /// Prints the preset and one StatusText line per bound instance, after pruning destroyed
        /// ones.
        /// </summary>
        private static void PrintStatus()
        {
            int bodies = LiveServoCount();
            Plugin.Log.LogInfo(string.Format("heian: status preset={0} bodies={1}", PresetName(preset), bodies));
            Debug.Log(string.Format("{0}: preset {1}; {2} bound bod{3}.", CommandName, PresetName(preset), bodies, bodies == 1 ? "y" : "ies"));
            foreach (SukunaHeianArms servo in boundServos)
            {
                Debug.Log("heian: status " + servo.StatusText());
            }
        }

        /// <summary>
        /// Removes entries that compare equal to null, which for Unity objects includes destroyed
        /// ones, and returns how many remain.
        /// </summary>
        private static int LiveServoCount()
        {
            boundServos.RemoveAll(servo => servo == null);
            return boundServos.Count;
        }

        private static string PresetName(Preset value)
        {
            return value == Preset.Bold ? "bold" : "safe";
        }

        private static string FingerWord(Fingers value)
        {
            switch (value)
            {
                case Fingers.Open:
                    return "open";
                case Fingers.Table:
                    return "table";
                default:
                    return "clone";
            }
        }

        /// <summary>
        /// Invariant culture with up to three decimals, for logs.
        /// </summary>
        private static string Number(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Describes the recipe's mode, its parameters and its finger source for status output.
        /// </summary>
        private static string Describe(in Recipe recipe)
        {
            StringBuilder text = new StringBuilder(recipe.Name ?? "?");
            if (recipe.Hold)
            {
                text.Append(" mode=hold table=").Append(recipe.Table)
                    .Append(" weight=").Append(recipe.Weight == Weight.Phase ? "phase" : "1");
            }
            else
            {
                text.Append(" mode=clone attractor=").Append(recipe.Attractor)
                    .Append(" gain=").Append(Number(recipe.Gain))
                    .Append(" delay=").Append(Number(recipe.Delay))
                    .Append(recipe.Scaled ? "/attackSpeed" : string.Empty);
            }
            return text.Append(" fingers=").Append(FingerWord(recipe.Fingers)).ToString();
        }

        /// <summary>
        /// Immutable description of how a pose drives the lower arms: either a clone recipe with
        /// attractor, gain and delay, or a hold recipe with table and weight mode.
        /// </summary>
        private readonly struct Recipe
        {
            public readonly string Name;
            public readonly bool Hold;
            public readonly string Attractor;
            public readonly float Gain;
            public readonly float Delay;
            public readonly bool Scaled;
            public readonly string Table;
            public readonly Weight Weight;
            public readonly Fingers Fingers;

            /// <summary>
            /// Gain is clamped to 0..1 and delay to 0..MaxRecipeDelay, so every stored delay stays
            /// within the history sizing.
            /// </summary>
            private Recipe(string name, bool hold, string attractor, float gain, float delay, bool scaled, string table, Weight weight, Fingers fingers)
            {
                Name = name;
                Hold = hold;
                Attractor = attractor;
                Gain = Mathf.Clamp01(gain);
                Delay = Mathf.Clamp(delay, 0f, MaxRecipeDelay);
                Scaled = scaled;
                Table = table;
                Weight = weight;
                Fingers = fingers;
            }

            public static Recipe Clone(string name, string attractor, float gain, float delay)
            {
                return new Recipe(name, false, attractor, gain, delay, false, null, SukunaHeianArms.Weight.One, SukunaHeianArms.Fingers.Clone);
            }

            public static Recipe Struck(string name, string attractor, float gain)
            {
                return new Recipe(name, false, attractor, gain, 0.08f, true, null, SukunaHeianArms.Weight.One, SukunaHeianArms.Fingers.Clone);
            }

            /// <summary>
            /// Hold recipes carry no gain or delay; the clone layer underneath keeps its earlier
            /// values.
            /// </summary>
            public static Recipe Held(string name, string table, Weight weight)
            {
                return new Recipe(name, true, null, 0f, 0f, false, table, weight, SukunaHeianArms.Fingers.Table);
            }
        }

        /// <summary>
        /// Finger source for a hold: the cloned host fingers, identity local rotations, or the
        /// table's rows.
        /// </summary>
        private enum Fingers
        {
            Clone = 0,
            Open = 1,
            Table = 2,
        }

        private enum Preset
        {
            Safe = 0,
            Bold = 1,
        }

        /// <summary>
        /// How a hold's weight rises: One over time alone, Phase also capped by phaseRamp.
        /// </summary>
        private enum Weight
        {
            One = 0,
            Phase = 1,
        }
    }
}
