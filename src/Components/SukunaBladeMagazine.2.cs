using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
	// The blade charges live here, on the body. The skill descriptor is a shared ScriptableObject, and a
	// count kept there would be one number for every character who knew the skill.
	//
	// The attack-speed divisor's floor keeps a near-zero attack-speed stat from stretching the
	// recharge interval without limit.
	internal sealed class SukunaBladeMagazine : MonoBehaviour, IJujutsuAmmoPackRefill
	{
		internal const int BaseCapacity = 6;
		internal const int LevelsPerExtraBlade = 1;
		internal const float BaseRechargeInterval = 1.44f;
		private const float MinimumRechargeInterval = 0.2f;
		private const float RechargeLevelsToFloor = 24f;
		internal const float MinimumAttackSpeedDivisor = 0.25f;

		public const int BladesPerBackupMagazine = 2;

		internal const float MinimumScaledInterval = 0.1f;

		private SukunaSideSkillController sideSkills;

		private static bool reportedBackup;
		private static bool reportedScale;
		private static bool reportedRefill;
		private CharacterBody body;
		private int cachedMaximum;
		private float rechargeStopwatch;
		private bool divisorClamped;

		/// <summary>
		/// Level lerps the interval from 1.44s down to 0.2s over 24 levels, and then attack speed
		/// and cooldown scale divide and multiply it. Example: level 13 gives 1.44 - 0.5 * 1.24 =
		/// 0.82s; at attack speed 2 that is 0.41s. The final result is never below 0.1s.
		/// </summary>
		private float RechargeInterval
		{
			get
			{
				float levels = body ? Mathf.Max(0f, body.level - 1f) : 0f;
				float interval = Mathf.Lerp(BaseRechargeInterval, MinimumRechargeInterval,
					Mathf.Clamp01(levels / RechargeLevelsToFloor));

				return Mathf.Max(MinimumScaledInterval,
					interval / AttackSpeedDivisor * CooldownScale);
			}
		}

		private float CooldownScale
		{
			// The descriptor is shared; the slot carries the runtime cooldown scale. Prefer the side
			// grammar set, but fall back to the primary slot rather than assuming every character has one.
			get
			{
				GenericSkill skill = sideSkills ? sideSkills.DismantleSkill : null;

				if (!skill && body && body.skillLocator)
					skill = body.skillLocator.primary;

				return skill ? skill.cooldownScale : 1f;
			}
		}

		private int BackupMagazines
		{
			get
			{
				if (!body || !body.inventory)
					return 0;

				return body.inventory.GetItemCountEffective(RoR2Content.Items.SecondarySkillMagazine);
			}
		}

		private float StatAttackSpeed
		{
			get
			{
				// A missing body or a non-positive stat counts as 1, so a missing body never
				// divides by zero.
				return body && body.attackSpeed > 0f
					? body.attackSpeed
					: 1f;
			}
		}

		private float AttackSpeedDivisor
		{
			// Floored below: with attack speed at or near zero the interval would stretch without limit.
			get { return Mathf.Max(MinimumAttackSpeedDivisor, StatAttackSpeed); }
		}

		internal int Current { get; private set; }
		internal int Sequence { get; private set; }

		internal int Maximum
		{
			get { return CalculateMaximum(); }
		}

		internal float RechargeProgress
		{
			get { return Current < Maximum ? Mathf.Clamp01(rechargeStopwatch / RechargeInterval) : 1f; }
		}

		internal float SecondsUntilNext
		{
			get { return Current < Maximum ? Mathf.Max(0f, RechargeInterval - rechargeStopwatch) : 0f; }
		}

		private void Awake()
		{
			body = GetComponent<CharacterBody>();
			sideSkills = GetComponent<SukunaSideSkillController>();
			cachedMaximum = CalculateMaximum();
			Current = cachedMaximum;
		}

		/// <summary>
		/// Refill fills to the maximum at this moment and restarts the partial recharge.
		/// </summary>
		public void Refill()
		{
			cachedMaximum = CalculateMaximum();
			int previous = Current;
			Current = cachedMaximum;
			rechargeStopwatch = 0f;

			if (!reportedRefill)
			{
				reportedRefill = true;
				Plugin.Log?.LogInfo(
					$"magazine: refilled by an ammo pack blades={previous}->{Current} once=perSession");
			}
		}

		public void RefillFromAmmoPack()
		{
			Refill();
		}

		private void FixedUpdate()
		{
			// Only the live authoritative copy counts blades, so consume and recharge happen on
			// one side.
			if (!body || !body.healthComponent || !body.healthComponent.alive ||
				!Util.HasEffectiveAuthority(gameObject))
				return;

			ReportDivisorClamp();

			int maximum = CalculateMaximum();

			// A raised maximum from a level or a magazine adds the new blades at once. A lowered
			// one only clamps the count down.
			if (maximum > cachedMaximum)
				Current += maximum - cachedMaximum;

			cachedMaximum = maximum;
			Current = Mathf.Clamp(Current, 0, cachedMaximum);
			ReportItems();

			// When full, progress is dropped, so the next recharge starts from zero after a spend.
			if (Current >= cachedMaximum)
			{
				rechargeStopwatch = 0f;
				return;
			}

			rechargeStopwatch += Time.fixedDeltaTime;

			// A loop rather than a single step, so a long step or a short interval can grant
			// several blades. The leftover time carries over.
			while (Current < cachedMaximum && rechargeStopwatch >= RechargeInterval)
			{
				rechargeStopwatch -= RechargeInterval;
				Current++;
			}
		}

		internal bool CanConsume()
		{
			return Current > 0;
		}

		internal bool TryConsume()
		{
			if (Current <= 0)
				return false;

			Current--;
			Sequence++;
			// Each spend restarts the recharge timer, so steady firing delays refills.
			rechargeStopwatch = 0f;
			return true;
		}

		private void ReportDivisorClamp()
		{
			float statSpeed = StatAttackSpeed;
			bool clamped = statSpeed < MinimumAttackSpeedDivisor;

			if (clamped == divisorClamped)
				return;

			divisorClamped = clamped;
			Plugin.Log?.LogInfo(clamped
				? $"magazine: atkSpd below floor atkSpd={statSpeed:0.00} " +
					$"floor={MinimumAttackSpeedDivisor:0.00} rate=floor"
				: $"magazine: atkSpd above floor atkSpd={statSpeed:0.00} rate=stat");
		}

		private int CalculateMaximum()
		{
			// One extra blade per level above 1 and two per backup magazine. Example: level 5 with
			// 3 magazines gives 6 + 4 + 6 = 16.
			float levels = body ? Mathf.Max(0f, body.level - 1f) : 0f;

			return BaseCapacity + Mathf.FloorToInt(levels / LevelsPerExtraBlade) +
				BladesPerBackupMagazine * BackupMagazines;
		}

		private void ReportItems()
		{
			if (!reportedBackup)
			{
				int backups = BackupMagazines;

				if (backups > 0)
				{
					reportedBackup = true;
					Plugin.Log?.LogInfo(
						$"magazine: backup magazines={backups} " +
						$"+{BladesPerBackupMagazine * backups} blades max={cachedMaximum} " +
						"once=perSession");
				}
			}

			if (!reportedScale)
			{
				float scale = CooldownScale;

				if (scale < 0.999f)
				{
					reportedScale = true;
					Plugin.Log?.LogInfo(
						$"magazine: cooldown scale={scale:0.###} interval={RechargeInterval:0.###}s " +
						$"floor={MinimumScaledInterval:0.##}s once=perSession");
				}
			}
		}
	}
}
