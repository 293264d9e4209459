using GojoSatoruMod.States;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Components;

/// <summary>
/// Fills the three strip slots from components on the same object: slash, cleave and domain. Any of
/// them may be missing and is read as absent.
/// </summary>
internal sealed class SukunaExtraSkillHud : MonoBehaviour, IJujutsuSkillStrip
{
    private CharacterBody body;
    private SukunaSideSkillController skills;
    private SukunaBladeMagazine bladeMagazine;
    private SukunaTorrentReservoir torrentReservoir;
    private SukunaShrineController shrine;
    private EntityStateMachine weaponStateMachine;

    /// <summary>The HUD follows the skill currently in the slot, falling back to the
    /// default icon when it has none.</summary>
    private static Sprite SelectedIcon(GenericSkill skill, Sprite fallback)
        => skill && skill.skillDef && skill.skillDef.icon ? skill.skillDef.icon : fallback;

    private static Color SelectedAccent(GenericSkill skill, Color fallback)
        => skill && skill.skillDef && skill.skillDef.skillName == "SukunaWaterBeam"
            ? GojoSatoruMod.Content.SukunaAssets.Water : fallback;

    private static string SelectedName(GenericSkill skill, string fallback)
    {
        if (!skill || !skill.skillDef) return fallback;
        var token = skill.skillDef.skillNameToken;
        if (string.IsNullOrEmpty(token)) return fallback;
        var localized = Language.GetString(token);
        // A lookup that comes back empty or equal to the token counts as untranslated, so the
        // fixed short name is shown instead.
        return !string.IsNullOrEmpty(localized) && localized != token ? localized.ToUpperInvariant() : fallback;
    }

    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        skills = GetComponent<SukunaSideSkillController>();
        bladeMagazine = GetComponent<SukunaBladeMagazine>();
        torrentReservoir = GetComponent<SukunaTorrentReservoir>();
        shrine = GetComponent<SukunaShrineController>();
        weaponStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
    }

    private JujutsuDomainClock DomainClock()
    {
        // The state machine may not exist yet at Awake, so a failed lookup is retried each time
        // the domain slot is built.
        if (!weaponStateMachine) weaponStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
        var clock = JujutsuDomainClock.Of(
            shrine ? shrine.RemainingSeconds : 0f,
            12f,
            weaponStateMachine && weaponStateMachine.state is SukunaMalevolentShrineState,
            shrine && shrine.DomainExtended,
            shrine ? shrine.RentPerSecond : 0f);
        // Feeds ChargeFraction for the domain slot. Zero or less shows no charge ring.
        clock.CloseProgress = DomainKeyHold.ProgressFor(gameObject);
        return clock;
    }

    /// <summary>
    /// Zero when there is no side-skill controller. GetStripSlot dereferences skills without
    /// checking, so callers must stay below this count.
    /// </summary>
    public int StripSlotCount => skills ? 3 : 0;

    public JujutsuStripSlot GetStripSlot(int index)
    {
        switch (index)
        {
            case 0:
            {
                var dismantleId = skills.DismantleSkill && skills.DismantleSkill.skillDef
                    ? skills.DismantleSkill.skillDef.skillName : null;
                // Exact names decide the extras. The blade magazine attaches only to plain
                // Dismantle and the water gauge only to the water beam. Any other skill in the
                // slot gets neither.
                var rawDismantle = dismantleId == "SukunaDismantle";
                var exactWaterDismantle = dismantleId == "SukunaWaterBeam";
                return Describe(skills.DismantleSkill,
                    SelectedIcon(skills.DismantleSkill, GojoSatoruMod.Content.SukunaAssets.DismantleIcon),
                    JujutsuInput.Describe(GojoSatoruMod.Content.JujutsuConfig.SideSkill1Key.Value),
                    SelectedName(skills.DismantleSkill, "SLASH"),
                    SelectedAccent(skills.DismantleSkill, GojoSatoruMod.Visuals.SukunaVisuals.GreySlash),
                    rawDismantle ? bladeMagazine : null,
                    exactWaterDismantle ? torrentReservoir : null);
            }
            case 1:
                return Describe(skills.CleaveSkill,
                    SelectedIcon(skills.CleaveSkill, GojoSatoruMod.Content.SukunaAssets.CleaveIcon),
                    JujutsuInput.Describe(GojoSatoruMod.Content.JujutsuConfig.SideSkill2Key.Value),
                    SelectedName(skills.CleaveSkill, "CLEAVE"),
                    SelectedAccent(skills.CleaveSkill, GojoSatoruMod.Content.SukunaAssets.Fire));
            // Covers index 2 and any higher index alike.
            default:
                return Describe(skills.DomainSkill,
                    GojoSatoruMod.Content.SukunaAssets.ShrineIcon,
                    JujutsuInput.Describe(GojoSatoruMod.Content.JujutsuConfig.DomainKey.Value),
                    "DOMAIN",
                    new Color(0.65f, 0.02f, 0.16f, 1f),
                    domain: DomainClock());
        }
    }

    private static JujutsuStripSlot Describe(
        GenericSkill skill, Sprite icon, string bind, string shortName, Color accent,
        SukunaBladeMagazine magazine = null, SukunaTorrentReservoir reservoir = null,
        JujutsuDomainClock domain = default)
    {
        // The shared disabled skill shows as unavailable, with no cooldown and no stock text.
        bool disabled = skill && skill.skillDef && skill.skillDef == CharacterBody.CommonAssets.disabledSkill;
        // With a magazine, readiness comes from blades left plus energy, not from the skill's own
        // stock or cooldown.
        bool available = skill && !disabled && (magazine
            ? magazine.Current > 0 && CursedEnergySkillDef.CanAfford(skill)
            : skill.stock > 0 && skill.IsReady());
        float remaining = skill && !disabled
            ? Mathf.Max(0f, skill.cooldownRemaining)
            : 0f;
        // Cooldown text appears only when no stock is left and more than 0.05 s remains. From 10 s
        // up it is rounded up to whole seconds (12.3 shows "13"); below that it shows one decimal
        // (4.25 shows "4.3"). A magazine shows text only when empty.
        return new JujutsuStripSlot
        {
            Icon = icon,
            Bind = bind,
            ShortName = shortName,
            Accent = accent,
            Available = available,
            OverlayText = magazine
                ? (magazine.Current > 0 ? null : magazine.SecondsUntilNext.ToString("0.0"))
                : (remaining > 0.05f && (!skill || skill.stock <= 0)
                    ? (remaining >= 10f ? Mathf.CeilToInt(remaining).ToString() : remaining.ToString("0.0"))
                    : null),
            ChargeFraction = magazine
                ? magazine.RechargeProgress
                : (domain.CloseProgress > 0f ? domain.CloseProgress : -1f),
            StockText = magazine
                ? magazine.Current + "/" + magazine.Maximum
                : (skill && !disabled && skill.maxStock > 1 ? $"{skill.stock}/{skill.maxStock}" : null),
            GaugeFraction = reservoir ? Mathf.Clamp01(reservoir.Fraction) : -1f,
            GaugeColour = reservoir && reservoir.CanOpen
                ? GojoSatoruMod.Content.SukunaAssets.Water
                : new Color(.30f, .42f, .55f, .9f),
            Domain = domain
        };
    }
}
