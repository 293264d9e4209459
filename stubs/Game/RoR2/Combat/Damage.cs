// Stand-in for RoR2's damage records: DamageInfo, DamageType(Combo), DamageSource, DamageColorIndex, ProcChainMask, DamageReport, GlobalEventManager.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        BypassArmor = 1 << 0,
        BypassBlock = 1 << 1,
        BypassOneShotProtection = 1 << 2,
        BleedOnHit = 1 << 3,
        VoidDeath = 1 << 4,
        OutOfBounds = 1 << 5
    }

    [Flags]
    public enum DamageSource : uint
    {
        NoneSpecified = 0,
        Primary = 1,
        Secondary = 2,
        Special = 8
    }

    public partial struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageSource = damageSource;
        }

        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageSource.Primary);
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, DamageSource.Secondary);
        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, DamageSource.Special);

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo(damageType, DamageSource.NoneSpecified);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b) => new DamageTypeCombo(a.damageType | b.damageType, a.damageSource | b.damageSource);
    }

    public enum DamageColorIndex : byte
    {
        Default
    }

    public partial struct ProcChainMask
    {
    }

    public partial class DamageInfo
    {
        public GameObject attacker;
        public float damage;
        public bool crit;
        public Vector3 force;
        public DamageTypeCombo damageType;
    }

    public partial class DamageReport
    {
        public readonly CharacterBody attackerBody, victimBody;
        public readonly CharacterMaster attackerMaster, attackerOwnerMaster;

        /// <summary>
        /// Only attacker and victim are filled in here; RoR2's report also carries the damage info
        /// and the amount dealt.
        /// </summary>
        public DamageReport(DamageInfo damageInfo, HealthComponent victim)
        {
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerOwnerMaster = attackerMaster && attackerMaster.minionOwnership ? attackerMaster.minionOwnership.ownerMaster : null;
            victimBody = victim ? victim.body : null;
        }
    }

    public partial class GlobalEventManager
    {
        public static Action<DamageReport> onCharacterDeathGlobal;
    }
}
