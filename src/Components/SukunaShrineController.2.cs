using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
namespace GojoSatoruMod.Components {
/// <summary>
/// Timed battle field that slashes every enemy inside its radius each cleave; damage and procs are
/// scaled per cleave so the per-second rate does not depend on how often cleaves fire.
/// </summary>
internal sealed class SukunaShrineController : MonoBehaviour, IDomainClosable, IDomainGrowable {
    internal const float Radius = 35f;
    internal const float Duration = 12f;
    internal const float ShrineContactWeight = 0.11f;

    const float NominalHz = 60f;
    internal const float DamageRatePerSecond = 3.75f;
    const float ProcRatePerSecond = 1.5f;
    const int MinimumScanFrames = 6;

    /// <summary>
    /// Per-rank tables indexed 0..5; all eight must keep the same length because every lookup uses
    /// the clamped cadence rank.
    /// </summary>
    static readonly int[] CleaveFrames = { 12, 10, 8, 5, 4, 4 };
    static readonly int[] DrawnCutsAt = { 6, 5, 5, 3, 3, 3 };
    static readonly float[] CutWidthAt = { 0.15f, 0.13f, 0.088f, 0.08f, 0.072f, 0.064f };
    static readonly float[] AngleStepAt = { 47f, 43f, 37f, 31f, 29f, 23f };
    static readonly int[] AmbientFramesAt = { 9, 8, 7, 6, 5, 5 };
    static readonly int[] AmbientCountAt = { 4, 4, 4, 3, 3, 3 };
    static readonly int[] AmbientNearAt = { 0, 1, 1, 2, 2, 3 };
    static readonly int[] ContactEveryAt = { 2, 2, 3, 5, 6, 6 };

    readonly HashSet<HealthComponent> scanned = new HashSet<HealthComponent>();
    readonly List<HealthComponent> caught = new List<HealthComponent>();
    readonly DomainSustain sustain = new DomainSustain();
    CharacterBody body;
    GenericSkill domainSkill;
    RuntimeMalevolentShrineVisual visual;
    float scale = 1f;
    Vector3 center;
    DomainRegistry.Room registryRoom;
    float damageStat;
    float remaining;
    float themeDelay;
    bool themePending;
    int slashSequence;

    bool themeTaken;
    internal float CurrentRadius => Radius * scale;
    float ceilingLifetime;

    float entryCost;

    float stoodSeconds;

    int shrineRank;
    int cadenceRank;
    int framesPerCleave = 12;
    int cleaveFrames;
    int ambientFrames;
    int framesSinceScan;
    int scanEvery = 12;
    int drawCursor;
    int drawnCuts = 6;
    int ambientEvery = 9;
    int ambientCount = 4;
    int ambientNear;
    int contactEvery = 2;
    float cutWidth = 0.15f;
    float parity = 1f;

    /// <summary>
    /// Rank is clamped to 0..5; at rank 0, 60 / 12 gives 5 cleaves per second, at rank 5, 60 / 4
    /// gives 15.
    /// </summary>
    internal static float CleavesPerSecondAt(int rank) =>
        NominalHz / CleaveFrames[Mathf.Clamp(rank, 0, 5)];
    /// <summary>
    /// Rank 0 gives 12 s × 5/s = 60 cuts over the base duration.
    /// </summary>
    internal static int CutsPerDomainAt(int rank) =>
        Mathf.RoundToInt(Duration * CleavesPerSecondAt(rank));

    internal static int DeepestCadenceRank() =>
        Mathf.Clamp(GojoSatoruMod.Content.JujutsuConfig.ShrineCadenceCeiling.Value, 0, 5);

    internal bool IsActive => DomainStanding;
    public bool DomainStanding => remaining > 0f || sustain.Active;
    public float DomainStoodSeconds => stoodSeconds;
    public bool DomainOnPaidTime => remaining > 0f;
    public bool DomainExtended => sustain.Wanted;

