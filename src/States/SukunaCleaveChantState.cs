using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
	/// <summary>
	/// Cleave held as an incantation. Each line that opens is paid for with cursed energy.
	/// Releasing before any line is paid throws the plain cleave; releasing after a paid line,
	/// or running the bar dry, answers with the grand dismantle; a sealed chant takes the world
	/// split. A borrowed body speaks a single line and never reaches the split, and an adapted
	/// Mahoraga ally nearby shortens the chant to two lines.
	/// </summary>
	public sealed class SukunaCleaveChantState : BaseSkillState, IPosedState
	{
		internal const float FirstLine = 0.55f;
		internal const float VowDuration = 3.5f;

		/// <summary>
		/// Line open times in seconds from state entry. The chant's line count is this array's
		/// length, so the split price is shared across the lines after the first.
		/// </summary>
		internal static readonly float[] LineTimes = { FirstLine, 1.57f, 2.49f };
		private static readonly string[] LineText = { "Scale of the Dragon", "Recoil", "Twin Meteors" };

		internal const float LessonRange = 60f;
		internal const float LessonVowDuration = 2.44f;
		internal static readonly float[] LessonLineTimes = { FirstLine, 1.57f };

		/// <summary>
		/// A borrowed body opens only the first line and seals at 1.57 s. Its sealed chant still
		/// resolves to the grand dismantle, never the split.
		/// </summary>
		internal static readonly float[] CappedLineTimes = { FirstLine };
		internal const float CappedVowDuration = 1.57f;
		private const float MinimumWindUp = 0.12f;
		private const float MovementRetained = 0.6f;
		private const float EmberInterval = 0.16f;

		private SukunaSideSkillController side;
		private CursedEnergyController energy;
		private GojoChant chant;
		private int linesPaid;
		private float energyPaid;
		private bool ranDry;
		private bool sealShown;
		private bool spoke;
		private bool resolved;
		private float nextEmberAt;
		private float[] lineTimes = LineTimes;
		private float vowDuration = VowDuration;
		private bool capped;

		/// <summary>
		/// The pose starts only once the first line opens and stops when the state resolves. A
		/// quick release before 0.55 s leaves the pose to other states.
		/// </summary>
		bool IPosedState.DrivesPose => Speaking && !resolved;
		GojoCpuPose IPosedState.Pose => GojoCpuPose.Dismantle;
		float IPosedState.PosePhase => AnimationPhase;
		float IPosedState.PoseBob => 0f;
		float IPosedState.PosePitch => -8f;
		bool IPosedState.HoldsSlashPose => true;
		int IPosedState.PosePriority => 30;

		internal static int Lines => LineTimes.Length;
		internal static float GrandLinePrice => 16f;
		internal static float SplitPrice => 18f;
		/// <summary>
		/// With three lines: 18 / (3 - 1) = 9 per line after the first.
		/// </summary>
		internal static float SplitLinePrice => SplitPrice / Mathf.Max(1, Lines - 1);
		internal static float GrandTotal => 38f;
		internal static float ChantedTotal => 56f;

		/// <summary>The first line costs the grand price; the rest share the split price.</summary>
		private float LinePriceAt(int index)
		{
			// Default chant: 16, 9, 9. Lesson chant of two lines: 16, 18. The price follows the
			// active line array, not the static Lines count.
			if (index != 0)
			{
				return SplitPrice / Mathf.Max(1, lineTimes.Length - 1);
			}
			return GrandLinePrice;
		}

		private bool Speaking => fixedAge >= FirstLine;

		/// <summary>
		/// A capped chant never counts as chanting, even while its single line is spoken.
		/// </summary>
		internal bool Chanting => chant != null && Speaking && !resolved && !capped;

		/// <summary>
		/// The clip end point: 3.5 s by default, 1.57 s for the Meguna capstone, 2.44 s for the
		/// lesson line.
		/// </summary>
		internal float AnimationPhase => Mathf.Clamp01(fixedAge / vowDuration);

		public override void OnEnter()
		{
			base.OnEnter();
			side = characterBody ? characterBody.GetComponent<SukunaSideSkillController>() : null;
			energy = characterBody ? characterBody.GetComponent<CursedEnergyController>() : null;
			// The lesson is checked first, so a Meguna body with an adapted Mahoraga nearby gets
			// the two-line chant rather than the cap.
			if (LearnedFromMahoraga())
			{
				lineTimes = LessonLineTimes;
				vowDuration = LessonVowDuration;
			}
			else if (SukunaForm.Of(characterBody) == SukunaFormKind.Meguna)
			{
				capped = true;
				lineTimes = CappedLineTimes;
				vowDuration = CappedVowDuration;
				Plugin.Log?.LogInfo(
					$"sukuna form: cleave chant capped (borrowed body, no lesson) " +
					$"lines={CappedLineTimes.Length} sealAt={CappedVowDuration:0.00}s");
			}
			// The 0.3 s margin keeps the aim held slightly past the seal.
			characterBody.SetAimTimer(vowDuration + 0.3f);
			if (isAuthority)
			{
				// Runs before the chant opens, so a slot frozen by an earlier rung penalty
				// recharges normally from this cast on.
				ForgiveFrozenDebt();
				chant = OpenChant();
			}
			nextEmberAt = FirstLine;
		}

		private GojoChant OpenChant()
		{
			GojoChantVow vow = GojoChantVow.Of(characterBody);
			float locked = vow ? vow.LockedFor(GojoTechnique.Cleave) : 0f;
			// A vow lock or a bar too low for the first line leaves chant null. Decide then throws
			// the plain cleave on the first tick.
			if (locked > 0f)
			{
				Plugin.Log?.LogInfo(GojoChant.Name(GojoTechnique.Cleave) + ": no incantation " +
					$"reason=vowLocked left={locked:0.0}s");
				return null;
			}
			// Only the first line is checked up front. Later lines are refused in PayForDueLines
			// if the bar runs out.
			if (energy && !energy.FreeCasts && !energy.CanSpend(GrandLinePrice))
			{
				Plugin.Log?.LogInfo(GojoChant.Name(GojoTechnique.Cleave) + ": no incantation " +
					$"reason=cannotAfford line={GrandLinePrice:0.#} " +
					$"bar={energy.Current:0}");
				return null;
			}
			// A capped chant binds at its seal time. Otherwise the chant binds at the last line's
			// open time.
			return new GojoChant(lineTimes, SukunaAssets.CleaveChant, LineText,
				SukunaAssets.Slash, capped ? vowDuration : lineTimes[lineTimes.Length - 1],
				vowDuration);
		}

		/// <summary>
		/// A slot one charge short of full with a negative recharge clock is reset to zero.
		/// </summary>
		private void ForgiveFrozenDebt()
		{
			GenericSkill slot = activatorSkillSlot;
			// Only a slot at most one charge short whose stopwatch was pushed below zero is reset.
			// A fuller debt on a lower stock is left as it is.
			if (slot && slot.stock + 1 >= slot.maxStock && slot.rechargeStopwatch < 0f)
			{
				Plugin.Log?.LogInfo(
					"cleave chant: frozen debt forgiven " +
					$"clock={slot.rechargeStopwatch:0.0}s");
				slot.rechargeStopwatch = 0f;
			}
		}

		private bool LearnedFromMahoraga()
		{
			if (!characterBody || !characterBody.teamComponent)
			{
				return false;
			}
			TeamIndex team = characterBody.teamComponent.teamIndex;
			Vector3 from = characterBody.corePosition;
			float range2 = LessonRange * LessonRange;
			for (int i = 0; i < MahoragaAdaptation.Living.Count; i++)
			{
				MahoragaAdaptation m = MahoragaAdaptation.Living[i];
				CharacterBody mb = m ? m.GetComponent<CharacterBody>() : null;
				// Only a living, adapted ally on the same team within 60 m counts. The caster
				// itself is skipped. Distances are compared squared: 60 * 60 = 3600.
				if (!mb || mb == characterBody || !mb.teamComponent || mb.teamComponent.teamIndex != team ||
					mb.healthComponent && !mb.healthComponent.alive ||
					(mb.corePosition - from).sqrMagnitude > range2 ||
					!MahoragaAdaptation.IsAdapted(mb))
				{
					continue;
				}
				Plugin.Log?.LogInfo(
					$"cleave chant: lesson from {mb.GetDisplayName()} turns={MahoragaAdaptation.TurnsOf(mb)} " +
					$"lines={LessonLineTimes.Length} sealAt={LessonVowDuration:0.00}s");
				return true;
			}
			return false;
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (chant != null)
			{
				// Payment runs before Advance, so a refused line stops the chant before that line
				// is shown.
				PayForDueLines();
				chant.Advance(characterBody, characterBody.corePosition, fixedAge);
				// A dry chant never shows the seal, even if its time passes.
				if (!sealShown && !ranDry && chant.IsSealed(fixedAge))
				{
					sealShown = true;
					GojoChant.ShowVowSealed(characterBody.corePosition, SukunaAssets.Slash, 2.5f);
				}
			}
			if (isAuthority && !resolved)
			{
				Decide();
			}
			if (Speaking && !resolved)
			{
				if (!spoke)
				{
					spoke = true;
					GojoModelAnimator.Find(characterBody)?.ClearAttackPose();
					JujutsuSfxAssets.PlayLightWhoosh(characterBody.corePosition, 0.5f);
				}
				GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, MovementRetained);
				Gather();
			}
		}

		/// <summary>
		/// Every line the chant has opened since the last frame costs what its window says.
		/// </summary>
		private void PayForDueLines()
		{
			if (ranDry)
			{
				return;
			}
			int due = chant.LinesDueBy(fixedAge);
			// Several lines can fall due in one tick after a stall. Each is paid in order, and the
			// first refusal ends payment for good.
			while (linesPaid < due)
			{
				float listed = LinePriceAt(linesPaid);
				// With no energy component every line counts as paid at its listed price. Free
				// casts pay zero but still count the line.
				float price = energy ? (energy.FreeCasts ? 0f : energy.Price(listed)) : listed;
				bool paid = !energy || energy.TrySpend(price);
				float after = energy ? energy.Current : 0f;
				Plugin.Log?.LogInfo(
					$"chant: line={linesPaid + 1} price={price:0.0} listed={listed:0.#} " +
					$"total={ChantedTotal:0} " +
					$"result={(paid ? "paid" : "refused")} left={after:0}");
				if (!paid)
				{
					// The chant is cut at the lines already paid, and ranDry makes Decide resolve
					// on this same tick.
					chant.StopAfter(linesPaid);
					ranDry = true;
					return;
				}
				linesPaid++;
				energyPaid += price;
			}
		}

		/// <summary>
		/// What happens when Cleave is released. A dry bar or a chant that never opened takes
		/// the rung as it stands; a sealed chant takes the world split (or the rung when capped);
		/// otherwise letting go of the key takes the rung.
		/// </summary>
		private void Decide()
		{
			// Order matters. A dry bar wins over a seal, so an unpaid line can never lead to the
			// split.
			if (ranDry)
			{
				TakeTheRung("bar empty");
				return;
			}
			if (chant == null)
			{
				TakeTheRung("silent");
				return;
			}
			if (chant.IsSealed(fixedAge))
			{
				if (capped)
				{
					TakeTheRung("sentence end");
					return;
				}
				TakeTheCut();
				return;
			}
			// Non-player bodies never hold the key, so they resolve as soon as the first tick
			// reaches here.
			if (!characterBody.isPlayerControlled || !inputBank || !inputBank.skill2.down)
			{
				TakeTheRung("released");
			}
		}

		/// <summary>
		/// Any paid line answers with the grand dismantle; otherwise the plain cleave is thrown.
		/// </summary>
		private void TakeTheRung(string why)
		{
			// One paid line is enough for the grand dismantle. With zero paid, even a sealed
			// capped chant throws the plain cleave.
			if (linesPaid > 0)
			{
				FallTheFin(why);
				return;
			}
			ThrowTheCleave(why);
		}

		private void ThrowTheCleave(string why)
		{
			resolved = true;
			float authored = SukunaCleaveState.DurationFor(attackSpeedStat);
			// The time spent holding is carried into the cleave clip, but at least 0.12 s of
			// wind-up is always left before the cut. At attack speed 1: 0.78 * 0.48 - 0.12 =
			// 0.2544 s at most.
			float headStart = Mathf.Clamp(fixedAge, 0f, Mathf.Max(0f, authored * 0.48f - MinimumWindUp));
			// 4 s is the base cleave's own interval, so the rung extra here is only the clip time
			// left.
			ExtendTheSlot(4f, authored - headStart,
				$"cleave chant: cleave ({why}) held={fixedAge:0.00}s");
			outer.SetNextState(new SukunaCleaveState { HeadStart = headStart });
		}

		private void FallTheFin(string why)
		{
			resolved = true;
			ExtendTheSlot(10f, 1.05f,
				$"cleave chant: grand dismantle ({why}) " +
				$"lines={linesPaid}/{lineTimes.Length} linesCost={energyPaid:0.#}");
			outer.SetNextState(new SukunaWorldCutState());
		}

		/// <summary>Held through every line, answered with the split.</summary>
		private void TakeTheCut()
		{
			resolved = true;
			ExtendTheSlot(19f, 1.25f,
				$"cleave chant: world split (chant done) " +
				$"linesCost={energyPaid:0.#}");
			outer.SetNextState(new SukunaWorldSplitState());
		}

		private void ExtendTheSlot(float rungCooldown, float outcomeSeconds, string what)
		{
			GenericSkill slot = activatorSkillSlot;
			if (!slot && skillLocator)
			{
				slot = skillLocator.secondary;
			}
			if (!slot)
			{
				Plugin.Log?.LogWarning("cleave chant: slot not found slot=secondary");
				return;
			}
			// A refilled slot owes nothing more.
			if (slot.stock >= slot.maxStock)
			{
				Plugin.Log?.LogInfo($"{what} keyCd=0s reason=slotRefilled");
				return;
			}
			float extra = RungExtra(slot, rungCooldown, outcomeSeconds);
			// The stopwatch is driven negative by the extra, which delays the next charge by that
			// many seconds.
			slot.rechargeStopwatch -= extra;
			if (side)
			{
				side.OweRung(rungCooldown, outcomeSeconds, extra);
			}
			Plugin.Log?.LogInfo(what + $" extra={extra:0.0}s " + $"keyCd={slot.cooldownRemaining:0.#}s");
		}

		/// <summary>
		/// What the chant's resolution costs beyond the base cleave: the rung's interval minus
		/// the base cleave's interval, plus the outcome window.
		/// </summary>
		internal static float RungExtra(GenericSkill slot, float rungCooldown, float outcomeSeconds)
		{
			// With cooldownScale 1 and no flat reduction, the grand dismantle costs 10 - 4 + 1.05
			// = 7.05 s extra, and the split costs 19 - 4 + 1.25 = 16.25 s extra.
			return IntervalFor(slot, rungCooldown) - IntervalFor(slot, 4f)
			                                       + outcomeSeconds;
		}

		private static float IntervalFor(GenericSkill slot, float cooldown)
		{
			// Scaled and reduced like a cooldown, floored at 0.5 s and never above the unscaled
			// value.
			return Mathf.Min(cooldown, Mathf.Max(0.5f, cooldown * slot.cooldownScale - slot.flatCooldownReduction));
		}

		private void Gather()
		{
			if (!characterBody || fixedAge < nextEmberAt)
			{
				return;
			}
			nextEmberAt = fixedAge + EmberInterval;
			JujutsuMotes.Burst(characterBody.footPosition, Vector3.up,
				SukunaAssets.Slash, 2.2f, JujutsuMoteKind.Blue, 7);
		}

		public override void OnExit()
		{
			// The chant stops with the state that spoke it, whatever ended the state.
			if (chant != null)
			{
				chant.Cut(characterBody);
				// Abandoning a chant after it bound but before it sealed counts as breaking it. An
				// earlier exit, or an exit after the seal, does not.
				if (isAuthority && chant.IsBound(fixedAge) && !chant.IsSealed(fixedAge))
				{
					GojoChant.Broke(characterBody, GojoTechnique.Cleave);
				}
				chant = null;
			}
			base.OnExit();
		}

		public override InterruptPriority GetMinimumInterruptPriority()
		{
			return InterruptPriority.PrioritySkill;
		}
	}
}
