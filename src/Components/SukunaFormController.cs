/*
 * Watches one character body each frame and keeps its Sukuna form state in line with what
 * SukunaForm reports. It re-applies the loadout skin, or a predicted Heian skin, when the model
 * drifts from it. While in Meguna form it lays the ten shadows skill over the special slot. For
 * the local, authoritative player it turns a held key into a queued SukunaIncarnationState and
 * shows the matching captions. LateUpdate runs the steps in a fixed order: form refresh,
 * prediction settle, outfit, shadows, key, so each later step sees the form and prediction state
 * already updated for that frame.
 */
using System.Collections.Generic;
using EntityStates;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace GojoSatoruMod.Components
{
    internal sealed class SukunaFormController : MonoBehaviour
    {
        /// <summary>
        /// Seconds a Heian prediction is trusted before it lapses, if no loadout commit to the
        /// Heian skin arrives.
        /// </summary>
        private const float PredictionSeconds = 3f;
        /// <summary>
        /// Unscaled seconds FollowOutfit waits on a pending async skin apply before it judges the
        /// skin again.
        /// </summary>
        private const float ApplyTimeout = 2f;

        /// <summary>
        /// Tries per target skin before re-skinning gives up; the counter is then pushed one past
        /// this so the warning logs once.
        /// </summary>
        private const int ApplyAttempts = 3;

        private const float CaptionDelay = 2f;
        private const float CaptionHold = 6f;
        private const float StartCaptionHold = 6f;
        private const float RefusalLogInterval = 1f;

        private CharacterBody body;
        private ModelSkinController skins;
        private bool skinsSearched;
        private EntityStateMachine bodyMachine;
        private EntityStateMachine weaponMachine;

        private SukunaFormKind form;
        /// <summary>
        /// Skin index of the apply in flight; -1 before any apply.
        /// </summary>
        private int applyingTo = -1;
        private int attemptTarget = -1;
        private bool heianPredicted;
        private float predictedUntil;
        private bool applying;
        private float applyingSince;
        private int attempts;

        private bool overriding;
        private GenericSkill overriddenSlot;
        private SkillDef overriddenDef;
        private bool loggedOverrideSet;
        private bool loggedOverrideUnset;
        private bool loggedYield;

        /// <summary>
        /// Time the local owner was first seen; -1 until ReadOwnerKey passes its authority checks.
        /// </summary>
        private float ownerSince = -1f;
        private bool captionShown;
        private float captionShownAt;
        /// <summary>
        /// Starts at -100 so that early in a scene Time.time minus it (at least 100) already
        /// exceeds StartCaptionHold, and no dismiss is triggered for a caption never shown.
        /// </summary>
        private float startCaptionShownAt = -100f;
        private bool startCaptionSettled;

        /// <summary>
        /// Unscaled time the incarnation key went down; -1 while it is not held.
        /// </summary>
        private float holdStartedAt = -1f;
        private bool holdSpent;
        /// <summary>
        /// Starts at -100 so the first refusal logs at once.
        /// </summary>
        private float refusalLoggedAt = -100f;

        /// <summary>
        /// Shared by every controller: a master gets the start caption at most once until
        /// ForgetStartCaptions clears the set.
        /// </summary>
        private static readonly HashSet<CharacterMaster> startCaptioned = new HashSet<CharacterMaster>();

        internal static void ForgetStartCaptions() { startCaptioned.Clear(); }

        internal static SukunaFormController Find(CharacterBody body)
        {
            return body ? body.GetComponent<SukunaFormController>() : null;
        }

        /// <summary>
        /// While the prediction holds, FollowOutfit targets the Heian skin, HangShadows withholds
        /// its override and Refusal answers "changing".
        /// </summary>
        internal void PredictHeian()
        {
            heianPredicted = true;
            predictedUntil = Time.time + PredictionSeconds;
        }

        internal bool WearsHeian
        {
            get
            {
                var skins = Skins;
                int heian = SukunaForm.HeianSkin;
                return skins && heian >= 0 && skins.currentSkinIndex == heian;
            }
        }

        /// <summary>
        /// Searches once the model transform exists, inactive children included; after that one
        /// search the result is kept even if nothing was found.
        /// </summary>
        private ModelSkinController Skins
        {
            get
            {
                if (!skinsSearched && body && body.modelLocator && body.modelLocator.modelTransform)
                {
                    skinsSearched = true;
                    skins = body.modelLocator.modelTransform.GetComponentInChildren<ModelSkinController>(true);
                }
                return skins;
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Drops the special-slot override so it does not outlive the controller.
        /// </summary>
        private void OnDisable()
        {
            ReleaseShadows();
        }

        private void LateUpdate()
        {
            if (!body) return;

            var now = SukunaForm.Of(body);
            if (now != form)
            {
                GojoSatoruMod.Plugin.Log?.LogInfo(
                    $"sukuna form: body form was={form} now={now} player={Who()}");
                form = now;
                // A form change alters stats, so they are recalculated.
                body.MarkAllStatsDirty();
            }

            SettlePrediction();
            FollowOutfit();
            HangShadows();
            ReadOwnerKey();
        }

        private void SettlePrediction()
        {
            if (!heianPredicted) return;

            // The loadout has caught up with the prediction, so it ends early instead of waiting
            // out the timer.
            if (SukunaForm.LoadoutSkin(body) == SukunaForm.HeianSkin)
            {
                heianPredicted = false;
                return;
            }

            if (Time.time < predictedUntil) return;

            heianPredicted = false;
            GojoSatoruMod.Plugin.Log?.LogInfo(
                $"sukuna form: heian prediction lapsed player={Who()} " +
                $"loadoutSkin={SukunaForm.LoadoutSkin(body)} reason=noCommitArrived");
        }

        private void FollowOutfit()
        {
            if (form == SukunaFormKind.Classic) return;

            // Dead or healthless bodies are left in whatever skin they wear.
            if (body.healthComponent == null || !body.healthComponent.alive) return;

            var skins = Skins;
            if (!skins || skins.skins == null) return;

            int wears = skins.currentSkinIndex;
            // A live prediction outranks the loadout so the Heian skin shows before the commit
            // arrives.
            int wanted = heianPredicted ? SukunaForm.HeianSkin : SukunaForm.LoadoutSkin(body);

            if (applying)
            {
                // Keeps waiting while the skin matches neither the pending target nor the current
                // wish and under 2 unscaled seconds have passed; e.g. an apply started at 5.0 is
                // judged again from 7.0.
                if (wears != applyingTo && wears != wanted && Time.unscaledTime - applyingSince < ApplyTimeout)
                    return;
                applying = false;
            }

            // Reaching the wanted skin clears the try count for later changes.
            if (wears == wanted)
            {
                attempts = 0;
                return;
            }

            // Skips out-of-range indexes, an unknown current skin (-1) and an inactive skin
            // controller.
            if (wanted < 0 || wanted >= skins.skins.Length || wears < 0 || !skins.isActiveAndEnabled)
                return;

            // A new target earns a fresh set of tries.
            if (wanted != attemptTarget)
            {
                attemptTarget = wanted;
                attempts = 0;
            }
            if (attempts >= ApplyAttempts)
            {
                // With three tries spent, the count goes from 3 to 4 while logging, and later
                // frames return silently until the target changes.
                if (attempts == ApplyAttempts)
                {
                    attempts++;
                    GojoSatoruMod.Plugin.Log?.LogWarning(
                        $"sukuna form: re-skin abandoned player={Who()} wears={SkinName(skins, wears)} " +
                        $"wanted={SkinName(skins, wanted)} tries={ApplyAttempts}");
                }
                return;
            }

            attempts++;
            applying = true;
            applyingSince = Time.unscaledTime;
            applyingTo = wanted;
            GojoSatoruMod.Plugin.Log?.LogInfo(
                $"sukuna form: re-skin player={Who()} from={SkinName(skins, wears)} " +
                $"to={SkinName(skins, wanted)} predicted={heianPredicted} try={attempts}");
            // The coroutine runs on this component; the loaded assets are held until the next
            // scene load.
            StartCoroutine(skins.ApplySkinAsync(
                wanted,
                AsyncReferenceHandleUnloadType.AtNextSceneLoad));
        }

        private void HangShadows()
        {
            var thwoomLyMan = SukunaForm.TenShadowsDef;
            var special = body.skillLocator ? body.skillLocator.special : null;
            // A Replacement-priority override already on special means another skill owns the
            // slot, and ten shadows stays off.
            bool ours = special && special.HasSkillOverrideOfPriority(GenericSkill.SkillOverridePriority.Replacement);
            bool wants = form == SukunaFormKind.Meguna && !heianPredicted
                         && !ours && thwoomLyMan && special;
            // Logs the yield once for the life of the controller.
            if (ours && form == SukunaFormKind.Meguna && !loggedYield)
            {
                loggedYield = true;
                GojoSatoruMod.Plugin.Log?.LogInfo(
                    $"sukuna form: ten shadows yields to a replacement on special player={Who()} " +
                    $"skill={(special.skillDef ? special.skillDef.skillName : "none")}");
            }
            if (wants && !overriding)
            {
                // Slot and skill are remembered so ReleaseShadows unsets exactly what was set,
                // even if the locator's special changes later.
                special.SetSkillOverride(this, thwoomLyMan, GenericSkill.SkillOverridePriority.Contextual);
                overriding = true;
                overriddenSlot = special;
                overriddenDef = thwoomLyMan;
                if (!loggedOverrideSet)
                {
                    loggedOverrideSet = true;
                    GojoSatoruMod.Plugin.Log?.LogInfo(
                        $"sukuna form: ten shadows set on special player={Who()}");
                }
            }
            else if (!wants && overriding)
            {
                ReleaseShadows();
            }
        }

        private void ReleaseShadows()
        {
            // Safe to call repeatedly; only an active override is undone.
            if (!overriding) return;
            overriding = false;
            if (overriddenSlot && overriddenDef)
                overriddenSlot.UnsetSkillOverride(this, overriddenDef, GenericSkill.SkillOverridePriority.Contextual);
            overriddenSlot = null;
            overriddenDef = null;
            if (!loggedOverrideUnset)
            {
                loggedOverrideUnset = true;
                GojoSatoruMod.Plugin.Log?.LogInfo(
                    $"sukuna form: ten shadows unset player={Who()} form={form}");
            }
        }

        private void ReadOwnerKey()
        {
            // Only the local player's own authoritative body reads the key; anywhere else the hold
            // state is reset.
            if (JujutsuInput.IsBlocked || !body.isPlayerControlled || !Util.HasEffectiveAuthority(gameObject) || !DrivenHere())
            {
                holdStartedAt = -1f;
                holdSpent = false;
                return;
            }

            if (ownerSince < 0f) ownerSince = Time.time;

            // One-time caption, two seconds after the owner is first seen, in Meguna form with the
            // gate open and no prediction pending.
            if (!captionShown &&
                Time.time - ownerSince >= CaptionDelay &&
                form == SukunaFormKind.Meguna && !heianPredicted && SukunaForm.GateOpen)
            {
                captionShown = true;
                captionShownAt = Time.time;
                GojoChantCaption.Show(body,
                    Language.GetStringFormatted("CODEX_SUKUNA_FORM_CAPTION", SukunaForm.KeyLabel),
                    SukunaAssets.Crimson, CaptionHold);
            }
            if (!startCaptionSettled &&
                Time.time - ownerSince >= CaptionDelay &&
                form == SukunaFormKind.Meguna && !heianPredicted)
            {
                ShowStartCaption();
            }

            // Releasing the key, or leaving Meguna form, resets the hold so a new press starts
            // timing again.
            if (form != SukunaFormKind.Meguna || GojoSatoruMod.Content.JujutsuConfig.IncarnationKey == null ||
                !JujutsuInput.GetKey(GojoSatoruMod.Content.JujutsuConfig.IncarnationKey))
            {
                holdStartedAt = -1f;
                holdSpent = false;
                return;
            }
            if (holdSpent) return;

            if (holdStartedAt < 0f) holdStartedAt = Time.unscaledTime;
            // The key must be held 0.6 unscaled seconds; a press at 10.0 fires on the first frame
            // at or after 10.6.
            if (Time.unscaledTime - holdStartedAt < 0.6f) return;

            string refusal = Refusal();
            if (refusal != null)
            {
                // Refusals repeat every frame while held, so logging is capped at one per
                // RefusalLogInterval.
                if (Time.unscaledTime - refusalLoggedAt >= RefusalLogInterval)
                {
                    refusalLoggedAt = Time.unscaledTime;
                    GojoSatoruMod.Plugin.Log?.LogInfo(
                        $"sukuna form: hold refused reason={refusal} {RefusalDetail(refusal)}");
                }
                return;
            }

            // Marked spent before queuing, so one hold queues at most once even if queuing fails;
            // the key must be released to try again.
            holdSpent = true;
            bool queued = bodyMachine.SetInterruptState(
                new SukunaIncarnationState(), InterruptPriority.PrioritySkill);
            GojoSatoruMod.Plugin.Log?.LogInfo(
                $"sukuna form: hold accepted player={Who()} queued={queued}");

            if (queued)
            {
                // && binds tighter than ||, so the caption is dismissed if either caption is still
                // inside its display window.
                if (captionShown && Time.time - captionShownAt < CaptionHold ||
                    Time.time - startCaptionShownAt < StartCaptionHold)
                    GojoChantCaption.Dismiss(body);
                // Settling both captions keeps them from appearing after incarnation has begun.
                captionShown = true;
                startCaptionSettled = true;
            }
        }

        private void ShowStartCaption()
        {
            // With no master, or one already captioned, the start caption is settled without being
            // shown.
            var master = body.master;
            if (!master || startCaptioned.Contains(master))
            {
                startCaptionSettled = true;
                return;
            }
            // With the gate open the start caption is skipped and the master is still recorded.
            if (SukunaForm.GateOpen)
            {
                startCaptioned.Add(master);
                startCaptionSettled = true;
                return;
            }
            var caption = FollowingCaption();
            // Without a HUD caption for this body, or while one is drawing, nothing is settled, so
            // the next frame tries again.
            if (!caption) return;
            if (caption.Drawn) return;
            startCaptioned.Add(master);
            startCaptionSettled = true;
            startCaptionShownAt = Time.time;
            GojoChantCaption.Show(body,
                Language.GetStringFormatted("CODEX_SUKUNA_FORM_START_CAPTION", SukunaForm.KeyLabel),
                SukunaAssets.Crimson, StartCaptionHold);
            GojoSatoruMod.Plugin.Log?.LogInfo(
                $"sukuna form: start caption shown player={Who()} key={SukunaForm.KeyLabel}");
        }

        /// <summary>
        /// Returns the caption of the first HUD that targets this body, or null if none does.
        /// </summary>
        private GojoChantCaption FollowingCaption()
        {
            var huds = HUD.readOnlyInstanceList;
            for (int i = 0; huds != null && i < huds.Count; i++)
            {
                var hud = huds[i];
                if (hud && hud.targetBodyObject == gameObject)
                    return GojoChantCaption.For(hud);
            }
            return null;
        }

        /// <summary>
        /// Console route: skips the gate and the key hold but keeps the other checks; returns a
        /// reason string on failure, null on success.
        /// </summary>
        internal string BeginIncarnationForConsole()
        {
            if (!Util.HasEffectiveAuthority(gameObject)) return "notAuthority";
            if (form != SukunaFormKind.Meguna) return "notMeguna";
            string refusal = Refusal(ignoreGate: true);
            if (refusal != null) return refusal;
            holdSpent = true;
            bool queued = bodyMachine.SetInterruptState(
                new SukunaIncarnationState(), InterruptPriority.PrioritySkill);
            GojoSatoruMod.Plugin.Log?.LogInfo(
                $"sukuna form: console beat player={Who()} queued={queued}");
            if (!queued) return "notQueued";
            if (captionShown && Time.time - captionShownAt < CaptionHold ||
                Time.time - startCaptionShownAt < StartCaptionHold)
                GojoChantCaption.Dismiss(body);
            captionShown = true;
            startCaptionSettled = true;
            return null;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned; both state machines are
        /// looked up lazily by name and cached.
        /// </summary>
        private string Refusal(bool ignoreGate = false)
        {
            if (heianPredicted) return "changing";
            if (!ignoreGate && !SukunaForm.GateOpen) return "gateClosed";
            if (body.healthComponent == null || !body.healthComponent.alive) return "dead";
            if (bodyMachine == null)
                bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (weaponMachine == null)
                weaponMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            if (bodyMachine == null) return "noBodyMachine";
            // Checks against Skill priority while the queue call uses PrioritySkill.
            if (!bodyMachine.CanInterruptState(InterruptPriority.Skill))
                return "bodyBusy";
            if (weaponMachine != null && (!weaponMachine.IsInMainState() || weaponMachine.HasPendingState()))
                return "weaponBusy";
            return null;
        }

        /// <summary>
        /// Extra log text for a refusal; infinite tower runs and other runs get different text, and
        /// reasons without detail get an empty string.
        /// </summary>
        private string RefusalDetail(string refusal)
        {
            switch (refusal)
            {
                case "gateClosed":
                    var run = Run.instance;
                    var tower = run as InfiniteTowerRun;
                    return tower != null
                        ? $"waveIndex={tower.waveIndex} opensAt={10} finished"
                        : $"cleared={(run ? run.stageClearCount : 0)}/{2} " +
                          $"opensOnStage={3}";
                case "bodyBusy":
                    return "state=" + StateName(bodyMachine);
                case "weaponBusy":
                    return "state=" + StateName(weaponMachine);
                default:
                    return string.Empty;
            }
        }

        private static string StateName(EntityStateMachine machine)
        {
            // Gives "none" when there is no machine or no current state.
            return machine != null && machine.state != null
                ? machine.state.GetType().Name
                : "none";
        }

        /// <summary>
        /// True only when the body's master has a player controller whose network user is the local
        /// player.
        /// </summary>
        private bool DrivenHere()
        {
            var master = body.master;
            var controller = master ? master.playerCharacterMasterController : null;
            var user = controller ? controller.networkUser : null;
            return user && user.isLocalPlayer;
        }

        private string Who()
        {
            var master = body ? body.master : null;
            if (!master) return "unresolved";
            return Util.GetBestMasterName(master);
        }

        private static string SkinName(ModelSkinController controller, int index)
        {
            // Falls back to the raw index when it is out of range or the skin def is missing.
            var def = index >= 0 && index < controller.skins.Length ? controller.skins[index] : null;
            return def ? def.name : index.ToString();
        }
    }
}
