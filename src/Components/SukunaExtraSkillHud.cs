/*
 * Feeds a two-slot HUD skill strip for the Sukuna body: a slash slot and a domain slot, read from
 * components cached in Awake on the same object. GetStripSlot picks each slot's skill, icon, key
 * label, name and accent, then hands them to Describe. Describe turns the skill's stock, cooldown
 * and optional blade magazine into the slot's availability, overlay, charge and stock texts. The
 * domain slot also carries a clock built from the shrine controller, the weapon state machine's
 * current state and the domain key hold.
 */
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    internal sealed class SukunaExtraSkillHud : MonoBehaviour, IJujutsuSkillStrip
    {
        private CharacterBody body;
        private SukunaSideSkillController skills;
        private SukunaBladeMagazine bladeMagazine;
        private SukunaShrineController shrine;
        private EntityStateMachine weaponStateMachine;

        private static Sprite SelectedIcon(GenericSkill skill, Sprite fallback)
        {
            Sprite value = skill && skill.skillDef ? skill.skillDef.icon : null;
            return value ? value : fallback;
        }

        private static string SelectedName(GenericSkill skill, string fallback)
        {
            if (!skill || !skill.skillDef) return fallback;
            string token = skill.skillDef.skillNameToken;
            if (string.IsNullOrEmpty(token)) return fallback;
            string value = Language.GetString(token);
            // A missing translation comes back as the token itself, so that case also uses the
            // fallback; a found name is upper-cased.
            return string.IsNullOrEmpty(value) || value == token
                ? fallback : value.ToUpperInvariant();
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            skills = GetComponent<SukunaSideSkillController>();
            bladeMagazine = GetComponent<SukunaBladeMagazine>();
            shrine = GetComponent<SukunaShrineController>();
            weaponStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
        }

        private JujutsuDomainClock DomainClock()
        {
            // The lookup in Awake may have found nothing, so it is retried on each call until it
            // succeeds.
            if (!weaponStateMachine)
                weaponStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");

            // Without a shrine the remaining time and rent are passed as zero and the extended
            // flag as false.
            JujutsuDomainClock clock = JujutsuDomainClock.Of(
                shrine ? shrine.RemainingSeconds : 0f, 12f,
                weaponStateMachine && weaponStateMachine.state is
                    States.SukunaMalevolentShrineState,
                shrine && shrine.DomainExtended,
                shrine ? shrine.RentPerSecond : 0f);
            clock.CloseProgress = DomainKeyHold.ProgressFor(gameObject);
            return clock;
        }

        public int StripSlotCount
        {
            // GetStripSlot dereferences skills without a check, so slots are only offered while
            // the side-skill controller exists.
            get { return skills ? 2 : 0; }
        }

        public JujutsuStripSlot GetStripSlot(int index)
        {
            if (index == 0)
            {
                // Only the skill named SukunaDismantle draws on the blade magazine; any other
                // selected slash skill is judged by its stock and cooldown.
                bool dismantle = skills.DismantleSkill && skills.DismantleSkill.skillDef &&
                    skills.DismantleSkill.skillDef.skillName == "SukunaDismantle";
                return Describe(skills.DismantleSkill,
                    SelectedIcon(skills.DismantleSkill, SukunaAssets.DismantleIcon),
                    JujutsuInput.Describe(JujutsuConfig.SideSkill1Key),
                    SelectedName(skills.DismantleSkill, "SLASH"),
                    SukunaVisuals.GreySlash, dismantle ? bladeMagazine : null);
            }

            // Every index other than 0 yields the domain slot.
            return Describe(skills.DomainSkill, SukunaAssets.ShrineIcon,
                JujutsuInput.Describe(JujutsuConfig.DomainKey), "DOMAIN",
                new Color(0.65f, 0.02f, 0.16f), null, DomainClock());
        }

        private static JujutsuStripSlot Describe(
            GenericSkill skill, Sprite icon, string bind, string shortName,
            Color accent, SukunaBladeMagazine magazine = null,
            JujutsuDomainClock domain = default(JujutsuDomainClock))
        {
            bool disabled = skill && skill.skillDef &&
                skill.skillDef == CharacterBody.CommonAssets.disabledSkill;
            // With a magazine, readiness needs a blade left and enough cursed energy; otherwise it
            // needs a stock and IsReady; a disabled skill is never ready.
            bool ready = skill && !disabled && (magazine
                ? magazine.Current > 0 && CursedEnergySkillDef.CanAfford(skill)
                : skill.stock > 0 && skill.IsReady());
            float cooldown = skill && !disabled
                ? Mathf.Max(0f, skill.cooldownRemaining) : 0f;
            // An empty magazine shows its refill countdown; otherwise the cooldown shows only once
            // stock is spent, so 12.3 seconds reads "13", 4.26 reads "4.3", and 0.05 or less shows
            // nothing; -1 marks an unused charge or gauge.
            return new JujutsuStripSlot
            {
                Icon = icon,
                Bind = bind,
                ShortName = shortName,
                Accent = accent,
                Available = ready,
                OverlayText = magazine
                    ? (magazine.Current > 0
                        ? null : magazine.SecondsUntilNext.ToString("0.0"))
                    : cooldown > 0.05f && (!skill || skill.stock <= 0)
                        ? (cooldown >= 10f
                            ? Mathf.CeilToInt(cooldown).ToString()
                            : cooldown.ToString("0.0")) : null,
                ChargeFraction = magazine
                    ? magazine.RechargeProgress
                    : domain.CloseProgress > 0f ? domain.CloseProgress : -1f,
                StockText = magazine
                    ? magazine.Current + "/" + magazine.Maximum
                    : skill && !disabled && skill.maxStock > 1
                        ? string.Format("{0}/{1}", skill.stock, skill.maxStock) : null,
                GaugeFraction = -1f,
                Domain = domain
            };
        }
    }
}
