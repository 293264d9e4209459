// Stand-in for RoR2's HealthComponent: armor-reduced damage, crits, invincibility buffs, regen, healing and death.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class HealthComponent : NetworkBehaviour
    {
        public CharacterBody body;
        public float health, adaptiveArmorValue;
        public DamageTypeCombo killingDamageType;

        public float Networkhealth { get => health; set => health = value; }
        public float fullHealth => body ? body.maxHealth : 0f;
        public bool alive => health > 0f;

        void Awake() => body = GetComponent<CharacterBody>();

        void FixedUpdate()
        {
            if (alive && body && body.regen > 0f) Heal(body.regen * Time.fixedDeltaTime, default);
        }

        public float Heal(float amount, ProcChainMask procChainMask)
        {
            if (!alive || amount <= 0f) return 0f;
            float healed = Mathf.Min(amount, fullHealth - health);
            if (healed <= 0f) return 0f;
            health += healed;
            return healed;
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive) return;
            DamageType type = damageInfo.damageType.damageType;
            if ((type & DamageType.BypassBlock) == 0 && body && (body.HasBuff(RoR2Content.Buffs.Immune) || body.HasBuff(RoR2Content.Buffs.HiddenInvincibility))) return;
            float amount = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            float armor = body ? body.armor : 0f;
            if ((type & DamageType.BypassArmor) == 0)
                amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            // Damage is taken straight off health in this stub, whereas RoR2's HealthComponent
            // first spends barrier and shield.
            health = Mathf.Max(0f, health - amount);
            if (body && body.characterMotor && damageInfo.force != Vector3.zero) body.characterMotor.ApplyForce(damageInfo.force);
            if (alive) return;
            DamageReport report = new DamageReport(damageInfo, this);
            killingDamageType = damageInfo.damageType;
            GlobalEventManager.onCharacterDeathGlobal?.Invoke(report);
            if (body && body.master) body.master.OnBodyDeath(body);
            Destroy(gameObject, 1f);
        }
    }
}