    public void AcceptDomainPress(DomainPress reason) {
        // Planned expiry is handled by the timer itself, and presses after the field has fallen
        // are ignored.
        if (reason == DomainPress.PlannedExpiry || !DomainStanding) return;
        if (sustain.AcceptPress(reason)) return;
        // A refund is paid only while paid time is left and only by the authoritative instance, so
        // it is paid once rather than on every client.
        if (reason == DomainPress.Cleave && remaining > 0f && Util.HasEffectiveAuthority(gameObject))
            DomainDisengage.PayRefund(body, entryCost, remaining, Duration);
        Close();
    }

    internal Vector3 Center => center;
    internal float RemainingSeconds =>
        sustain.Active ? sustain.Remaining : Mathf.Max(0f, remaining);
    internal float RentPerSecond => sustain.LiveRent;

    void Awake() { body = GetComponent<CharacterBody>(); }

    /// <summary>
    /// Zeroing the side skill's stopwatch each tick keeps its cooldown from running while the field
    /// stands.
    /// </summary>
    void HoldCooldown() {
        GenericSkill side = Slot();
        if (side) side.rechargeStopwatch = 0f;
    }

    GenericSkill Slot() {
        if (!domainSkill)
            domainSkill = GetComponent<SukunaSideSkillController>()?.DomainSkill;
        return domainSkill;
    }

    internal void Raise(Vector3 worldCenter, Vector3 facing) {
        if (visual) Destroy(visual.gameObject);
        // Depth is the difficulty scaling; rank then picks the cadence and density row.
        shrineRank = DomainDepth.ShrineRankOf(DomainDepth.Parity(body));
        ResolveCadence();
        ceilingLifetime = DomainSustain.CeilingLifetime(Duration, Util.HasEffectiveAuthority(gameObject));
        visual = SukunaShrineVisuals.CreateShrine(worldCenter, facing, Radius, ceilingLifetime, shrineRank);
        JujutsuFxShake.Domain(worldCenter, Radius);
    }

    void ResolveCadence() {
        // Cadence can be capped below the shrine rank by the configured ceiling.
        cadenceRank = Mathf.Clamp(shrineRank, 0, DeepestCadenceRank());
        framesPerCleave = CleaveFrames[cadenceRank];
        cleaveFrames = 0;
        ambientFrames = 0;
        drawCursor = 0;
        // Scans never run more often than every 6 frames, even when cleaves come every 4.
        scanEvery = Mathf.Max(framesPerCleave, MinimumScanFrames);
        // Starting at scanEvery forces a fresh scan on the first cleave.
        framesSinceScan = scanEvery;
        scanned.Clear();
        caught.Clear();
        // Density is clamped to 0.25..1 and only thins the visuals; at rank 0 with 0.5, 6 drawn
        // cuts become 3.
        float density = Mathf.Clamp(GojoSatoruMod.Content.JujutsuConfig.ShrineCutDensity.Value, 0.25f, 1f);
        drawnCuts = Mathf.Max(1, Mathf.RoundToInt(DrawnCutsAt[cadenceRank] * density));
        ambientCount = Mathf.Max(1, Mathf.RoundToInt(AmbientCountAt[cadenceRank] * density));
        ambientNear = Mathf.Min(AmbientNearAt[cadenceRank], ambientCount);
        ambientEvery = AmbientFramesAt[cadenceRank];
        contactEvery = ContactEveryAt[cadenceRank];
        cutWidth = CutWidthAt[cadenceRank];
        angleStep = AngleStepAt[cadenceRank];
        // Rank 0 gives 12/60 × 1.5 = 0.3 s, the upper clamp.
        cutLifetime = Mathf.Clamp(framesPerCleave / NominalHz * ProcRatePerSecond, 0.12f, 0.30f);
    }

    internal void CancelRaise() {
        // Only a preview that was raised but never activated is torn down here.
        if (DomainStanding || !visual) return;
        Destroy(visual.gameObject);
        visual = null;
    }

