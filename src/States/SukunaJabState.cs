using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using static GojoSatoruMod.States.GojoStateUtils;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// Sukuna's melee chain: three blows of growing reach and weight, then a finisher that also throws a
    /// travelling slash down the aim line. The step comes from the body's <see cref="SukunaSideSkillController"/>.
    /// </summary>
    public sealed class SukunaJabState : BaseSkillState
    {
        // Reach tuned for the chonky katana and heavier blows.
        private const float ReachBase = 1.35f;
        /// <summary>
        /// Each later step reaches further: step 0 centres the blow 1.35 m ahead, step 3 at 1.35 +
        /// 3 × 0.12 = 1.71 m.
        /// </summary>
        private const float ReachPerStep = 0.12f;
        // Damage coefficients for each step of the chain.
        internal const float FirstDamage = 2f;
        internal const float SecondDamage = 2.2f;
        internal const float ThirdDamage = 2.6f;
        internal const float FinisherDamage = 4.6f;
        internal const float FinisherImpact = 5.8f;
        internal const float FinisherSlashDamage = 0.6f;
        internal const float FinisherSlashReach = 9f;
        internal const float RestoreMultiplier = 1f;
        internal const float ThirdRestoreMultiplier = 1.2f;
        internal const float FinisherRestoreMultiplier = 0.9f;
        /// <summary>
        /// 9 × 1 = 9 energy for the opening and second blows; step 2 restores 10.8 outright, which
        /// equals 9 × ThirdRestoreMultiplier.
        /// </summary>
        internal static float RestorePerHit => 9f * RestoreMultiplier;
        /// <summary>
        /// 14 × 0.9 = 12.6 energy when the finisher connects.
        /// </summary>
        internal static float RestorePerFinisher => 14f * FinisherRestoreMultiplier;
        private float duration;
        private Vector3 aimDirection;
        private bool attacked;
        private bool rightHand;

        /// <summary>This bout's place in the chain (0 fresh, 1–3 mid-chain) — resolved in <see cref="OnEnter"/>
        /// from the body's <see cref="SukunaSideSkillController"/>.</summary>
        private int comboStep;
        // Per-step tuning, resolved in OnEnter: the blow comes down that far into the (attack-speed
        // shortened) swing, lands for the listed multiple of damage, pushes harder, carries past the
        // target, and restores Cursed Energy at its own rate.
        private float hitFrame, damageCoefficient, hitRadius, hitForce, lungeDistance, energyRestored;

        /// <summary>The clear at the end of the chain — one deliberate blow instead of another flick.</summary>
        private bool finisher;

        /// <summary>The Heian form follows each blow with a second, lower cut.</summary>
        private bool heian;

        /// <summary>Second, weaker stroke of the low-stance cut — the blow passes under the target.</summary>
        private bool lowerPending;
        private float lowerDueAt;
        private Vector3 lowerOffset;
        private const float LowerStrikeWeight = 0.10f;

        public override void OnEnter()
        {
            base.OnEnter();
            SukunaSideSkillController sideSkillController = characterBody.GetComponent<SukunaSideSkillController>();
            // Consuming the step advances the controller's chain, so each entry takes the next
            // step; with no controller every swing is the opening blow.
            comboStep = sideSkillController ? sideSkillController.ConsumeNextPunchStep() : 0;
            // Must run before the attack-speed division below, since it writes the base duration
            // that division shortens.
            ConfigureComboStep();
            heian = GojoSatoruMod.Components.SukunaForm.Of(characterBody) == GojoSatoruMod.Components.SukunaFormKind.Heian;
            // The floor of 0.1 caps the speed-up at tenfold and guards against a zero or negative
            // attack speed; at attack speed 2 the 1.2 s opener takes 0.6 s.
            duration /= Mathf.Max(0.1f, attackSpeedStat);
            aimDirection = GetAimRay().direction.normalized;
            characterBody.SetAimTimer(duration + 0.25f);

            // Face the aim while slashing; the yaw stands until the next entry turns it again.
            if (characterDirection)
            {
                Vector3 flat = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
                // A near-vertical aim flattens to almost nothing, so the facing is left as it was
                // rather than set to a degenerate vector.
                if (flat.sqrMagnitude > 0.01f) characterDirection.forward = flat;
            }

            // Odd steps swing with the right hand, even steps with the left, which also mirrors
            // the swing arc.
            rightHand = (comboStep % 2) != 0;
            JujutsuSfxAssets.PlayMeleeLight(characterBody.corePosition);
            GojoModelAnimator.Find(characterBody)?.TriggerPunch(rightHand, duration, comboStep, hitFrame, true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, 0.7f);

            // Each step is the body travelling along the strike, landing as the blow connects.
            ApplyLunge();

            // hitFrame is a fraction of the shortened duration, so the blow lands at the same
            // point in the swing at any attack speed.
            if (!attacked && fixedAge >= duration * hitFrame)
            {
                attacked = true;
                Vector3 horizontalAim = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
                // Falls back to the body's forward when aiming straight up or down, so the hit
                // centre never collapses onto the body.
                if (horizontalAim.sqrMagnitude < 0.01f) horizontalAim = characterBody.transform.forward;
                Vector3 center = characterBody.corePosition + (horizontalAim * (ReachBase + (comboStep * ReachPerStep)));

                ShowSwing(center, horizontalAim);
                if (isAuthority)
                {
                    // Only the authority rolls and fires the hit, so damage is dealt once, not
                    // once per client.
                    var blackFlash = BlackFlash.Roll(1f, characterBody);
                    if (GojoMeleeAttackUtility.Fire(gameObject, characterBody, GetTeam(), center, hitRadius,
                            damageStat * damageCoefficient * blackFlash.Multiplier,
                            horizontalAim * hitForce,
                            RollCrit() || blackFlash.Landed,
                            DamageTypeCombo.GenericPrimary,
                            blackFlash.ProcMask) > 0)
                    {
                        if (blackFlash.Landed) BlackFlash.Strike(characterBody, center, "Sukuna");
                        JujutsuSfxAssets.PlayMeleeHeavy(center);
                        // One impact for the whole strike.
                        JujutsuImpact.Strike(center, horizontalAim, SukunaAssets.Crimson,
                            Mathf.Max(hitRadius, JujutsuFxScale.Of(characterBody, 1.4f)),
                            JujutsuFxScale.Weight(damageCoefficient), true, true);
                        // The finisher carries the weight of the string it closes.
                        if (finisher) JujutsuFxHitStop.Hold(characterBody, 0.055f);
                        // Energy is restored only when at least one target was struck.
                        characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(energyRestored);
                        SukunaAssets.TryPlayVoice(characterBody.corePosition, 0.08f,
                            SukunaAssets.LaughSound, SukunaAssets.Laugh2Sound, SukunaAssets.Voice3Sound);
                    }
                    // Queued whether or not the high blow connected; it waits on the authority for
                    // its delay to pass.
                    if (heian)
                    {
                        // The heian low stance: the cut passes under its target too, a beat after the high blow.
                        lowerPending = true;
                        // Stored as a local-space offset so the low cut follows the body if it has
                        // moved during the delay.
                        lowerDueAt = fixedAge + 0.08f / Mathf.Max(0.1f, attackSpeedStat);
                        lowerOffset = center - characterBody.corePosition;
                    }
                }

                // Runs on every peer; the capsule damage and the effects inside are not gated on
                // authority here.
                if (finisher) ThrowFinisherSlash();
            }

            // Only the authority ever sets lowerPending, so only it fires the low cut.
            if (lowerPending && fixedAge >= lowerDueAt)
            {
                FireLowerBlow();
            }

            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        /// <summary>Second stroke of the low stance: the katana sweeps under the target at reduced damage
        /// and proc coefficient.</summary>
        private void FireLowerBlow()
        {
            // Cleared first so neither a second tick nor OnExit can fire the same cut twice.
            lowerPending = false;
            // A dead or missing body deals no trailing cut.
            if (!characterBody || (healthComponent && !healthComponent.alive)) return;
            Vector3 center = characterBody.corePosition + lowerOffset;
            if (GojoMeleeAttackUtility.Fire(gameObject, characterBody, GetTeam(), center, hitRadius,
                    damageStat * damageCoefficient * 0.35f, Vector3.zero, RollCrit(),
                    DamageTypeCombo.GenericPrimary, default(ProcChainMask), 0.35f) > 0)
            {
                JujutsuImpact.Strike(center, lowerOffset, SukunaAssets.Crimson,
                    JujutsuFxScale.Of(characterBody, FinisherRestoreMultiplier), LowerStrikeWeight, cut: true,
                    blastRing: false);
            }
        }

        /// <summary>The chain's final cut throws a wave of searing edge down the line it was swung.</summary>
        private void ThrowFinisherSlash()
        {
            Vector3 aim = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
            if (aim.sqrMagnitude < 0.01f)
            {
                aim = characterBody.transform.forward;
            }
            Vector3 start = characterBody.corePosition + aim * 1.6f;
            // The capsule spans from 1.6 to 10.6 units ahead of the core.
            Vector3 end = start + aim * FinisherSlashReach;

            JujutsuDamageUtility.FireCapsule(
                gameObject,
                GetTeam(),
                start,
                end,
                1.6f,
                damageStat * FinisherSlashDamage,
                aim * 300f,
                RollCrit(),
                0.4f,
                DamageTypeCombo.GenericPrimary,
                null,
                null,
                true);

            float weight = JujutsuFxScale.Weight(FinisherImpact);
            SukunaFxKit.FlyingBlade(
                start, aim, 52f, 9f,
                SukunaAssets.Slash, 6.4f, 34f,
                delegate (Vector3 landed)
                {
                    JujutsuImpact.Cut(landed, aim, SukunaAssets.Slash, 5.5f, weight);
                });
            SukunaFxKit.FlyingBlade(
                start, aim, 46f, 9f,
                SukunaAssets.Crimson, 5.6f, -34f, null);
            SukunaFxKit.Muzzle(start, aim, SukunaAssets.Slash, FinisherRestoreMultiplier, 3.4f, 0.2f);
            JujutsuSfxAssets.PlaySlashVariant(2, start, 0.34f);
        }

        /// <summary>One blurred sweep of the katana, edge-forward, across the strike.
        /// Swings from the shoulders — a clean horizontal arc at every reach — lifting on the finisher,
        /// and mirrored per hand.</summary>
        private void ShowSwing(Vector3 centre, Vector3 aim)
        {
            float side;
            if (!finisher)
            {
                // Tilt is ±32° by hand plus 9° per step: step 0 gives -32°, step 1 gives 41°, step
                // 2 gives -14°. The finisher is fixed at 74°.
                side = (rightHand ? 32f : -32f) + comboStep * 9f;
            }
            else
            {
                side = 74f;
            }
            Vector3 perpendicular = Vector3.Cross(Vector3.up, aim);
            if (perpendicular.sqrMagnitude < 0.0001f)
            {
                perpendicular = characterBody.transform.right;
            }
            Vector3 lift = Quaternion.AngleAxis(side, aim) * perpendicular.normalized;
            SukunaFxKit.Swing(centre, aim, lift,
                finisher ? SukunaAssets.Slash : SukunaAssets.Crimson,
                JujutsuFxScale.Of(characterBody, 1.2f),
                finisher ? 0.55f : 0.34f, finisher ? 0.3f : 0.2f);
        }

        /// <summary>Per-chain tuning of the flurry's beats — see the field doc above.</summary>
        private void ConfigureComboStep()
        {
            finisher = false;
            switch (comboStep)
            {
                case 1:
                    duration = 1.28f; hitFrame = 0.36f; damageCoefficient = SecondDamage;
                    hitRadius = 2.9f; hitForce = 1000f; lungeDistance = 0.6f; energyRestored = RestorePerHit;
                    break;
                case 2:
                    duration = 1.44f; hitFrame = 0.40f; damageCoefficient = ThirdDamage;
                    hitRadius = 3.1f; hitForce = 1300f; lungeDistance = 0.7f; energyRestored = 10.8f;
                    break;
                case 3: // the clear — the longest, heaviest step of the chain, with a slam of its own
                    duration = 1.92f; hitFrame = 0.45f; damageCoefficient = FinisherDamage;
                    hitRadius = 3.9f; hitForce = 2600f; lungeDistance = 1.10f; energyRestored = RestorePerFinisher;
                    finisher = true;
                    break;
                // Any step outside 1–3 lands here, so an unexpected value restarts the chain
                // instead of leaving the tuning unset.
                default: // opening blow (also the fallback for a lost step)
                    duration = 1.2f; hitFrame = 0.33f; damageCoefficient = FirstDamage;
                    hitRadius = 2.8f; hitForce = 900f; lungeDistance = 0.55f; energyRestored = RestorePerHit;
                    break;
            }
        }

        /// <summary>The body commits to the blow: it glides a little further with each step (the finisher
        /// the longest), arriving as the blow lands.</summary>
        private void ApplyLunge()
        {
            GlideIntoBlow(
                characterMotor,
                isAuthority,
                aimDirection,
                lungeDistance,
                fixedAge,
                duration,
                hitFrame);
        }

        public override void OnExit()
        {
            // The heian low stance is part of the swing (the swoop below the target is in flight).
            if (lowerPending && isAuthority) FireLowerBlow();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Holds priority until both the high blow and any pending low cut have landed, so
            // lesser inputs cannot cut the swing short.
            return attacked && !lowerPending ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
        }
    }
}
