using System.Collections.Generic;
using GojoSatoruMod.Content;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components;

/// <summary>
/// A fallen vessel player does not stay down while a Sukuna player on the same team is
/// alive, close by and able to pay: two seconds later the vessel is restored at half
/// health and is immune for two more seconds.
/// </summary>
internal static class SukunaVesselVow
{
    internal const float RiseDelay = 2f;
    internal const float RiseHealthFraction = .5f;
    internal const float ImmuneSeconds = 2f;
    internal const float Price = 50f;
    internal const float Range = 60f;

    private const string VesselKey = "Yuji";
    private const string KingKey = "Sukuna";

    private static bool hooked;
    private static bool firstVowLogged;

    /// <summary>
    /// Masters currently going through a TrueKill; those are never revived.
    /// </summary>
    private static readonly HashSet<CharacterMaster> trueKills = new();

    /// <summary>
    /// Safe to call repeatedly. The message type and both hooks are registered only once.
    /// </summary>
    internal static void Initialize()
    {
        if (hooked) return;
        hooked = true;
        NetworkingAPI.RegisterMessageType<SukunaVowMessage>();
        On.RoR2.CharacterMaster.TrueKill_GameObject_GameObject_DamageTypeCombo += MarkTrueKill;
        On.RoR2.CharacterMaster.TryReviveOnBodyDeath += KeepTheVessel;
    }

    private static void MarkTrueKill(
        On.RoR2.CharacterMaster.orig_TrueKill_GameObject_GameObject_DamageTypeCombo orig,
        CharacterMaster self, GameObject killerOverride, GameObject inflictorOverride,
        DamageTypeCombo damageTypeOverride)
    {
        // The master stays in the set only while the original runs. The finally block removes it
        // even if that call throws.
        trueKills.Add(self);
        try { orig(self, killerOverride, inflictorOverride, damageTypeOverride); }
        finally { trueKills.Remove(self); }
    }

    /// <summary>
    /// Any other revive takes precedence; the vow is only tried when none applied.
    /// </summary>
    private static bool KeepTheVessel(
        On.RoR2.CharacterMaster.orig_TryReviveOnBodyDeath orig, CharacterMaster self, CharacterBody body)
    {
        // The original goes first, so any other revive that applies wins and the vow is never
        // paid.
        if (orig(self, body)) return true;
        if (!NetworkServer.active) return false;
        // A failure is logged and reported as no revive, so the death carries on normally.
        try { return TakeTheVow(self, body); }
        catch (System.Exception ex)
        { Plugin.Log?.LogError($"vessel vow: failed {ex}"); return false; }
    }

    private static bool TakeTheVow(CharacterMaster vessel, CharacterBody body)
    {
        if (!vessel || !body || !vessel.playerCharacterMasterController || trueKills.Contains(vessel))
            return false;
        if (JujutsuCharacters.ForBody(body)?.Key != VesselKey) return false;
        var victim = body.healthComponent;
        // Deaths to void or out-of-bounds damage are never kept.
        if (victim && (victim.killingDamageType.damageType & (DamageType.VoidDeath | DamageType.OutOfBounds)) != 0)
            return false;
        if (RunArtifactManager.instance
            && RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.randomSurvivorOnRespawnArtifactDef))
            return false;

        var run = Run.instance;
        if (!run || !body.teamComponent || !vessel.bodyPrefab) return false;
        var stage = run.stageClearCount;
        var king = KingInReach(body.teamComponent.teamIndex, vessel.deathFootPosition, stage);
        if (!king) return false;

        // Paid now, to be handed back if the body can no longer rise.
        SukunaVowLedger.Spend(king.master, stage);
        vessel.gameObject.AddComponent<SukunaVowPending>().Configure(
            vessel, king.master, stage, RiseDelay);

