// Stand-in for RoR2's CharacterBody: base + level stats, hookable RecalculateStats, buffs, skill-activation events.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            IgnoreFallDamage = 1,
            SprintAnyDirection = 2
        }

        public partial class TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
        }

        public static partial class CommonAssets
        {
            public static SkillDef disabledSkill = ScriptableObject.CreateInstance<SkillDef>();
        }

        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();

        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor;
        public BodyFlags bodyFlags;
        public BodyIndex bodyIndex = BodyIndex.None;
        public float baseMaxHealth, levelMaxHealth, baseRegen, levelRegen, baseDamage, levelDamage;
        public float baseMoveSpeed, baseAcceleration, baseJumpPower, baseArmor, baseCrit;
        public float baseAttackSpeed = 1f, sprintingSpeedMultiplier = 1.45f;
        public int baseJumpCount = 1;
        public float level = 1f;
        public float maxHealth, regen, damage, moveSpeed, acceleration, jumpPower, armor, crit, attackSpeed;
        public float radius = 1f;
        public CharacterMaster master;
        public HealthComponent healthComponent;
        public CharacterMotor characterMotor;
        public SkillLocator skillLocator;
        public ModelLocator modelLocator;
        public TeamComponent teamComponent;
        public List<TimedBuff> timedBuffs = new List<TimedBuff>();
        public event Action<GenericSkill> onSkillActivatedAuthority;
        readonly Dictionary<BuffIndex, int> buffCounts = new Dictionary<BuffIndex, int>();
        bool statsDirty = true, sprinting;

        public bool isSprinting
        {
            get => sprinting;
            set { if (sprinting != value) { sprinting = value; statsDirty = true; } }
        }
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public Inventory inventory => master ? master.inventory : null;
        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up * radius;

        void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            characterMotor = GetComponent<CharacterMotor>();
            skillLocator = GetComponent<SkillLocator>();
            modelLocator = GetComponent<ModelLocator>();
            teamComponent = GetComponent<TeamComponent>();
        }

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
        void Start() => RecalculateStats();

        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                TimedBuff t = timedBuffs[i];
                t.timer -= Time.fixedDeltaTime;
                if (t.timer > 0f) continue;
                timedBuffs.RemoveAt(i);
                buffCounts[t.buffIndex]--;
                statsDirty = true;
            }
            if (statsDirty) RecalculateStats();
        }

        public void RecalculateStats()
        {
            float oldMax = maxHealth;
            On.RoR2.CharacterBody.Run(this, BaseRecalculateStats);
            HealthComponent hc = healthComponent;
            if (hc && (hc.alive || oldMax <= 0f)) hc.health = Mathf.Min(hc.health + Mathf.Max(0f, maxHealth - oldMax), maxHealth);
        }

        /// <summary>
        /// Stats come only from base values, level scaling and sprinting in this stub, whereas
        /// RoR2's RecalculateStats also applies items and buffs.
        /// </summary>
        static void BaseRecalculateStats(CharacterBody self)
        {
            float l = self.level - 1f;
            self.maxHealth = self.baseMaxHealth + self.levelMaxHealth * l;
            self.regen = self.baseRegen + self.levelRegen * l;
            self.damage = self.baseDamage + self.levelDamage * l;
            self.moveSpeed = self.baseMoveSpeed * (self.isSprinting ? self.sprintingSpeedMultiplier : 1f);
            self.acceleration = self.baseAcceleration;
            self.jumpPower = self.baseJumpPower;
            self.armor = self.baseArmor;
            self.crit = self.baseCrit;
            self.attackSpeed = self.baseAttackSpeed;
            self.statsDirty = false;
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        public bool HasBuff(BuffDef def) => def && buffCounts.TryGetValue(def.buffIndex, out int n) && n > 0;

        /// <summary>
        /// Each buff acts as non-stacking in this stub: a repeat keeps one stack and the longer
        /// timer, whereas RoR2 adds a stack for buffs that can stack.
        /// </summary>
        public void AddTimedBuff(BuffDef def, float duration)
        {
            foreach (TimedBuff t in timedBuffs)
            {
                if (t.buffIndex != def.buffIndex) continue;
                t.timer = Mathf.Max(t.timer, duration);
                return;
            }
            timedBuffs.Add(new TimedBuff { buffIndex = def.buffIndex, timer = duration });
            buffCounts.TryGetValue(def.buffIndex, out int n);
            buffCounts[def.buffIndex] = n + 1;
            statsDirty = true;
        }

        public void OnSkillActivated(GenericSkill skill)
        {
            if (hasEffectiveAuthority) onSkillActivatedAuthority?.Invoke(skill);
        }

        /// <summary>
        /// Empty in this stub, whereas RoR2 starts an aim timer that keeps the body facing its aim
        /// direction.
        /// </summary>
        public void SetAimTimer(float duration) { }

        public string GetDisplayName() => Language.GetString(baseNameToken);
    }
}
