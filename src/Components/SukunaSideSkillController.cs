using EntityStates;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Sukuna's side skills on their own keys. A brief press of
    /// <see cref="JujutsuConfig.SideSkill1Key" /> fires one dismantle on release;
    /// held past <see cref="DismantleHoldThreshold"/> it keeps firing while held.
    /// Cleave is the secondary slot's skill, and the domain key first asks a standing
    /// domain to let go.
    /// </summary>
    internal sealed class SukunaSideSkillController : MonoBehaviour
    {
        /// <summary>
        /// The threshold is measured in unscaled time, so slow motion does not stretch it.
        /// </summary>
        private const float DismantleHoldThreshold = 0.075f;
        // <summary>
        // Seconds without a punch after which the punch steps start over.
        // </summary>
        internal const float PunchStepMemory = 2.9f;
        /// <summary>
        /// Start replaces each field whose skillName matches, including one set through Configure.
        /// </summary>
        [SerializeField] private GenericSkill dismantleSkill;
        [SerializeField] private GenericSkill cleaveSkill;
        [SerializeField] private GenericSkill domainSkill;

        internal bool CleaveHeld { get; private set; }
        internal bool DismantleHeld { get; private set; }
        internal GenericSkill DismantleSkill => dismantleSkill;
        internal GenericSkill CleaveSkill => cleaveSkill;
        internal GenericSkill DomainSkill => domainSkill;

        private EntityStateMachine bodyMachine;
        private bool previousDismantleHeld, previousDomainHeld;
        private int nextPunchStep;
        private float dismantlePressedAt;
        private bool dismantleBursting;
        private float lastPunchStepAt = -100f;
        private CharacterBody body;
        // The rung cooldown the last cast still owes, repriced once the next
        // cast has started.
        private float debtRung, debtOutcome, debtApplied;

        /// <summary>
        /// A body without a "Body" machine counts as always free.
        /// </summary>
        private bool BodyFree => !bodyMachine || bodyMachine.CanInterruptState(InterruptPriority.Skill);

        private void Start()
        {
            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            // Cleave falls back to the secondary slot; the other two slots are found by skill name.
            if (!cleaveSkill) { SkillLocator locator = GetComponent<SkillLocator>(); cleaveSkill = locator ? locator.secondary : null; }

            GenericSkill[] skills = GetComponents<GenericSkill>();
            for (int i = 0; i < skills.Length; i++)
            {
                switch (skills[i].skillName)
                {
                    case "SideDismantle": dismantleSkill = skills[i]; break;
                    case "SideCleave": cleaveSkill = skills[i]; break;
                    case "Domain": domainSkill = skills[i]; break;
                }
            }
        }

        internal void Configure(GenericSkill dismantle, GenericSkill cleave, GenericSkill domain)
        {
            dismantleSkill = dismantle;
            cleaveSkill = cleave;
            domainSkill = domain;
        }

        internal int ConsumeNextPunchStep()
        {
            // Time.time is scaled, so pauses count toward the 2.9 s; the −100 start makes the
            // first punch step 0.
            if (Time.time - lastPunchStepAt > PunchStepMemory)
            {
                nextPunchStep = 0;
            }

            int step = nextPunchStep;
            // Steps cycle 0, 1, 2, 3, 0.
            nextPunchStep = (nextPunchStep + 1) % 4;
            lastPunchStepAt = Time.time;
            return step;
        }

        /// <summary>Records that the cast just ended owes <paramref name="rungCooldown"/> of
        /// its own cooldown against <paramref name="outcomeSeconds"/>, of which
        /// <paramref name="applied"/> was already put on the skill.</summary>
        internal void OweRung(float rungCooldown, float outcomeSeconds, float applied)
        {
            debtRung = rungCooldown;
            debtOutcome = outcomeSeconds;
            debtApplied = applied;
        }

        private void SettleRungDebt()
        {
            if (debtRung <= 0f)
            {
                return;
            }
            // A missing skill, or a stopwatch no longer negative, means the debt is settled.
            if (!cleaveSkill || cleaveSkill.rechargeStopwatch >= 0f)
            {
                debtRung = 0f;
                return;
            }
            float remaining = SukunaCleaveChantState.RungExtra(cleaveSkill, debtRung, debtOutcome);
            // The 0.001 s tolerance stops repricing on rounding noise.
            if (Mathf.Abs(remaining - debtApplied) < 0.001f)
            {
                return;
            }
            // The stopwatch moves only by the difference: applied 2 s and now 3 s lowers it by 1
            // s, adding one second of cooldown.
            cleaveSkill.rechargeStopwatch += debtApplied - remaining;
            GojoSatoruMod.Plugin.Log?.LogInfo($"cleave chant: rung debt repriced was={debtApplied:0.0}s now={remaining:0.0}s "
                + $"keyCd={cleaveSkill.cooldownRemaining:0.#}s");
            // Recording the new figure keeps the next frame from applying the same difference
            // again.
            debtApplied = remaining;
        }

        private void Update()
        {
            if (!body)
            {
                body = GetComponent<CharacterBody>();
            }
            SettleRungDebt();

            if (JujutsuInput.IsBlocked || !body || !body.isPlayerControlled || !Util.HasEffectiveAuthority(gameObject))
            {
                // While paused, the held flags stay as they were; the edge state
                // is cleared either way.
                if (Time.timeScale > 0f)
                {
                    CleaveHeld = false;
                    DismantleHeld = false;
                }
                previousDismantleHeld = false;
                previousDomainHeld = false;
                dismantleBursting = false;
                return;
            }

            bool dismantleHeld = JujutsuInput.GetKey(JujutsuConfig.SideSkill1Key);
            bool domainHeld = JujutsuInput.GetKey(JujutsuConfig.DomainKey);

            // Dismantle: a brief tap fires one punch on release. Holding the
            // key past DismantleHoldThreshold keeps firing while it is held.
            if (dismantleHeld && !previousDismantleHeld)
            {
                // The press time is taken in unscaled time to match the hold threshold.
                dismantlePressedAt = Time.unscaledTime;
                dismantleBursting = false;
            }

            if (dismantleHeld)
            {
                if (!dismantleBursting && Time.unscaledTime - dismantlePressedAt >= DismantleHoldThreshold)
                {
                    dismantleBursting = true;
                }

                if (dismantleBursting && BodyFree)
                {
                    // This fires every frame while bursting, with ExecuteIfReady letting the
                    // cooldown set the pace.
                    dismantleSkill?.ExecuteIfReady();
                }
            }
            else if (previousDismantleHeld)
            {
                // Brief press released: one punch if the cooldown permits.
                if (!dismantleBursting && BodyFree)
                {
                    dismantleSkill?.ExecuteIfReady();
                }
                dismantleBursting = false;
            }

            // Request comes before BodyFree, so a standing domain can be let go even while the
            // body is busy; a cast follows only if no domain took the press.
            if (domainHeld && !previousDomainHeld
                && !DomainDisengage.Request(gameObject, DomainPress.Primary) && BodyFree)
            {
                domainSkill?.ExecuteIfReady();
            }

            DismantleHeld = dismantleHeld;
            previousDismantleHeld = dismantleHeld;
            previousDomainHeld = domainHeld;
        }
    }
}