        // Sent with price 0, so clients only play the voice line.
        new SukunaVowMessage(SukunaVowMessage.Cue.Vow, king.netId, king.corePosition, 0f).Send(NetworkDestination.Clients);
        if (!firstVowLogged)
        {
            firstVowLogged = true;
            Plugin.Log?.LogInfo($"vessel vow: {king.GetDisplayName()} keeps " +
                $"{body.GetDisplayName()} stage={stage} price={Price:0} riseIn={RiseDelay:0.#}s");
        }
        else Plugin.Log?.LogInfo($"vessel vow: taken stage={stage} price={Price:0}");
        return true;
    }

    /// <summary>The first living Sukuna player on the team, within range of where the
    /// vessel fell, who has not paid this stage and can afford the price.</summary>
    private static CharacterBody KingInReach(TeamIndex team, Vector3 fall, int stage)
    {
        // Compared squared: 60 m becomes 3600.
        const float maxSq = Range * Range;
        // Iteration order decides which King pays when several qualify.
        foreach (var candidate in PlayerCharacterMasterController.instances)
        {
            var master = candidate ? candidate.master : null;
            var body = master ? master.GetBody() : null;
            if (!body) continue;
            if (JujutsuCharacters.ForBody(body)?.Key != KingKey) continue;
            if (!body.healthComponent || !body.healthComponent.alive) continue;
            if (!body.teamComponent || body.teamComponent.teamIndex != team) continue;
            if ((body.corePosition - fall).sqrMagnitude > maxSq) continue;
            // One vow per King per stage.
            if (SukunaVowLedger.SpentThisStage(master, stage)) continue;
            var cursed = body.GetComponent<CursedEnergyController>();
            // The 0.001 margin lets a bar sitting just under 50 from float error still pay.
            if (!cursed || cursed.Current + .001f < Price) continue;
            return body;
        }
        return null;
    }

    internal static void Speak(SukunaVowMessage.Cue cue, Vector3 at)
    {
        if (cue == SukunaVowMessage.Cue.Vow)
            GojoAssets.PlayAttackSound(GojoAssets.PickVoice(
                SukunaAssets.IdiotSound, SukunaAssets.LaughSound), at, 1f, 0f, KingKey, true);
        else
            GojoAssets.PlayAttackSound(JujutsuCharacters.For(VesselKey)?.SpawnLine?.Invoke(),
                at, 1f, 0f, VesselKey, true);
    }

    /// <summary>
    /// Broadcasts the vow chat line, both names escaped as parameter tokens.
    /// </summary>
    internal static void Announce(CharacterMaster king, CharacterMaster vessel)
    {
        if (!NetworkServer.active) return;
        var chat = new Chat.SimpleChatMessage
        {
            baseToken = "CODEX_SUKUNA_VOW_CHAT",
            paramTokens = new[]
            {
                Util.EscapeRichTextForTextMeshPro(king ? Util.GetBestMasterName(king) : KingKey),
                Util.EscapeRichTextForTextMeshPro(vessel ? Util.GetBestMasterName(vessel) : VesselKey)
            }
        };
        Chat.SendBroadcastChat(chat);
    }
}

/// <summary>
/// Remembers on the King's master the stage his vow was last paid in, so it can be
/// refunded when the rise does not happen.
/// </summary>
internal sealed class SukunaVowLedger : MonoBehaviour
{
    /// <summary>
    /// -1 marks no vow paid on any stage.
    /// </summary>
    private int spentAtStage = -1;

    internal static bool SpentThisStage(CharacterMaster master, int stage)
    {
        var ledger = master ? master.GetComponent<SukunaVowLedger>() : null;
        return ledger && ledger.spentAtStage == stage;
    }

    internal static void Spend(CharacterMaster master, int stage)
    {
        if (!master) return;
        var ledger = master.GetComponent<SukunaVowLedger>();
        if (!ledger) ledger = master.gameObject.AddComponent<SukunaVowLedger>();
        ledger.spentAtStage = stage;
    }

    internal static void Unspend(CharacterMaster master, int stage)
    {
        var ledger = master ? master.GetComponent<SukunaVowLedger>() : null;
        // A record from a different stage is left alone, so a late refund cannot clear a newer
        // payment.
        if (ledger && ledger.spentAtStage == stage) ledger.spentAtStage = -1;
    }
}

/// <summary>On the fallen master: counts down, then rises the vessel.</summary>
internal sealed class SukunaVowPending : MonoBehaviour
{
    private CharacterMaster vessel;
    private CharacterMaster king;
    private int stage;
    private float remaining;

    internal void Configure(CharacterMaster fallen, CharacterMaster payer, int stageClearCount, float delay)
    {
        vessel = fallen;
        king = payer;
        stage = stageClearCount;
        remaining = delay;
    }

