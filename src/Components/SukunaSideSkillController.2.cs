using EntityStates;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components {
/// <summary>
/// Maps extra keys to the side skills: dismantle tap or hold-burst, and a domain key that closes an
/// open field or starts a new one.
/// </summary>
internal sealed class SukunaSideSkillController : MonoBehaviour {
    [SerializeField] GenericSkill dismantleSkill;
    [SerializeField] GenericSkill cleaveSkill;
    [SerializeField] GenericSkill domainSkill;
    EntityStateMachine bodyMachine;
    CharacterBody body;
    bool previousDismantleHeld;
    bool previousDomainHeld;
    const float DismantleHoldThreshold = 0.075f;
    float dismantlePressedAt;
    bool dismantleBursting;
    float debtRung;
    float debtOutcome;
    float debtApplied;

    internal GenericSkill DismantleSkill => dismantleSkill;
    internal GenericSkill CleaveSkill => cleaveSkill;
    internal GenericSkill DomainSkill => domainSkill;

    void Start() {
        bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        // Cleave falls back to the secondary slot; the other two slots are found by skill name.
        if (!cleaveSkill) { SkillLocator locator = GetComponent<SkillLocator>(); cleaveSkill = locator ? locator.secondary : null; }
        GenericSkill[] slots = GetComponents<GenericSkill>();
        for (int i = 0; i < slots.Length; i++) {
            switch (slots[i].skillName) {
                case "SideDismantle": dismantleSkill = slots[i]; break;
                case "Domain": domainSkill = slots[i]; break;
            }
        }
    }

    internal void Configure(GenericSkill dismantle, GenericSkill secondary, GenericSkill domain) {
        dismantleSkill = dismantle;
        cleaveSkill = secondary;
        domainSkill = domain;
    }

    internal const float PunchStepMemory = 2.9f;
    float lastPunchStepAt = -100f;
    int nextPunchStep;
    internal int ConsumeNextPunchStep() {
        // The four-step punch combo resets after 2.9 s without a punch.
        if (Time.time - lastPunchStepAt > PunchStepMemory) nextPunchStep = 0;
        int step = nextPunchStep;
        nextPunchStep = (nextPunchStep + 1) % 4;
        lastPunchStepAt = Time.time;
        return step;
    }

    internal void OweRung(float rungCooldown, float outcomeSeconds, float applied) {
        debtRung = rungCooldown; debtOutcome = outcomeSeconds; debtApplied = applied;
    }

    void SettleRungDebt() {
        if (debtRung <= 0f) return;
        // Debt is dropped once the cleave cooldown is no longer negative or the skill is gone.
        if (!cleaveSkill || cleaveSkill.rechargeStopwatch >= 0f) { debtRung = 0f; return; }
        float owed = GojoSatoruMod.States.SukunaCleaveChantState.RungExtra(cleaveSkill, debtRung, debtOutcome);
        if (Mathf.Abs(owed - debtApplied) < 0.001f) return;
        // Only the difference from what was already applied is added, so repeated settling does
        // not charge twice.
        cleaveSkill.rechargeStopwatch += debtApplied - owed;
        Plugin.Log?.LogInfo($"cleave chant: rung debt repriced was={debtApplied:0.0}s now={owed:0.0}s " +
            $"keyCd={cleaveSkill.cooldownRemaining:0.#}s");
        debtApplied = owed;
    }

    void Update() {
        if (!body) body = GetComponent<CharacterBody>();
        SettleRungDebt();
        // Remote or blocked input clears held state so no stale edge fires later.
        if (JujutsuInput.IsBlocked || !body || !body.isPlayerControlled || !Util.HasEffectiveAuthority(gameObject)) {
            previousDismantleHeld = false;
            previousDomainHeld = false;
            dismantleBursting = false;
            return;
        }

        bool dismantleHeld = JujutsuInput.GetKey(JujutsuConfig.SideSkill1Key);
        bool domainHeld = JujutsuInput.GetKey(JujutsuConfig.DomainKey);

        if (dismantleHeld && !previousDismantleHeld) {
            dismantlePressedAt = Time.unscaledTime;
            dismantleBursting = false;
        }
        if (dismantleHeld) {
            // A hold longer than 0.075 s turns into a repeating burst; a shorter tap fires once on
            // release.
            if (!dismantleBursting && Time.unscaledTime - dismantlePressedAt >= DismantleHoldThreshold)
                dismantleBursting = true;
            if (dismantleBursting && BodyFree) dismantleSkill?.ExecuteIfReady();
        } else if (previousDismantleHeld) {
            if (!dismantleBursting && BodyFree) dismantleSkill?.ExecuteIfReady();
            dismantleBursting = false;
        }

        // A press first tries to close a standing field; the skill runs only if nothing was
        // closed.
        if (domainHeld && !previousDomainHeld && !DomainDisengage.Request(gameObject, DomainPress.Cleave) && BodyFree)
            domainSkill?.ExecuteIfReady();

        previousDismantleHeld = dismantleHeld;
        previousDomainHeld = domainHeld;
    }

    bool BodyFree => !bodyMachine || bodyMachine.CanInterruptState(InterruptPriority.Skill);
}
}
