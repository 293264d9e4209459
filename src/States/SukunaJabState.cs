using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using static GojoSatoruMod.States.GojoStateUtils;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// One punch of the four-step combo. The step comes from SukunaSideSkillController, and step 3
    /// is the finisher that also throws a flying slash.
    /// </summary>
    public sealed class SukunaJabState : EntityStates.BaseSkillState
    {
        /// <summary>
        /// Damage coefficients are multiplied by damageStat when the hit fires.
        /// </summary>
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
        internal static float RestorePerHit
        {
            get { return 9f; }
        }
        internal static float RestorePerFinisher
        {
            get { return 12.599999f; }
        }

        private float duration;
        private Vector3 aimDirection;
        private bool attacked;
        private bool rightHand;
        private int comboStep;
        private float hitFrame;
        private float damageCoefficient;
        private float hitRadius;
        private float hitForce;
        private float lungeDistance;
        private float energyRestored;
        private bool finisher;

        public override void OnEnter()
        {
            base.OnEnter();

            SukunaSideSkillController side = characterBody.GetComponent<SukunaSideSkillController>();
            // Without the side controller every jab uses step 0, so the combo never advances.
            comboStep = side ? side.ConsumeNextPunchStep() : 0;
            ConfigureComboStep();
            // This must run after ConfigureComboStep, which overwrites duration. The 0.1 floor
            // guards the division: at attack speed 2 the 1.2 s first punch lasts 0.6 s, and at 0
            // it lasts 12 s.
            duration /= Mathf.Max(0.1f, attackSpeedStat);
            aimDirection = GetAimRay().direction.normalized;

            characterBody.SetAimTimer(duration + 0.25f);
            if (characterDirection)
            {
                Vector3 flat = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
                // When aiming almost straight up or down the flattened vector is near zero, so
                // facing is left unchanged.
                if (flat.sqrMagnitude > 0.01f)
                {
                    characterDirection.forward = flat;
                }
            }

            // Steps 1 and 3 use the right hand; steps 0 and 2 use the left.
            rightHand = (comboStep & 1) != 0;
            JujutsuSfxAssets.PlayMeleeLight(characterBody.corePosition);
            GojoModelAnimator.Find(characterBody)?.TriggerPunch(rightHand, duration, comboStep, hitFrame, true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            SlowMovementDuringAttack(characterMotor, isAuthority, 0.7f);
            ApplyLunge();

            // The hit fires once, at hitFrame of the scaled duration. For example, step 2 at speed
            // 1 hits at 1.44 × 0.4 = 0.576 s.
            if (!attacked && fixedAge >= duration * hitFrame)
            {
                attacked = true;
                Vector3 aim = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
                // Fall back to body forward when the aim is vertical and flattens to nothing.
                if (aim.sqrMagnitude < 0.01f)
                {
                    aim = characterBody.transform.forward;
                }
                // Reach grows with the step: 1.35 at step 0, up to 1.71 at step 3.
                Vector3 centre = characterBody.corePosition + aim * (1.35f + comboStep * 0.12f);

                // The swing visual plays on every instance; only the authority deals damage.
                ShowSwing(centre, aim);
                if (isAuthority)
                {
                    int hits = GojoMeleeAttackUtility.Fire(
                        gameObject,
                        characterBody,
                        GetTeam(),
                        centre,
                        hitRadius,
                        damageStat * damageCoefficient,
                        aim * hitForce,
                        RollCrit(),
                        DamageTypeCombo.GenericPrimary);
                    // Energy, hit-stop and voice happen only when something was struck.
                    if (hits > 0)
                    {
                        JujutsuSfxAssets.PlayMeleeHeavy(centre);
                        JujutsuImpact.Strike(centre, aim, SukunaAssets.Crimson, Mathf.Max(hitRadius, JujutsuFxScale.Of(characterBody, 1.4f)), JujutsuFxScale.Weight(damageCoefficient), true, true);
                        if (finisher)
                        {
                            JujutsuFxHitStop.Hold(characterBody, 0.055f);
                        }
                        characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(energyRestored);
                        SukunaAssets.TryPlayVoice(characterBody.corePosition, 0.08f, SukunaAssets.LaughSound, SukunaAssets.Laugh2Sound, SukunaAssets.Voice3Sound);
                    }
                }

                // The finisher slash is thrown whether or not the punch connected.
                if (finisher)
                {
                    ThrowFinisherSlash();
                }
            }

            // Only the authority ends the state.
            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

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
                JujutsuFxScale.Of(characterBody, ThirdRestoreMultiplier),
                finisher ? 0.55f : 0.34f, finisher ? 0.3f : 0.2f);
        }

        /// <summary>
        /// Any step other than 1–3, including negatives, gets the first-punch values. finisher is
        /// reset first so only step 3 sets it.
        /// </summary>
        private void ConfigureComboStep()
        {
            finisher = false;
            switch (comboStep)
            {
                case 1:
                    duration = 1.28f;
                    hitFrame = 0.36f;
                    damageCoefficient = SecondDamage;
                    hitRadius = 2.9f;
                    hitForce = 1000f;
                    lungeDistance = FinisherSlashDamage;
                    energyRestored = RestorePerHit;
                    break;
                case 2:
                    duration = 1.44f;
                    hitFrame = 0.4f;
                    damageCoefficient = ThirdDamage;
                    hitRadius = 3.1f;
                    hitForce = 1300f;
                    lungeDistance = 0.7f;
                    // This equals RestorePerHit × ThirdRestoreMultiplier: 9 × 1.2 = 10.8.
                    energyRestored = 10.8f;
                    break;
                case 3:
                    duration = 1.92f;
                    hitFrame = 0.45f;
                    damageCoefficient = FinisherDamage;
                    hitRadius = 3.9f;
                    hitForce = 2600f;
                    lungeDistance = 1.1f;
                    energyRestored = RestorePerFinisher;
                    finisher = true;
                    break;
                default:
                    duration = 1.2f;
                    hitFrame = 0.33f;
                    damageCoefficient = FirstDamage;
                    hitRadius = 2.8f;
                    hitForce = 900f;
                    lungeDistance = 0.55f;
                    energyRestored = RestorePerHit;
                    break;
            }
        }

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
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
        {
            // Before the hit lands only PrioritySkill can interrupt. After it, anything can cancel
            // the recovery.
            return !attacked ? EntityStates.InterruptPriority.PrioritySkill : EntityStates.InterruptPriority.Any;
        }
    }
}