    internal void Activate(Vector3 worldCenter, Vector3 facing, float ownerDamageStat) {
        center = worldCenter;
        damageStat = ownerDamageStat;
        remaining = Duration;
        slashSequence = 0;
        stoodSeconds = 0f;
        sustain.Stop();
        bool authored = Util.HasEffectiveAuthority(gameObject);
        // Only the authority records an entry cost, so refunds elsewhere come to zero.
        entryCost = authored ? DomainDisengage.EntryCost(GetComponent<CursedEnergyController>(), Slot()) : 0f;
        parity = DomainDepth.Parity(body);
        DomainDepth.ReportOnce(body);
        themeDelay = 0f;
        themePending = GojoSatoruMod.Content.DomainMusic.Open(this, center, Radius);
        themeTaken = themePending;
        // Activation without a prior Raise still builds the visual and cadence.
        if (!visual) {
            shrineRank = DomainDepth.ShrineRankOf(DomainDepth.Parity(body));
            ResolveCadence();
            ceilingLifetime = DomainSustain.CeilingLifetime(Duration, authored);
            visual = SukunaShrineVisuals.CreateShrine(center, facing, Radius, ceilingLifetime, shrineRank);
        }
        // Extension time is whatever the ceiling lifetime allows beyond the base duration.
        sustain.Arm(ceilingLifetime - Duration);
        visual.Seal();
        JujutsuFxShake.Domain(center, Radius);
        ReportLedger();
        scale = 1f;
        grewReported = false;
        registryRoom = DomainRegistry.Open(this, body, () => center, () => CurrentRadius, mineOnly: true,
            wallEnabled: false, tether: GojoSatoruMod.Content.SukunaAssets.Crimson);
    }

    bool grewReported;
    float cutLifetime = 0.3f;
    float angleStep = 47f;
    public void DomainGrow(float newScale) {
        // Growth only ever enlarges; smaller or equal scales are ignored.
        if (newScale <= scale || !DomainStanding) return;
        scale = newScale;
        if (visual) visual.Grow(CurrentRadius);
        // Forcing a rescan picks up enemies inside the larger radius on the next cleave.
        framesSinceScan = scanEvery;
        if (!grewReported) {
            grewReported = true;
            Plugin.Log?.LogInfo("domain pooling: Malevolent Shrine grew scale=" + scale.ToString("0.00", CultureInfo.InvariantCulture)
                + " radius=" + CurrentRadius.ToString("0.0", CultureInfo.InvariantCulture)
                + " stood=" + stoodSeconds.ToString("0.00", CultureInfo.InvariantCulture) + "s walls=false");
        }
    }

    void ReportLedger() {
        float damageStat = LiveDamage();
        Plugin.Log.LogInfo("shrine: sealed stage=" + (Run.instance ? Run.instance.stageClearCount : 0).ToString()
            + $" ambientLevel={(Run.instance ? Run.instance.ambientLevel : 1f):0.0}"
            + $" casterLevel={(body ? body.level : 1f):0.0}"
            + $" parity={parity:0.00} rank={shrineRank}"
            + $" cadence={CleavesPerSecondAt(cadenceRank):0.##}/s"
            + $" cuts={CutsPerDomainAt(cadenceRank)}"
            + $" framesApart={framesPerCleave}"
            + $" damagePerCut={DamageRatePerSecond * parity * framesPerCleave / NominalHz:0.00}"
            + $" procPerCut={ProcRatePerSecond * framesPerCleave / NominalHz:0.00}"
            + $" damageStat={damageStat:0.0}"
            + $" perSecond={DamageRatePerSecond * parity:0.00}"
            + $" total={damageStat * DamageRatePerSecond * parity * Duration:0}"
            + $" duration={Duration:0}s");
    }

