using System;
using System.Collections.Generic;
using GojoSatoruMod.Content;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// When the vessel player dies and the game would not revive him, a living
    /// king ally within range pays cursed energy so the vessel rises after a
    /// short delay with half health and two seconds of immunity.
    /// </summary>
    internal static class SukunaVesselVow
    {
        /// <summary>
        /// Fixed tuning: price in cursed energy, range in world units, delay and immunity in
        /// seconds.
        /// </summary>
        internal const float RiseDelay = 2.0f;
        internal const float RiseHealthFraction = 0.5f;
        internal const float ImmuneSeconds = 2.0f;
        internal const float Price = 50f;
        internal const float Range = 60f;

        private const string VesselKey = "Yuji";
        private const string KingKey = "Sukuna";

        /// <summary>
        /// Masters in the middle of a TrueKill call; these are left down and never raised by the
        /// vow.
        /// </summary>
        private static readonly HashSet<CharacterMaster> trueKills =
            new HashSet<CharacterMaster>();
        private static bool hooked;
        private static bool firstVowLogged;

        internal static void Initialize()
        {
            if (hooked) return;
            hooked = true;

            NetworkingAPI.RegisterMessageType<SukunaVowMessage>();

            // Masters killed through TrueKill are marked while the call runs,
            // so the vow leaves them down.
            On.RoR2.CharacterMaster.TrueKill_GameObject_GameObject_DamageTypeCombo +=
                MarkTrueKill;
            On.RoR2.CharacterMaster.TryReviveOnBodyDeath += KeepTheVessel;
        }

        private static void MarkTrueKill(
            On.RoR2.CharacterMaster.orig_TrueKill_GameObject_GameObject_DamageTypeCombo
                orig, CharacterMaster self, GameObject killerOverride,
            GameObject inflictorOverride, DamageTypeCombo damageTypeOverride)
        {
            trueKills.Add(self);
            // The finally block clears the mark even when the original call throws, so a master is
            // never left flagged.
            try { orig(self, killerOverride, inflictorOverride, damageTypeOverride); }
            finally { trueKills.Remove(self); }
        }

        private static bool KeepTheVessel(
            On.RoR2.CharacterMaster.orig_TryReviveOnBodyDeath orig,
            CharacterMaster self, CharacterBody body)
        {
            // The game's own revive, such as from an item, is tried first; the vow is only a
            // fallback.
            if (orig(self, body)) return true;
            // Only the server decides revives; clients always get false.
            if (!NetworkServer.active) return false;
            try { return TakeTheVow(self, body); }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("vessel vow: failed " + ex);
                return false;
            }
        }

        private static bool TakeTheVow(CharacterMaster vessel, CharacterBody body)
        {
            if (!vessel || !body || !vessel.playerCharacterMasterController ||
                trueKills.Contains(vessel) ||
                JujutsuCharacters.ForBody(body)?.Key != VesselKey)
                return false;

            // Void deaths and falling out of bounds stay final.
            HealthComponent health = body.healthComponent;
            if (health && (health.killingDamageType.damageType & (DamageType.VoidDeath | DamageType.OutOfBounds)) != 0)
                return false;

            // The random-survivor-on-respawn artifact keeps its own rules.
            if (RunArtifactManager.instance && RunArtifactManager.instance
                .IsArtifactEnabled(RoR2Content.Artifacts.randomSurvivorOnRespawnArtifactDef))
                return false;

            Run run = Run.instance;
            if (!run || !body.teamComponent || !vessel.bodyPrefab) return false;
            int stage = run.stageClearCount;

            CharacterBody king = KingInReach(body.teamComponent.teamIndex,
                vessel.deathFootPosition, stage);
            if (!king) return false;

            // The price is recorded per stage here; the pending rise can hand it back through
            // Unspend.
            SukunaVowLedger.Spend(king.master, stage);
            vessel.gameObject.AddComponent<SukunaVowPending>()
                .Configure(vessel, king.master, stage, RiseDelay);
            new SukunaVowMessage(SukunaVowMessage.Cue.KingProtest, king.netId,
                king.corePosition, 0f).Send(NetworkDestination.Clients);

            if (!firstVowLogged)
            {
                firstVowLogged = true;
                Plugin.Log?.LogInfo("vessel vow: " + king.GetDisplayName() +
                    " keeps " + body.GetDisplayName() + " stage=" + stage +
                    " price=" + Price.ToString("0") +
                    " riseIn=" + RiseDelay.ToString("0.#") + "s");
            }
            else
            {
                Plugin.Log?.LogInfo("vessel vow: taken stage=" + stage +
                    " price=" + Price.ToString("0"));
            }
            return true;
        }

        private static CharacterBody KingInReach(TeamIndex team,
            Vector3 fall, int stage)
        {
            // Squared distance avoids a square root: a 60 range compares against 3600.
            const float rangeSqr = Range * Range;
            // The first king who meets every check and can pay wins; the 0.001 absorbs float error
            // when energy sits exactly at the price.
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = player ? player.master : null;
                CharacterBody body = master ? master.GetBody() : null;
                if (!body || JujutsuCharacters.ForBody(body)?.Key != KingKey ||
                    !body.healthComponent || !body.healthComponent.alive ||
                    !body.teamComponent || body.teamComponent.teamIndex != team ||
                    (body.corePosition - fall).sqrMagnitude > rangeSqr ||
                    SukunaVowLedger.SpentThisStage(master, stage))
                    continue;

                CursedEnergyController energy = body.GetComponent<CursedEnergyController>();
                if (energy && energy.Current + 0.001f >= Price) return body;
            }
            return null;
        }

        internal static void Speak(
            SukunaVowMessage.Cue cue, Vector3 at)
        {
            if (cue == SukunaVowMessage.Cue.KingProtest)
            {
                GojoAssets.PlayAttackSound(GojoAssets.PickVoice(
                    SukunaAssets.IdiotSound,
                    SukunaAssets.LaughSound),
                    at, 1f, attackerKey: KingKey,
                    announce: true);
                return;
            }
            GojoAssets.PlayAttackSound(JujutsuCharacters.For(VesselKey)?.SpawnLine?.Invoke(),
                at, 1f, attackerKey: VesselKey, announce: true);
        }

        internal static void Announce(CharacterMaster king, CharacterMaster vessel)
        {
            if (!NetworkServer.active) return;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = "CODEX_SUKUNA_VOW_CHAT",
                paramTokens = new[]
                {
                    Util.EscapeRichTextForTextMeshPro(king ? Util.GetBestMasterName(king) : KingKey),
                    Util.EscapeRichTextForTextMeshPro(vessel ? Util.GetBestMasterName(vessel) : VesselKey)
                }
            });
        }
    }

    /// <summary>
    /// Remembers the stage in which a king last paid, so he pays at most once
    /// per stage; a returned vow clears it.
    /// </summary>
    internal sealed class SukunaVowLedger : MonoBehaviour
    {
        /// <summary>
        /// -1 never equals a stage clear count, so a fresh ledger has not been spent.
        /// </summary>
        private int spentAtStage = -1;

        internal static bool SpentThisStage(CharacterMaster master, int stage)
        {
            SukunaVowLedger ledger = master
                ? master.GetComponent<SukunaVowLedger>() : null;
            return ledger && ledger.spentAtStage == stage;
        }

        internal static void Spend(CharacterMaster master, int stage)
        {
            if (!master) return;
            SukunaVowLedger ledger = master.GetComponent<SukunaVowLedger>();
            if (!ledger) ledger = master.gameObject.AddComponent<SukunaVowLedger>();
            ledger.spentAtStage = stage;
        }

        internal static void Unspend(CharacterMaster master, int stage)
        {
            SukunaVowLedger ledger = master
                ? master.GetComponent<SukunaVowLedger>() : null;
            // Cleared only when the recorded stage matches, so a refund from an old stage cannot
            // wipe a later payment.
            if (ledger && ledger.spentAtStage == stage)
                ledger.spentAtStage = -1;
        }
    }

    /// <summary>
    /// Sits on the fallen vessel's master and raises him once the delay has
    /// run out.
    /// </summary>
    internal sealed class SukunaVowPending : MonoBehaviour
    {
        private CharacterMaster vessel;
        private CharacterMaster king;
        private int stage;
        private float remaining;

        internal void Configure(CharacterMaster fallen, CharacterMaster payer,
            int stageClearCount, float delay)
        {
            vessel = fallen;
            king = payer;
            stage = stageClearCount;
            remaining = delay;
        }

        private void FixedUpdate()
        {
            // If the vessel's master is gone, the pending rise is dropped without a refund.
            if (!NetworkServer.active || !vessel) { Destroy(this); return; }

            remaining -= Time.fixedDeltaTime;
            if (remaining > 0f) return;

            try { Rise(); }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("vessel vow: rise failed " + ex);
                GiveUp("exception");
            }
            // Runs once whether Rise worked, skipped or threw, so the rise is never tried twice.
            Destroy(this);
        }

        /// <summary>
        /// Unless the vessel is already alive, leaves him down until the next
        /// stage and returns the price to the king.
        /// </summary>
        private void GiveUp(string reason)
        {
            CharacterBody body = vessel ? vessel.GetBody() : null;
            // A living body means he is already up, so nothing is taken back.
            if (body && body.healthComponent && body.healthComponent.alive) return;
            if (vessel)
            {
                // Allows the game to end on his death and keeps him down until the next stage.
                vessel.preventGameOver = false;
                vessel.preventRespawnUntilNextStageServer = true;
            }
            SukunaVowLedger.Unspend(king, stage);
            Plugin.Log?.LogWarning("vessel vow: rise given up reason=" + reason +
                " price=0 vow=returned");
        }

        private void Rise()
        {
            Run run = Run.instance;
            // A rise that comes due after the stage changed is skipped, and the price is not
            // returned.
            if (!run || run.stageClearCount != stage)
            {
                Plugin.Log?.LogInfo("vessel vow: rise skipped reason=stageChanged");
                return;
            }

            CharacterBody existing = vessel.GetBody();
            if (existing && existing.healthComponent && existing.healthComponent.alive)
            {
                SukunaVowLedger.Unspend(king, stage);
                Plugin.Log?.LogInfo("vessel vow: rise skipped reason=alreadyUp" +
                    " price=0 vow=returned");
                return;
            }

            if (!vessel.bodyPrefab) { GiveUp("noBodyPrefab"); return; }

            Vector3 at = vessel.deathFootPosition;
            // After dying in an unsafe area he rises at a safe spot nearby if one is found, or
            // else at the death position.
            if (vessel.killedByUnsafeArea)
                at = TeleportHelper.FindSafeTeleportDestination(
                    at, vessel.bodyPrefab.GetComponent<CharacterBody>(),
                    RoR2Application.rng) ?? at;

            CharacterBody body = vessel.Respawn(at,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), true);
            if (!body) { Plugin.Log?.LogWarning("vessel vow: respawn returned no body"); GiveUp("noBody"); return; }

            // Two seconds of immunity after the rise.
            body.AddTimedBuff(RoR2Content.Buffs.Immune, ImmuneSeconds);

            // The body starts at full health; the cut to the rise fraction
            // follows a couple of ticks later.
            body.gameObject.AddComponent<SukunaVowRisenHealth>();

            // Start each state machine in its main state rather than a spawn state.
            foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>())
                machine.initialStateType = machine.mainStateType;

            GameObject effect = LegacyResourcesAPI.Load<GameObject>(
                "Prefabs/Effects/HippoRezEffect");
            if (effect) EffectManager.SpawnEffect(effect, new EffectData
            {
                origin = at, rotation = body.transform.rotation
            }, true);

            CharacterBody payer = king ? king.GetBody() : null;
            new SukunaVowMessage(SukunaVowMessage.Cue.VesselRises,
                payer ? payer.netId : NetworkInstanceId.Invalid,
                at + Vector3.up, 50f).Send(NetworkDestination.Clients);
            SukunaVesselVow.Announce(king, vessel);
            Plugin.Log?.LogInfo("vessel vow: risen at=" + at +
                " health=" + RiseHealthFraction.ToString("0.##") +
                " payer=" + (payer ? "present" : "gone"));
        }
    }

    /// <summary>
    /// Two FixedUpdates after the rise, caps the risen body's health at the
    /// rise fraction of its maximum.
    /// </summary>
    internal sealed class SukunaVowRisenHealth : MonoBehaviour
    {
        private int ticks;

        private void FixedUpdate()
        {
            if (!NetworkServer.active) { Destroy(this); return; }
            // Waits two ticks so the cut lands after the respawned body has set its starting
            // health.
            if (++ticks < 2) return;

            CharacterBody body = GetComponent<CharacterBody>();
            HealthComponent health = body ? body.healthComponent : null;
            // Min never raises health: a body already below half stays where it is.
            if (health && health.alive)
                health.Networkhealth = Mathf.Min(
                    health.health, body.maxHealth *
                    SukunaVesselVow.RiseHealthFraction);
            Destroy(this);
        }
    }
}
