// Stand-in for RoR2.Skills and RoR2's skill slots: SkillDef, SkillFamily, GenericSkill (stock, recharge, overrides), SkillLocator.
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public string[] keywordTokens;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd, fullRestockOnAssign = true, resetCooldownTimerOnUse, isCombatSkill;
        public bool cancelSprintingOnActivation = true, canceledFromSprinting, forceSprintDuringState, mustKeyPress;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            EntityStateMachine machine = skillSlot.stateMachine;
            return IsReady(skillSlot) && machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            EntityState state = EntityStateMachine.InstantiateState(activationState);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            skillSlot.stateMachine.SetInterruptState(state, interruptPriority);
            CharacterBody body = skillSlot.characterBody;
            if (cancelSprintingOnActivation && body) body.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            if (body) body.OnSkillActivated(skillSlot);
        }
    }

    public partial class SkillFamily : ScriptableObject
    {
        public partial struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];

        public SkillDef defaultSkillDef => variants.Length > 0 ? variants[0].skillDef : null;
    }
}

namespace RoR2
{
    public enum SkillSlot { Primary, Secondary, Utility, Special }

    public partial class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Contextual, Replacement }

        public string skillName;
        public SkillFamily _skillFamily;
        public bool hideInCharacterSelect, hideInLoadoutSelect;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        public int stock, maxStock = 1;
        public float rechargeStopwatch, cooldownScale = 1f, flatCooldownReduction;
        List<(object source, SkillDef def, SkillOverridePriority priority)> overrides = new List<(object, SkillDef, SkillOverridePriority)>();

        public SkillFamily skillFamily => _skillFamily;
        public bool isCombatSkill => skillDef && skillDef.isCombatSkill;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float finalRechargeInterval => Mathf.Min(baseRechargeInterval, Mathf.Max(0.5f, baseRechargeInterval * cooldownScale - flatCooldownReduction));
        public float cooldownRemaining => stock >= maxStock ? 0f : finalRechargeInterval - rechargeStopwatch;

        void Awake()
        {
            overrides = new List<(object, SkillDef, SkillOverridePriority)>();
            if (!baseSkill && skillFamily) SetBaseSkill(skillFamily.defaultSkillDef);
        }

        void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock) return;
            EntityStateMachine machine = skillDef.beginSkillCooldownOnSkillEnd ? stateMachine : null;
            if (!machine || machine.state == null || machine.state.GetType() != skillDef.activationState.stateType) rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < finalRechargeInterval) return;
            stock = Mathf.Min(stock + skillDef.rechargeStock, maxStock);
            rechargeStopwatch = 0f;
        }

        public void SetBaseSkill(SkillDef def)
        {
            baseSkill = def;
            Refresh();
        }

        public bool IsReady() => skillDef && skillDef.IsReady(this);

        public bool ExecuteIfReady()
        {
            if (!skillDef || !skillDef.CanExecute(this)) return false;
            skillDef.OnExecute(this);
            return true;
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            overrides.Add((source, skillDef, priority));
            Refresh();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            overrides.Remove((source, skillDef, priority));
            Refresh();
        }

        public bool HasSkillOverrideOfPriority(SkillOverridePriority priority) => overrides.Exists(o => o.priority == priority);

        void Refresh()
        {
            SkillDef wanted = baseSkill;
            bool overridden = false;
            SkillOverridePriority best = 0;
            foreach (var o in overrides)
                if (!overridden || o.priority >= best) { wanted = o.def; best = o.priority; overridden = true; }
            if (wanted == skillDef) return;
            skillDef = wanted;
            if (!skillDef) return;
            maxStock = skillDef.baseMaxStock;
            stock = skillDef.fullRestockOnAssign ? maxStock : Mathf.Min(stock, maxStock);
            rechargeStopwatch = 0f;
        }
    }

    public partial class SkillLocator : MonoBehaviour
    {
        public partial struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;

        /// <summary>What an ammo pack does on pickup: every skill restocked, through the hookable method.</summary>
        public void ApplyAmmoPack() => On.RoR2.SkillLocator.Run(this, self =>
        {
            foreach (GenericSkill skill in new[] { self.primary, self.secondary, self.utility, self.special })
                if (skill) skill.stock = Mathf.Max(skill.stock, skill.maxStock);
        });
    }
}