    void FixedUpdate() {
        // Ticks only while paid time remains or an extension is running.
        if (!DomainStanding) return;
        HoldCooldown();
        stoodSeconds += Time.fixedDeltaTime;
        if (remaining > 0f) remaining -= Time.fixedDeltaTime;

        if (themePending) {
            themeDelay -= Time.fixedDeltaTime;
            if (themeDelay <= 0f) {
                themePending = false;
                GojoSatoruMod.Content.DomainMusic.PlayTheme(GojoSatoruMod.Content.SukunaAssets.DomainTheme,
                    GojoSatoruMod.Content.DomainMusic.ThemeVolume);
            }
        }

        framesSinceScan++;
        // Ambient slashes are cosmetic and run on their own counter, independent of cleaves.
        if (++ambientFrames >= ambientEvery) { ambientFrames = 0; ShowAmbientSlashes(); }
        if (++cleaveFrames >= framesPerCleave) {
            cleaveFrames = 0;
            slashSequence++;
            // Passing the elapsed span keeps damage per second constant across cadences.
            Cleave(framesPerCleave * Time.fixedDeltaTime);
        }

        if (sustain.Active) {
            if (themeTaken)
                GojoSatoruMod.Content.DomainMusic.KeepTheme(GojoSatoruMod.Content.SukunaAssets.DomainTheme,
                    GojoSatoruMod.Content.DomainMusic.ThemeVolume);
            switch (sustain.Tick(Time.fixedDeltaTime, GetComponent<CursedEnergyController>(), Util.HasEffectiveAuthority(gameObject))) {
                case DomainSustainStep.RentUnpaid:
                    Plugin.Log.LogInfo("shrine: ran dry " + $"sustained={sustain.Sustained:0.00}s");
                    DomainDisengage.Announce(gameObject, DomainPress.Expired);
                    Close();
                    break;
                // Every instance closes at the lifetime cap, but only the authority announces it.
                case DomainSustainStep.WallLifetime:
                    if (Util.HasEffectiveAuthority(gameObject)) {
                        Plugin.Log.LogInfo("shrine: wall lifetime reached " +
                                           $"sustained={sustain.Sustained:0.00}s");
                        DomainDisengage.Announce(gameObject, DomainPress.Expired);
                    }
                    Close();
                    break;
            }
        } else if (remaining <= 0f && !BeginSustain()) {
            if (Util.HasEffectiveAuthority(gameObject)) DomainDisengage.Announce(gameObject, DomainPress.Expired);
            Close();
        }
    }

    bool BeginSustain() {
        // A dead or missing caster cannot extend the field.
        if (!body || !body.healthComponent || !body.healthComponent.alive) return false;
        return sustain.Begin(Duration, DomainSustain.UpkeepFor(Duration), Util.HasEffectiveAuthority(gameObject));
    }

    internal void Close() { Close(true); }

    /// <summary>
    /// Dissolve plays the dismiss effect; false destroys the visual at once.
    /// </summary>
    void Close(bool dissolve) {
        DomainRegistry.Close(this);
        registryRoom = null;
        themePending = false;
        themeTaken = false;
        remaining = 0f;
        sustain.Stop();
        GojoSatoruMod.Content.DomainMusic.Stop(this);
        if (visual) {
            if (dissolve) visual.Dismiss(); else Destroy(visual.gameObject);
            visual = null;
        }
    }

    /// <summary>
    /// Disabling closes without dissolve, so nothing outlives the component.
    /// </summary>
    void OnDisable() {
        if (DomainStanding) Plugin.Log.LogInfo("shrine: ended early " +
             $"left={RemainingSeconds:0.00}s" + (sustain.Active ? " phase=sustain" : string.Empty) +
             $" cause=component_disabled"); Close(false);
    }

    void Cleave(float seconds) {
        if (framesSinceScan >= scanEvery) {
            Scan();
            // Only the server reports whether an enemy is inside.
            if (registryRoom != null && NetworkServer.active) registryRoom.EnemyInside = caught.Count > 0;
        }

        int drawn = Mathf.Min(caught.Count, drawnCuts);
        for (int n = 0; n < drawn; n++)
            DrawCut(caught[(drawCursor + n) % caught.Count], n + 1);
        if (caught.Count > 0) drawCursor = (drawCursor + drawn) % caught.Count;

        // Visuals run everywhere; damage is applied only on the server.
        if (!NetworkServer.active) return;

        // Rank 0 gives 3.75 × parity × 0.2 s of base damage per cut.
        float damage = LiveDamage() * parity * DamageRatePerSecond * seconds;
        float procs = ProcRatePerSecond * seconds;
        bool crit = body && Util.CheckRoll(body.crit, body.master);
        // Contact weight applies only on every contactEvery-th cleave.
        float weight = slashSequence % contactEvery == 0 ? ShrineContactWeight : 0f;
        for (int i = 0; i < caught.Count; i++) {
            HealthComponent health = caught[i];
            // The list may be up to scanEvery frames old, so position and life are checked again
            // here.
            if (!health || !health.alive || !StillInside(health)) continue;
            GojoDamageUtility.ApplyDamage(
                gameObject,
                health,
                damage,
                Vector3.zero,
                crit,
                procs,
                CutFor(health),
                DamageColorIndex.Default,
                null,
                weight,
                null,
                true);
        }
    }

