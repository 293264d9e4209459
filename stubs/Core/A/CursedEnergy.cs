// Stand-in for the shared core's cursed energy: the per-body bar, its (single-process, empty) sync and the skill defs that cost energy.
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    public partial class CursedEnergyController : MonoBehaviour
    {
        public const float RegenPerSecond = 2.5f;

        private float current = 100f;

        public float Maximum => 100f;

        public float Current
        {
            get => current;
            set => current = Mathf.Clamp(value, 0f, Maximum);
        }

        public bool FreeCasts { get; set; }

        public float Price(float listedCost) => FreeCasts ? 0f : listedCost;

        public bool CanSpend(float amount) => current + 0.001f >= Price(amount);

        public bool TrySpend(float amount)
        {
            if (!CanSpend(amount)) return false;
            Current -= Price(amount);
            return true;
        }

        public void Drain(float amount) => Current -= amount;

        public void RestoreFromMelee(float amount) => Current += amount;

        private void FixedUpdate() => Current += RegenPerSecond * Time.fixedDeltaTime;
    }

    public partial class CursedEnergySync : NetworkBehaviour
    {
    }

    public partial class CursedEnergySkillDef : SkillDef
    {
        private static readonly Dictionary<GenericSkill, float> payments = new Dictionary<GenericSkill, float>();

        public float energyCost;
        public float energyCostFraction;

        public override bool CanExecute(GenericSkill skillSlot) => base.CanExecute(skillSlot) && CanPay(skillSlot);

        public override bool IsReady(GenericSkill skillSlot) => base.IsReady(skillSlot) && CanPay(skillSlot);

        public override void OnExecute(GenericSkill skillSlot)
        {
            CursedEnergyController energy = Bar(skillSlot);
            float cost = energy ? energy.Price(Cost(energy)) : 0f;
            if (energy) energy.TrySpend(cost);
            payments[skillSlot] = cost;
            base.OnExecute(skillSlot);
        }

        public static bool CanAfford(GenericSkill skill) => !skill || !(skill.skillDef is CursedEnergySkillDef def) || def.CanPay(skill);

        public static void Refund(GenericSkill skill)
        {
            if (!skill || !payments.Remove(skill, out float paid) || paid <= 0f) return;
            CursedEnergyController energy = Bar(skill);
            if (energy) energy.Current += paid;
            Plugin.Log?.LogInfo($"energy: refunded {paid:0.#} skill={skill.skillName}");
        }

        private float Cost(CursedEnergyController energy) => energyCost + energyCostFraction * energy.Maximum;

        private bool CanPay(GenericSkill skillSlot)
        {
            CursedEnergyController energy = Bar(skillSlot);
            return !energy || energy.CanSpend(Cost(energy));
        }

        private static CursedEnergyController Bar(GenericSkill skillSlot) =>
            skillSlot && skillSlot.characterBody ? skillSlot.characterBody.GetComponent<CursedEnergyController>() : null;
    }

    public partial class GroundedCursedEnergySkillDef : CursedEnergySkillDef
    {
        public override bool CanExecute(GenericSkill skillSlot) => base.CanExecute(skillSlot) && Grounded(skillSlot);

        public override bool IsReady(GenericSkill skillSlot) => base.IsReady(skillSlot) && Grounded(skillSlot);

        private static bool Grounded(GenericSkill skillSlot)
        {
            CharacterMotor motor = skillSlot.characterBody ? skillSlot.characterBody.characterMotor : null;
            return !motor || motor.isGrounded;
        }
    }
}
