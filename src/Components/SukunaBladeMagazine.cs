/*
 * Keeps a count of blades for Dismantle on a character body and restores them on a timer. The
 * timer shortens with level and attack speed and is multiplied by the skill's cooldown scale. The
 * fixed step runs only on the authoritative machine while the body is alive. It recomputes the
 * maximum, credits any growth in capacity as new blades, and then restores blades. TryConsume
 * spends one blade and restarts the timer, while Refill, also reached through the ammo-pack
 * interface, fills the magazine at once. Several log lines fire once per session to report
 * clamping, items and cooldown scaling.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using static GojoSatoruMod.Plugin;

namespace GojoSatoruMod.Components
{
    // Dismantle as a blade magazine: six blades at the start, one more per level past the first and
    // more for each Backup Magazine. Restoration runs from the fixed step and is interrupted by a cut.
    internal sealed class SukunaBladeMagazine : MonoBehaviour, IJujutsuAmmoPackRefill
    {
        internal const int BaseCapacity = 6;
        internal const int LevelsPerExtraBlade = 1;
        internal const float BaseRechargeInterval = 1.44f;
        private const float MinimumRechargeInterval = 0.2f;
        /// <summary>
        /// The level part of the interval reaches its 0.2 s floor 24 levels past the first, that
        /// is, at level 25.
        /// </summary>
        private const float RechargeLevelsToFloor = 24f;
        // The restoration interval is divided by attack speed, never by less than this.
        internal const float MinimumAttackSpeedDivisor = 0.25f;
        /// <summary>
        /// Blades each Backup Magazine adds to the maximum.
        /// </summary>
        public const int BladesPerBackupMagazine = 2;
        /// <summary>
        /// This is the floor for the final interval after attack speed and cooldown scale are
        /// applied, and it lies below the 0.2 s level floor.
        /// </summary>
        internal const float MinimumScaledInterval = 0.1f;

        private SukunaSideSkillController sideSkills;
        /// <summary>
        /// These flags are static, so each message prints once per process across every magazine,
        /// not once per body.
        /// </summary>
        private static bool reportedBackup;
        private static bool reportedScale;
        private static bool reportedRefill;

        private CharacterBody body;
        private int cachedMaximum;
        private float rechargeStopwatch;
        /// <summary>
        /// Holds the last reported clamp state, so the clamp log fires only when the state flips.
        /// </summary>
        private bool divisorClamped;

        private float RechargeInterval
        {
            get
            {
                float levelsPastFirst = body ? Mathf.Max(0f, body.level - 1f) : 0f;
                float earned = Mathf.Lerp(BaseRechargeInterval, MinimumRechargeInterval,
                    Mathf.Clamp01(levelsPastFirst / RechargeLevelsToFloor));
                // Example at level 13: 12 levels past the first gives t = 0.5, so the earned
                // interval is 0.82. Attack speed 2 makes it 0.41, and a cooldown scale of 0.5
                // makes it 0.205, which is above the 0.1 floor.
                return Mathf.Max(MinimumScaledInterval, (earned / AttackSpeedDivisor) * CooldownScale);
            }
        }

        // Cooldown scale of the Dismantle skill, falling back to the primary slot; 1.0 when neither exists.
        private float CooldownScale
        {
            get
            {
                // The magazine is not tied to one slot; the Dismantle slot, when present, decides
                // the scale.
                GenericSkill dismantle = sideSkills ? sideSkills.DismantleSkill : null;
                if (!dismantle && body && body.skillLocator)
                {
                    dismantle = body.skillLocator.primary;
                }
                return dismantle ? dismantle.cooldownScale : 1f;
            }
        }

        private int BackupMagazines
        {
            get
            {
                if (!body || !body.inventory)
                {
                    return 0;
                }
                return body.inventory.GetItemCountEffective(RoR2Content.Items.SecondarySkillMagazine);
            }
        }

        internal int Current { get; private set; }
        // Strictly increases with every blade spent.
        internal int Sequence { get; private set; }
        /// <summary>
        /// Maximum is recomputed on every read, while the fixed step works from cachedMaximum,
        /// which is updated once per step.
        /// </summary>
        internal int Maximum => CalculateMaximum();

        internal float RechargeProgress
        {
            // A full magazine reports progress 1 and zero seconds remaining, whatever the
            // stopwatch holds.
            get { return Current < Maximum ? Mathf.Clamp01(rechargeStopwatch / RechargeInterval) : 1f; }
        }

        internal float SecondsUntilNext
        {
            get { return Current < Maximum ? Mathf.Max(0f, RechargeInterval - rechargeStopwatch) : 0f; }
        }

        private float StatAttackSpeed
        {
            // A body with no positive attack speed is treated as having speed 1, so the division
            // can never be by zero.
            get { return body && body.attackSpeed > 0f ? body.attackSpeed : 1f; }
        }

        private float AttackSpeedDivisor
        {
            get { return Mathf.Max(MinimumAttackSpeedDivisor, StatAttackSpeed); }
        }

        private void ReportDivisorClamp()
        {
            float speed = StatAttackSpeed;
            bool clamped = speed < MinimumAttackSpeedDivisor;
            if (clamped == divisorClamped)
            {
                return;
            }
            divisorClamped = clamped;
            Log?.LogInfo(clamped
                ? "magazine: atkSpd below floor atkSpd=" + speed.ToString("0.00")
                    + " floor=" + MinimumAttackSpeedDivisor.ToString("0.00") + " rate=floor"
                : "magazine: atkSpd above floor atkSpd=" + speed.ToString("0.00") + " rate=stat");
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            sideSkills = GetComponent<SukunaSideSkillController>();
            // The magazine starts full at the maximum for the level the body has when Awake runs.
            cachedMaximum = CalculateMaximum();
            Current = cachedMaximum;
        }

        /// <summary>
        /// Fills the magazine to its maximum at once.
        /// </summary>
        public void Refill()
        {
            cachedMaximum = CalculateMaximum();
            int before = Current;
            Current = cachedMaximum;
            // Partial progress toward the next blade is discarded.
            rechargeStopwatch = 0f;
            if (!reportedRefill)
            {
                reportedRefill = true;
                Log?.LogInfo("magazine: refilled by an ammo pack blades=" + before + "->" + Current
                    + " once=perSession");
            }
        }

        public void RefillFromAmmoPack()
        {
            Refill();
        }

        // Restoration runs on the machine with authority over the body and never touches the network.
        private void FixedUpdate()
        {
            // A dead body or a non-authoritative copy returns here, so restoration pauses while
            // dead and other machines never advance the count.
            if (!body || !body.healthComponent || !body.healthComponent.alive || !Util.HasEffectiveAuthority(gameObject))
            {
                return;
            }
            ReportDivisorClamp();
            int maximum = CalculateMaximum();
            // A larger maximum adds the difference as ready blades; for example, 8 to 10 with
            // Current at 3 gives 5. A smaller maximum only clamps Current.
            if (maximum > cachedMaximum)
            {
                Current += maximum - cachedMaximum;
            }
            cachedMaximum = maximum;
            Current = Mathf.Clamp(Current, 0, cachedMaximum);
            ReportItems();

            // A full magazine holds its stopwatch at zero, so restoration after the next cut
            // starts from nothing.
            if (Current >= cachedMaximum)
            {
                rechargeStopwatch = 0f;
                return;
            }

            rechargeStopwatch += Time.fixedDeltaTime;
            // When one step carries the stopwatch past several intervals, each whole interval
            // restores a blade and the remainder carries over to the next step.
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
            {
                return false;
            }
            Current -= 1;
            Sequence++;
            // Every cut restarts the timer, so progress toward the next blade is lost.
            rechargeStopwatch = 0f;
            return true;
        }

        private int CalculateMaximum()
        {
            float levelsPastFirst = body ? Mathf.Max(0f, body.level - 1f) : 0f;
            // Example: level 5 with two Backup Magazines gives 6 + 4 + 2×2 = 14 blades.
            return BaseCapacity + Mathf.FloorToInt(levelsPastFirst / LevelsPerExtraBlade)
                + BladesPerBackupMagazine * BackupMagazines;
        }

        private void ReportItems()
        {
            if (!reportedBackup)
            {
                int magazines = BackupMagazines;
                if (magazines > 0)
                {
                    reportedBackup = true;
                    Log?.LogInfo("magazine: backup magazines=" + magazines + " +" + (BladesPerBackupMagazine * magazines)
                        + " blades max=" + cachedMaximum + " once=perSession");
                }
            }
            if (!reportedScale)
            {
                float scale = CooldownScale;
                // Any scale under 0.999 counts as reduced, which keeps float noise around 1.0 from
                // triggering the log.
                if (scale < 0.999f)
                {
                    reportedScale = true;
                    Log?.LogInfo("magazine: cooldown scale=" + scale.ToString("0.###") + " interval="
                        + RechargeInterval.ToString("0.###") + "s floor=" + MinimumScaledInterval.ToString("0.##")
                        + "s once=perSession");
                }
            }
        }
    }
}