    void Scan() {
        framesSinceScan = 0;
        scanned.Clear();
        caught.Clear();
        // The scanned set dedupes enemies hit through several colliders.
        int count = GojoDamageUtility.OverlapEnemiesNonAlloc(center, CurrentRadius, out Collider[] colliders);
        TeamIndex team = GetTeam();
        for (int i = 0; i < count; i++) {
            HealthComponent health = GojoDamageUtility.FindEnemyHealth(colliders[i], team, scanned);
            if (health) caught.Add(health);
        }
    }

    bool StillInside(HealthComponent health) {
        CharacterBody targetBody = health.body;
        return targetBody != null && (targetBody.corePosition - center).sqrMagnitude <= CurrentRadius * CurrentRadius;
    }

    float LiveDamage() {
        float live = body ? body.damage : 0f;
        // Falls back to the damage captured at activation when the body is gone or reports near
        // zero.
        return live > 0.01f ? live : damageStat;
    }

    static DamageTypeCombo CutFor(HealthComponent victim) {
        DamageTypeCombo cut = DamageTypeCombo.GenericSpecial;
        CharacterBody targetBody = victim.body;
        float armor = targetBody ? targetBody.armor : 0f;
        // Armour is bypassed only when base plus adaptive armour is positive.
        if (armor + victim.adaptiveArmorValue > 0f) {
            cut |= DamageType.BypassArmor;
        }
        return cut;
    }

    void DrawCut(HealthComponent health, int ordinal) {
        CharacterBody targetBody = health ? health.body : null;
        if (!targetBody) return;
        // The 83° step per ordinal spreads cuts on one target across different angles.
        float angle = (slashSequence * angleStep + ordinal * 83f) * Mathf.Deg2Rad;
        Vector3 cutDir = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle * 1.73f) * 0.65f,
            Mathf.Sin(angle)).normalized;
        // Guards against a near-zero direction before it is used to size the slash.
        if (cutDir.sqrMagnitude < 0.01f) cutDir = Vector3.right;
        float length = Mathf.Clamp(targetBody.radius * 7f, 6f, 15f);
        Vector3 at = targetBody.corePosition + cutDir * ((ordinal % 3) - 1) * 0.12f;
        SukunaVisuals.CreateSlash(
            at - cutDir * (length * 0.5f),
            at + cutDir * (length * 0.5f),
            cutWidth * (1f + (ordinal % 2) * 0.12f), cutLifetime,
            ordinal % 2 == 0 ? SukunaVisuals.DarkSlash : SukunaVisuals.GreySlash,
            flatDepth: false);
    }

    void ShowAmbientSlashes() {
        for (int i = 0; i < ambientCount; i++) {
            Vector3 at = center + Random.insideUnitSphere * (CurrentRadius * 0.96f);
            // The first ambientNear slashes are placed near caught enemies, the rest anywhere in
            // the radius.
            if (i < ambientNear && caught.Count > 0) {
                HealthComponent health = caught[Random.Range(0, caught.Count)];
                if (health && health.alive && health.body) at = health.body.corePosition + Random.insideUnitSphere * 3.5f;
            }
            Vector3 dir = Random.onUnitSphere;
            float length = Random.Range(5.5f, 13.5f);
            SukunaVisuals.CreateSlash(at - dir * (length * 0.5f), at + dir * (length * 0.5f),
                Random.Range(0.035f, 0.075f), Random.Range(0.7f, 1.4f) * Mathf.Max(0.12f, cutLifetime),
                Random.value > 0.7f ? SukunaVisuals.GreySlash : SukunaVisuals.DarkSlash, flatDepth: false);
        }
    }

    TeamIndex GetTeam() {
        return body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
    }

    void OnDestroy() { if (visual) Destroy(visual.gameObject); }
}
}
