/*
 * Charges a fire arrow beside the body for WindupDuration seconds, then fires it and returns to
 * the main state after a short recovery. OnEnter creates the orb, flames and charge flare at the
 * charge point. Each FixedUpdate before launch re-aims the arrow, grows it and draws the gather
 * effects. Once fixedAge reaches the windup, Launch runs exactly once, guarded by the launched
 * flag, and hands the orb and flames to FugaArrowController. OnExit destroys the orb only if that
 * handover never happened.
 */
using EntityStates;
using GojoSatoruMod.Visuals;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    public sealed class SukunaFugaState : BaseSkillState, IPosedState
    {
        internal const float WindupDuration = 1.86f;
        internal const float ExplosionDamage = 40f;
        private const float RecoveryDuration = 0.28f;
        private const float GatherInterval = 0.24f;
        /// <summary>
        /// The flare lives 0.25s past the windup, so it is still alive at release, where
        /// ShowRelease culls it.
        /// </summary>
        private const float ChargeFlareTail = 0.25f;
        private RuntimeOrbVisual arrowVisual;
        private RuntimeFugaProjectileVisual arrowFlames;
        /// <summary>
        /// Set to null once it expires or is culled, so later frames never touch it.
        /// </summary>
        private SukunaFxKit.Layered chargeFlare;

        // Where the unfired arrow is held between frames. Kept off-axis and off the feet
        // so the player can see it while it aims with them.
        private Vector3 projectilePosition;
        private Vector3 direction;
        private float launchedAt;   // fixedAge at release, for the recovery tail
        /// <summary>
        /// An absolute fixedAge value; the first gather fires at 0.24s rather than on the entry
        /// frame.
        /// </summary>
        private float nextGatherAt;
        /// <summary>
        /// Keeps Launch to a single call and switches FixedUpdate over to waiting for the end of
        /// recovery.
        /// </summary>
        private bool launched;

        bool IPosedState.DrivesPose => true;
        GojoCpuPose IPosedState.Pose => GojoCpuPose.FugaCharging;
        float IPosedState.PosePhase => AnimationPhase;
        float IPosedState.PoseBob => 0.06f;
        float IPosedState.PosePitch => -12f;
        bool IPosedState.HoldsSlashPose => false;
        /// <summary>
        /// Priority 30 is the weight this pose carries against other posed states.
        /// </summary>
        int IPosedState.PosePriority => 30;

        // Drives the charge pose: present from the first frame, at full intent by release.
        internal float AnimationPhase => Mathf.Clamp01(fixedAge / WindupDuration);

        public override void OnEnter()
        {
            base.OnEnter();
            direction = GetAimRay().direction.normalized;
            projectilePosition = GetChargePosition(direction);
            // The starting radius 0.42 matches the start of the growth lerp in FixedUpdate, so the
            // first frame does not jump.
            arrowVisual = RuntimeVisuals.CreateOrb(projectilePosition, SukunaAssets.Fire, 0.42f, 0f, GojoTechniqueStyle.Default);
            if (arrowVisual)
            {
                arrowFlames = SukunaFugaVisuals.AddFugaProjectileFlames(arrowVisual.gameObject, direction);
            }
            chargeFlare = SukunaFxKit.Flare("SukunaFugaCharge", projectilePosition,
                SukunaAssets.Fire, 0.9f, 70f, WindupDuration + ChargeFlareTail);
            nextGatherAt = GatherInterval;
            // Aim is held for 2.26s, which covers the windup plus the 0.28s recovery.
            characterBody.SetAimTimer(WindupDuration + 0.4f);
            RoR2.Util.PlaySound("Play_mage_m2_charge", base.gameObject);
            if (base.isAuthority)
            {
                SukunaAssets.PlayFuga(base.characterBody.corePosition);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Charging: the arrow hangs off the dominant wrist, aiming with the player
            // but always visible.
            if (!launched)
            {
                Ray aimRay = GetAimRay();
                direction = aimRay.direction.normalized;
                arrowFlames?.SetDirection(direction);
                projectilePosition = GetChargePosition(direction);
                if (arrowVisual)
                {
                    arrowVisual.SetPosition(projectilePosition);
                    // Grows with the charge — that growth is the readable tell.
                    arrowVisual.SetRadius(Mathf.Lerp(0.42f, 1.05f, Mathf.Clamp01(fixedAge / WindupDuration)));
                    arrowVisual.TriggerPulse(0.08f);
                }
                DrawCharge();

                // This check runs after DrawCharge, so the last charge frame is still drawn before
                // release. With fixed steps the release lands on the first step at or past 1.86s.
                if (fixedAge >= WindupDuration)
                {
                    Launch();
                }
            }
            else if (fixedAge >= launchedAt + RecoveryDuration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        private Vector3 GetChargePosition(Vector3 aimDirection)
        {
            // The point sits 0.48 to the body's right, 0.34 up, and 0.72 along the aim, so it
            // follows the aim while staying off the core.
            return characterBody.corePosition + characterBody.transform.right * 0.48f + Vector3.up * 0.34f + aimDirection * 0.72f;
        }

        // The charge layers a core flare under a gather, and the gather *intensifies* toward
        // release (smaller scatter, a little more output).
        private void DrawCharge()
        {
            // Example: at fixedAge 0.93, intent is 0.5.
            float intent = Mathf.Clamp01(fixedAge / WindupDuration);

            if (chargeFlare != null)
            {
                if (chargeFlare.Alive)
                {
                    chargeFlare.Place(projectilePosition);
                    // The cubic ease keeps the flare small early on. At intent 0.5 the eased value
                    // is 0.125, giving a base size of about 1.09 before flicker, which reaches 3.1
                    // at release.
                    chargeFlare.Size(Mathf.Lerp(0.8f, 3.1f, JujutsuEase.InCubic(intent))
                        * JujutsuEase.FlickerScaled(Time.time, 0.82f, 9f));
                    chargeFlare.Envelope(Mathf.Lerp(0.45f, 1f, intent));
                }
                else
                {
                    chargeFlare = null;   // expired on its own; never touch it again
                }
            }

            if (fixedAge < nextGatherAt)
            {
                return;
            }
            // The next gather is scheduled from the current age, so a late frame never causes
            // back-to-back bursts.
            nextGatherAt = fixedAge + GatherInterval;
            // Scatter narrows from 4.5 to 2, and the mote count rises from 6 to 16. At intent 0.5
            // these are 3.25 and 11.
            SukunaFxKit.Implosion(projectilePosition, SukunaAssets.Fire,
                Mathf.Lerp(4.5f, 2f, intent), 0.24f * 1.15f);
            JujutsuMotes.Burst(projectilePosition, Vector3.up, SukunaAssets.Fire, 1.2f + intent,
                JujutsuMoteKind.Gather, Mathf.RoundToInt(Mathf.Lerp(6f, 16f, intent)));
        }

        private void Launch()
        {
            launched = true;
            launchedAt = fixedAge;
            // The launch point moves off the charge point to 1.4 ahead of the core along the aim.
            projectilePosition = characterBody.corePosition + direction * 1.4f;
            if (arrowVisual)
            {
                arrowVisual.SetPosition(projectilePosition);
                arrowVisual.SetRadius(1.2f);
                arrowVisual.TriggerPulse(0.35f);
            }
            arrowFlames?.SetDirection(direction);

            float empower = SukunaDomainBoost.DamageFactor(characterBody);
            float sizeFactor = SukunaDomainBoost.SizeFactor(characterBody);

            // Example: with damageStat 12 and empower 1, the explosion deals 480 damage with a
            // radius of 26.
            FugaArrowController.Launch(base.gameObject, GetTeam(), projectilePosition,
                direction, damageStat * ExplosionDamage * empower, 26f * sizeFactor, RollCrit(),
                characterBody.transform.right, arrowVisual, arrowFlames);
            arrowVisual = null;   // ownership moved to FugaArrowController
            arrowFlames = null;

            // This log line is written only when the domain boost actually raises damage, and only
            // on the authority.
            if (empower > 1f && isAuthority)
            {
                Plugin.Log.LogInfo($"fuga: fired in shrine "
                    + $"damage={ExplosionDamage * empower:0.#} "
                    + $"radius={26f * sizeFactor:0.#}m "
                    + $"empower=x{empower:0.##} spread=x{sizeFactor:0.##}");
            }

            ShowRelease();
            JujutsuSfxAssets.PlayHeavyWhoosh(projectilePosition, 0.9f);
            RoR2.Util.PlaySound("Play_mage_m2_shoot", base.gameObject);
            AddRecoil(-3f, -5f, -0.8f, 0.8f);
        }

        // A muzzle flare, a spark and a shockwave on the way out, so the release closes
        // around the arrow rather than just stopping.
        private void ShowRelease()
        {
            // The charge flare is culled first, so it does not linger over the release effects.
            CullChargeFlare();
            SukunaFxKit.Muzzle(projectilePosition, direction, SukunaAssets.Fire, 1.6f, 7f, 0.30f);
            SukunaFxKit.Spark("SukunaFugaRelease", projectilePosition,
                SukunaAssets.Fire, 3.4f, RecoveryDuration, -120f);
            SukunaFxKit.Shockwave(projectilePosition, direction, SukunaAssets.Fire, 4.2f, 0.4f);
            JujutsuMotes.Burst(projectilePosition, direction, SukunaAssets.Fire, 2.2f,
                JujutsuMoteKind.Recoil, 30);
            // The feet flex under the shot.
            JujutsuMotes.Burst(characterBody.footPosition, Vector3.up, SukunaAssets.Fire,
                JujutsuFxScale.Of(characterBody, 1.6f), JujutsuMoteKind.Magical, 0);
            JujutsuFxLights.Borrow(projectilePosition,
                Color.Lerp(SukunaAssets.Fire, Color.white, 0.45f), 12f, 18f, 0.14f);
            JujutsuFxShake.Directional(projectilePosition, direction, 0.6f);
            JujutsuFxHitStop.Hold(characterBody, 0.07f, false);
        }

        private void CullChargeFlare()
        {
            if (chargeFlare == null)
            {
                return;
            }
            chargeFlare.Cull();
            chargeFlare = null;
        }

        public override void OnExit()
        {
            // arrowVisual is still set here only if Launch never ran, because Launch clears it
            // after the handover.
            if (arrowVisual)
            {
                EntityState.Destroy(arrowVisual.gameObject);   // if charging was interrupted, don't leak the visual
            }
            // Only the reference is dropped here; nothing is called on the flames.
            arrowFlames = null;
            CullChargeFlare();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