    private void FixedUpdate()
    {
        // Stops without rising if authority is lost or the fallen master is gone.
        if (!NetworkServer.active || !vessel) { Destroy(this); return; }
        remaining -= Time.fixedDeltaTime;
        if (remaining > 0f) return;
        try { Rise(); }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogError($"vessel vow: rise failed {ex}");
            GiveUp("exception");
        }
        Destroy(this);
    }

    /// <summary>
    /// The vow is handed back and the vessel stays down for the rest of the stage.
    /// </summary>
    private void GiveUp(string reason)
    {
        var body = vessel ? vessel.GetBody() : null;
        // Nothing is undone if the vessel is already alive.
        if (body && body.healthComponent && body.healthComponent.alive) return;
        if (vessel)
        {
            // Lets the death count toward game over, and keeps the vessel down until the next
            // stage.
            vessel.preventGameOver = false;
            vessel.preventRespawnUntilNextStageServer = true;
        }
        SukunaVowLedger.Unspend(king, stage);
        Plugin.Log?.LogWarning($"vessel vow: rise given up reason={reason} price=0 vow=returned");
    }

    private void Rise()
    {
        var run = Run.instance;
        // A stage change cancels the rise. Because the ledger is keyed by stage, it no longer
        // blocks anything.
        if (!run || run.stageClearCount != stage)
        { Plugin.Log?.LogInfo("vessel vow: rise skipped reason=stageChanged"); return; }
        var body = vessel.GetBody();
        if (body && body.healthComponent && body.healthComponent.alive)
        {
            // Already restored some other way; the vow is returned.
            SukunaVowLedger.Unspend(king, stage);
            Plugin.Log?.LogInfo("vessel vow: rise skipped reason=alreadyUp price=0 vow=returned");
            return;
        }
        if (!vessel.bodyPrefab) { GiveUp("noBodyPrefab"); return; }

        // Where she fell, not where the master happens to be parked.
        var at = vessel.deathFootPosition;
        // Deaths in an unsafe area move to a safe spot nearby. The fall point is kept if none is
        // found.
        if (vessel.killedByUnsafeArea)
            at = TeleportHelper.FindSafeTeleportDestination(at,
                vessel.bodyPrefab.GetComponent<CharacterBody>(), RoR2Application.rng) ?? at;

        var risen = vessel.Respawn(at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), true);
        if (!risen) { Plugin.Log?.LogWarning("vessel vow: respawn returned no body"); GiveUp("noBody"); return; }

        risen.AddTimedBuff(RoR2Content.Buffs.Immune, SukunaVesselVow.ImmuneSeconds);
        // Deferred: the respawn's own full-health pass has not run yet.
        risen.gameObject.AddComponent<SukunaVowRisenHealth>();

        // Every machine on the risen body starts in its main state rather than its initial one.
        foreach (var machine in risen.GetComponents<EntityStateMachine>())
            machine.initialStateType = machine.mainStateType;

        var effect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/HippoRezEffect");
        if (effect) EffectManager.SpawnEffect(effect, new EffectData { origin = at, rotation = risen.transform.rotation }, true);

        var kingBody = king ? king.GetBody() : null;
        // The price travels with this message. An invalid id when the King's body is gone means no
        // client drains anything.
        new SukunaVowMessage(SukunaVowMessage.Cue.Rise,
            kingBody ? kingBody.netId : NetworkInstanceId.Invalid,
            at + Vector3.up, SukunaVesselVow.Price)
            .Send(NetworkDestination.Clients);
        SukunaVesselVow.Announce(king, vessel);
        Plugin.Log?.LogInfo($"vessel vow: risen at={at} health={SukunaVesselVow.RiseHealthFraction:0.##} " +
            $"payer={(kingBody ? "present" : "gone")}");
    }
}

/// <summary>
/// Caps a risen vessel at half health once the respawn's own full-health pass has run.
/// </summary>
internal sealed class SukunaVowRisenHealth : MonoBehaviour
{
    private int ticks;

    private void FixedUpdate()
    {
        if (!NetworkServer.active) { Destroy(this); return; }
        ticks++;
        // The first tick is skipped, so the cap is applied on the second.
        if (ticks < 2) return;   // one full tick, so the respawn's own assignment has landed
        var body = GetComponent<CharacterBody>();
        var health = body ? body.healthComponent : null;
        if (health && health.alive)
            health.Networkhealth = Mathf.Min(health.health,
                body.maxHealth * SukunaVesselVow.RiseHealthFraction);
        Destroy(this);
    }
}
