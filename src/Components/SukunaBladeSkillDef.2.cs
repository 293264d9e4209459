using GojoSatoruMod.States;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Components
{
	/// <summary>
	/// The main attack is gated on the body's blade magazine as well as the usual skill checks. A
	/// body with no magazine can never fire it.
	/// </summary>
	public sealed class SukunaBladeSkillDef : CursedEnergySkillDef
	{
		public override bool CanExecute(GenericSkill skillSlot)
		{
			return base.CanExecute(skillSlot) && HasBlade(skillSlot);
		}

		public override bool IsReady(GenericSkill skillSlot)
		{
			return base.IsReady(skillSlot) && HasBlade(skillSlot);
		}

		public override void OnExecute(GenericSkill skillSlot)
		{
			// The blade is spent before the base execute, so a failed spend never starts the
			// state.
			SukunaBladeMagazine magazine = FindMagazine(skillSlot);

			// CanExecute was checked, but the magazine can change between the two.
			// Never execute without a blade to spend.
			if (!magazine || !magazine.TryConsume())
				return;

			base.OnExecute(skillSlot);
		}

		private static bool HasBlade(GenericSkill skillSlot)
		{
			SukunaBladeMagazine magazine = FindMagazine(skillSlot);
			return magazine && magazine.CanConsume();
		}

		private static SukunaBladeMagazine FindMagazine(GenericSkill skillSlot)
		{
			if (!skillSlot || !skillSlot.characterBody)
				return null;

			return skillSlot.characterBody.GetComponent<SukunaBladeMagazine>();
		}
	}
}
