/*
 * A spin kick that hits once all around the body. On entry it scales a 0.72-second swing by attack
 * speed, turns the body to the flattened aim, starts the kick animation and plants effects at the
 * feet. Each fixed tick slows movement and glides the body along the aim. At 48% of the swing it
 * shows the sweep and, on the authority only, fires one radial hit; if anything was hit it adds
 * impact effects and hit stop, restores Cursed Energy and may play a voice line. After the full
 * duration the authority returns to the main state.
 */
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using static GojoSatoruMod.States.GojoStateUtils;

namespace GojoSatoruMod.States
{
    public sealed class SukunaKickState : EntityStates.BaseSkillState
    {
        internal const float Damage = 4.5f;
        internal const float Impact = 7.7f;
        private const float HitPhase = 0.48f;
        /// <summary>
        /// Used both as the glide distance and as the size of the implosion planted at the feet.
        /// </summary>
        private const float TurnDistance = 2.6f;
        /// <summary>
        /// Used as the radius of the damage, the impact detonation and the shockwave, so the
        /// effects match the reach.
        /// </summary>
        internal const float HitRadius = 6.1f;
        private const float HitLift = 0.15f;
        private float duration;
        private Vector3 aimDirection;
        private bool attacked;

        public override void OnEnter()
        {
            base.OnEnter();
            // The clamp keeps a zero or tiny attack speed from dividing by zero: at 1.5 the swing
            // lasts 0.48 s, and at 0 it is capped at 7.2 s.
            duration = 0.72f / Mathf.Max(0.1f, attackSpeedStat);
            aimDirection = GetAimRay().direction.normalized;
            characterBody.SetAimTimer(duration + 0.3f);
            if (characterDirection)
            {
                Vector3 flat = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
                if (flat.sqrMagnitude > 0.01f)
                {
                    characterDirection.forward = flat;
                }
            }

            GojoModelAnimator.Find(characterBody)?.TriggerSpinKick(duration, HitPhase);
            JujutsuSfxAssets.PlayMeleeHeavy(characterBody.corePosition);
            // Runs after duration is set, because the implosion lasts duration * HitPhase and so
            // closes as the kick lands.
            Plant();
        }

        private void Plant()
        {
            SukunaFxKit.Implosion(
                characterBody.footPosition, SukunaAssets.Crimson,
                JujutsuFxScale.Of(characterBody, TurnDistance), duration * HitPhase);
            JujutsuMotes.Burst(
                characterBody.footPosition, Vector3.up, SukunaAssets.Crimson,
                JujutsuFxScale.Of(characterBody, 0.9f), JujutsuMoteKind.Ember);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            SlowMovementDuringAttack(characterMotor, isAuthority, 0.45f);
            ApplyLunge();

            // The attacked flag makes the hit fire once, on the first tick at or past the hit
            // phase. At 1.5 attack speed that is about 0.23 s.
            if (!attacked && fixedAge >= duration * HitPhase)
            {
                attacked = true;
                Vector3 centre = characterBody.corePosition + Vector3.up * HitLift;
                ShowSweep(centre);

                // The sweep is shown on every instance, but damage, energy and hit reactions run
                // only on the authority.
                if (isAuthority)
                {
                    int hits = GojoMeleeAttackUtility.FireRadial(
                        gameObject,
                        characterBody,
                        GetTeam(),
                        centre,
                        HitRadius,
                        damageStat * Damage,
                        3900f,
                        1000f,
                        RollCrit(),
                        DamageTypeCombo.GenericSecondary);
                    // The hit count gates every reward, so a kick that hits nothing restores no
                    // energy and causes no hit stop.
                    if (hits > 0)
                    {
                        JujutsuSfxAssets.PlayMeleeHeavy(characterBody.corePosition);
                        JujutsuImpact.Detonate(
                            centre, SukunaAssets.Crimson, HitRadius,
                            JujutsuFxScale.Weight(Impact), true, true);
                        JujutsuFxHitStop.Hold(characterBody, 0.06f);
                        characterBody.GetComponent<CursedEnergyController>()
                            ?.RestoreFromMelee(12f);
                        SukunaAssets.TryPlayVoice(
                            characterBody.corePosition, 0.16f,
                            SukunaAssets.LaughSound, SukunaAssets.Laugh2Sound,
                            SukunaAssets.Voice3Sound);
                    }
                }
            }

            // Only the authority ends the state. Other instances follow the state machine.
            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        private void ShowSweep(Vector3 centre)
        {
            SukunaFxKit.Shockwave(centre, Vector3.up, SukunaAssets.Crimson, HitRadius, 0.4f, false);

            // When the aim is straight up or down its flat projection is near zero, so the body's
            // forward is used instead.
            Vector3 aim = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
            if (aim.sqrMagnitude < 0.01f)
            {
                aim = characterBody.transform.forward;
            }
            Vector3 perpendicular = Vector3.Cross(Vector3.up, aim);
            if (perpendicular.sqrMagnitude < 0.0001f)
            {
                perpendicular = characterBody.transform.right;
            }
            SukunaFxKit.Swing(centre, aim,
                Quaternion.AngleAxis(18f, aim) * perpendicular.normalized,
                SukunaAssets.Slash, 5.185f, 0.7f, 0.26f);
            JujutsuMotes.Burst(
                characterBody.footPosition, Vector3.up, SukunaAssets.Crimson, 3.05f,
                JujutsuMoteKind.Ember);
        }

        private void ApplyLunge()
        {
            GlideIntoBlow(
                characterMotor,
                isAuthority,
                aimDirection,
                TurnDistance,
                fixedAge,
                duration,
                HitPhase);
        }
        /// <summary>
        /// Skill priority holds for the whole state and is not lowered after the hit lands.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
        {
            return EntityStates.InterruptPriority.Skill;
        }
    }
}
