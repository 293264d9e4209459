using System;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace GojoSatoruMod.States
{
	/// <summary>
	/// Cleave: a single draw whose hit is delayed to the clip's cut time and thrown as a
	/// cleaving wave toward the aimed point. A head start carried over from
	/// <see cref="SukunaCleaveChantState"/> skips the part of the clip already spent charging.
	/// </summary>
	public sealed class SukunaCleaveState : BaseSkillState, IPosedState
	{
		internal const float Damage = 7.5f;
		internal const float Radius = 7f;

		/// <summary>The clip length at attack speed 1.</summary>
		internal const float BaseDuration = 0.78f;

		/// <summary>The fraction of the clip at which the cut lands.</summary>
		internal const float FireAt = 0.48f;

		/// <summary>Time already spent in the chant before the draw was released.</summary>
		internal float HeadStart;

		internal static float DurationFor(float attackSpeed)
		{
			return BaseDuration / Mathf.Max(0.1f, attackSpeed);
		}

		private float duration;
		private Vector3 target;
		private bool fromWire;

		// The view axes, captured on entry, used to offset the two flying blades.
		private Vector3 effectRight;
		private Vector3 effectUp;
		private bool fired;

		bool IPosedState.DrivesPose => true;
		GojoCpuPose IPosedState.Pose => GojoCpuPose.RightSlash;
		float IPosedState.PosePhase => AnimationPhase;
		float IPosedState.PoseBob => 0f;
		float IPosedState.PosePitch => -9f;
		bool IPosedState.HoldsSlashPose => true;
		int IPosedState.PosePriority => 10;

		internal float AnimationPhase => duration > 0f ? Mathf.Clamp01(fixedAge / duration) : 0f;

		public override void OnEnter()
		{
			base.OnEnter();
			duration = DurationFor(attackSpeedStat);
			// The head start jumps the clip forward, clamped so it never passes the clip end.
			fixedAge = Mathf.Clamp(HeadStart, 0f, duration);
			Ray aimRay = GetAimRay();
			// A state received over the network keeps the sender's target instead of searching
			// again.
			if (!fromWire)
			{
				target = FindTargetPoint(aimRay);
			}
			effectRight = Vector3.Cross(Vector3.up, aimRay.direction);
			// Aiming straight up or down makes the cross product near zero, so the body's right is
			// used instead.
			if (effectRight.sqrMagnitude < 0.01f)
			{
				effectRight = characterBody.transform.right;
			}
			effectRight.Normalize();
			effectUp = Vector3.Cross(aimRay.direction, effectRight).normalized;
			characterBody.SetAimTimer(duration - fixedAge + 0.35f);
			GojoModelAnimator.Find(characterBody)?.TriggerDismantle(Mathf.Max(0.1f, duration - fixedAge));
			Gather();
			if (isAuthority)
			{
				SukunaAssets.PlayCleaveCall(characterBody.corePosition);
				SukunaAssets.TryPlayVoice(characterBody.corePosition, 0.1f,
					SukunaAssets.KnowYourPlaceSound, SukunaAssets.IdiotSound, SukunaAssets.Voice8Sound);
			}
		}

		public override void OnSerialize(global::UnityEngine.Networking.NetworkWriter writer)
		{
			base.OnSerialize(writer);
			writer.Write(target);
			writer.Write(HeadStart);
		}

		public override void OnDeserialize(global::UnityEngine.Networking.NetworkReader reader)
		{
			base.OnDeserialize(reader);
			target = reader.ReadVector3();
			HeadStart = reader.ReadSingle();
			fromWire = true;
		}

		/// <summary>
		/// The wind-up in front of the body: an implosion over the time left before the cut,
		/// and a burst of motes along the aim.
		/// </summary>
		private void Gather()
		{
			Ray aimRay = GetAimRay();
			Vector3 direction = aimRay.direction.normalized;
			if (direction.sqrMagnitude < 0.01f)
			{
				direction = characterBody.transform.forward;
			}
			Vector3 origin = characterBody.corePosition + direction * 1.2f;
			// The implosion is skipped when less than 0.05 s remains before the cut, as after a
			// long head start.
			float lead = duration * FireAt - fixedAge;
			if (lead > 0.05f)
			{
				SukunaFxKit.Implosion(origin, SukunaAssets.Slash,
					JujutsuFxScale.Of(characterBody, 2.4f), lead, false);
			}
			JujutsuMotes.Burst(origin, direction, SukunaAssets.Crimson, 1.3f, JujutsuMoteKind.Blue, 10);
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (!fired && fixedAge >= duration * FireAt)
			{
				fired = true;
				JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, FireAt);
				JujutsuSfxAssets.PlaySlashVariant(0, characterBody.corePosition, 0.34f);
				JujutsuSfxAssets.PlaySlashVariant(1, characterBody.corePosition, 0.30f);

				// Re-read at fire: the player may have turned since the draw began.
				Ray aimRay = GetAimRay();
				Vector3 direction = aimRay.direction.normalized;
				if (direction.sqrMagnitude < 0.01f)
				{
					direction = characterBody.transform.forward;
				}
				Vector3 origin = characterBody.corePosition + direction * 1.2f;
				Vector3 toTarget = target - origin;
				float reach = Mathf.Max(1f, toTarget.magnitude);
				Vector3 aim = toTarget / reach;

				// The hit delay reach / 156 matches the first blade's 156 m/s flight, so damage
				// lands when the blade arrives. Reach is floored at 1 m to avoid dividing by zero.
				TravellingBladeController.DelayedSphere(gameObject, GetTeam(), target, Radius,
					reach / 156f, damageStat * Damage,
					aim * 1400f + Vector3.up * 450f, RollCrit(), 1f, DamageTypeCombo.GenericSecondary, true);

				float weight = JujutsuFxScale.Weight(Damage);
				SukunaFxKit.Muzzle(origin, aim, SukunaAssets.Slash, 1.1f, 4.5f, 0.2f);
				JujutsuMotes.Burst(origin, aim, SukunaAssets.Slash, 1.5f, JujutsuMoteKind.Crimson, 16);
				JujutsuFxShake.Directional(origin, aim, weight * 0.45f);
				SukunaFxKit.FlyingBlade(origin + effectRight * 0.3f, aim,
					156f, reach,
					SukunaAssets.Slash, 16.45f, 38f, landed =>
					{
						JujutsuImpact.Detonate(landed, SukunaAssets.Slash, Radius, weight, true, true);
					});
				SukunaFxKit.FlyingBlade(origin - effectRight * 0.3f + effectUp * 0.25f, aim, 142f,
					reach, SukunaAssets.Crimson, 14.7f, -38f,
					null);
			}
			// Ending on the same tick as firing is possible when the head start reaches the clip
			// end.
			if (fixedAge >= duration && isAuthority)
			{
				outer.SetNextStateToMain();
			}
		}

		/// <summary>
		/// Prefer a creature near the aim ray; otherwise use whatever the ray struck, or a point
		/// at full reach.
		/// </summary>
		private Vector3 FindTargetPoint(Ray aimRay)
		{
			CharacterBody aimed = FindAimedBody(aimRay);
			if (aimed)
			{
				return aimed.corePosition;
			}

			int mask = (int)LayerIndex.world.mask | (int)LayerIndex.entityPrecise.mask;
			// The sphere cast is the fallback when no enemy lies within 18 degrees and 36 m. A
			// hurtbox hit snaps to that body's core.
			if (Physics.SphereCast(aimRay, AimAssistRadius, out RaycastHit hit, Reach, mask,
				    QueryTriggerInteraction.Collide))
			{
				HurtBox box = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
				if (box && box.healthComponent && box.healthComponent.body)
				{
					return box.healthComponent.body.corePosition;
				}
				return hit.point;
			}

			return aimRay.origin + aimRay.direction * Reach;
		}

		internal const float Reach = 36f;
		internal const float AimAssistAngle = 18f;
		private const float AimAssistRadius = 2f;

		private CharacterBody FindAimedBody(Ray aimRay)
		{
			// All teams but neutral and the caster's own. Line of sight is ignored, and the
			// smallest angle to the aim wins.
			TeamMask mask = TeamMask.allButNeutral;
			mask.RemoveTeam(GetTeam());
			BullseyeSearch search = new BullseyeSearch
			{
				searchOrigin = aimRay.origin,
				searchDirection = aimRay.direction,
				maxDistanceFilter = Reach,
				maxAngleFilter = AimAssistAngle,
				teamMaskFilter = mask,
				filterByLoS = false,
				sortMode = BullseyeSearch.SortMode.Angle
			};
			search.RefreshCandidates();
			search.FilterOutGameObject(gameObject);
			foreach (HurtBox h in search.GetResults())
			{
				if (!h || !h.healthComponent || !h.healthComponent.alive || !h.healthComponent.body)
				{
					continue;
				}
				return h.healthComponent.body;
			}
			return null;
		}

		public override InterruptPriority GetMinimumInterruptPriority()
		{
			return InterruptPriority.PrioritySkill;
		}
	}
}
