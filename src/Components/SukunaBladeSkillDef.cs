using RoR2;
using RoR2.Skills;
using UnityEngine;
using static GojoSatoruMod.Plugin;

namespace GojoSatoruMod.Components
{
    // SkillDef for Dismantle on top of CursedEnergySkillDef: a cut only reports itself ready while the
    // body still has a blade in hand, and spends one when the cut actually happens.
    public sealed class SukunaBladeSkillDef : CursedEnergySkillDef
    {
        public override bool CanExecute(GenericSkill skillSlot)
        {
            // A slot reports ready and can execute only while a blade is in hand, even if the base
            // skill would allow it.
            return base.CanExecute(skillSlot) && HasBlade(skillSlot);
        }

        public override bool IsReady(GenericSkill skillSlot)
        {
            return base.IsReady(skillSlot) && HasBlade(skillSlot);
        }

        // Spend a blade exactly when the cut happens; without one the cut does not fire.
        public override void OnExecute(GenericSkill skillSlot)
        {
            var magazine = FindMagazine(skillSlot);
            // Without a magazine or a blade, nothing from the base runs, so stock and cooldown are
            // left as they were.
            if (!magazine || !magazine.TryConsume())
            {
                return;
            }
            base.OnExecute(skillSlot);
        }

        private static bool HasBlade(GenericSkill skillSlot)
        {
            SukunaBladeMagazine magazine = FindMagazine(skillSlot);
            return magazine && magazine.CanConsume();
        }

        // The magazine rides on the body, so every slot holding Dismantle shares it.
        private static SukunaBladeMagazine FindMagazine(GenericSkill skillSlot)
        {
            if (!skillSlot || !skillSlot.characterBody)
            {
                return null;
            }
            return skillSlot.characterBody.GetComponent<SukunaBladeMagazine>();
        }
    }
}
