/*
 * Throws one Dismantle slash per entry and returns to the main state almost at once. OnEnter takes
 * the slash index from the body's blade magazine, or a random 0–5 without one. FireSlash turns
 * that index into a sideways swing and downward fan, runs a damaging sweep from the aim origin to
 * the first world hit or full range, and flies a visual blade from the hand to that same end.
 */
using System;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
	/// <summary>
	/// Dismantle: each press throws one slash at the aim. The slash's place in the sequence
	/// sets its side-to-side swing and vertical fan, its sound variant and its colour.
	/// </summary>
	public sealed class SukunaDismantleState : BaseSkillState, IPosedState
	{
		internal const float DamagePerSlash = 1f;

		private const float SlashRange = 400f;
		private const float SlashSpeed = 184f;
		private const float VerticalFan = 4.8f;

		private const float OriginShare = 0.1f;

		private const float MaxOriginDrop = 0.9f;

		private const float AimShare = 0.003f;
		private const float SideAimShare = 0.008f;

		private float duration;
		private int slashIndex;
		private bool fired;
		bool IPosedState.DrivesPose => true;
		GojoCpuPose IPosedState.Pose => GojoCpuPose.Dismantle;
		float IPosedState.PosePhase => AnimationPhase;
		float IPosedState.PoseBob => 0f;
		float IPosedState.PosePitch => -7f;
		bool IPosedState.HoldsSlashPose => true;
		int IPosedState.PosePriority => 30;

		internal float AnimationPhase => duration > 0f ? Mathf.Clamp01(fixedAge / duration) : 0f;

		public override void OnEnter()
		{
			base.OnEnter();
			// At 0.001 s the fire check (0.00012 s) and the exit check both pass on the first
			// fixed tick, so the slash and the return to main share one tick.
			duration = 0.001f;
			characterBody.SetAimTimer(0.08f);
			SukunaBladeMagazine magazine = characterBody.GetComponent<SukunaBladeMagazine>();
			// Sequence minus one, floored at 0, is the index; index 0 gives a straight, level
			// slash.
			slashIndex = magazine ? Mathf.Max(0, magazine.Sequence - 1) : UnityEngine.Random.Range(0, 6);
			GojoModelAnimator.Find(characterBody)?.TriggerDismantle(0.5f);
			if (isAuthority)
			{
				SukunaAssets.PlayDismantleCall(characterBody.corePosition);
				SukunaAssets.TryPlayVoice(characterBody.corePosition, 0.015f,
					SukunaAssets.IdiotSound, SukunaAssets.KnowYourPlaceSound, SukunaAssets.Voice7Sound);
			}
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (!fired && fixedAge >= duration * 0.12f)
			{
				fired = true;
				FireSlash(slashIndex);
			}
			if (fixedAge >= duration && isAuthority)
			{
				outer.SetNextStateToMain();
			}
		}

		private void FireSlash(int slashIndex)
		{
			JujutsuSfxAssets.PlaySlashVariant(slashIndex, characterBody.corePosition,
				slashIndex % 2 == 0 ? 0.5f : 0.44f);

			Ray aimRay = GetAimRay();
			Vector3 forward = aimRay.direction.normalized;
			// Crossing with world up gives a level right axis; aiming almost straight up or down
			// makes it near zero, so the body's right is used.
			Vector3 right = Vector3.Cross(Vector3.up, forward);
			if (right.sqrMagnitude < 0.01f)
			{
				right = characterBody.transform.right;
			}
			right.Normalize();
			Vector3 up = Vector3.Cross(forward, right).normalized;

			// Example: index 1 gives swing ≈ 0.697 × 0.72 ≈ 0.50 and fan ≈ −1.14 × 2.4 ≈ −2.73,
			// dropping the origin about 0.27 and tipping the aim slightly down.
			float swing = Mathf.Sin(slashIndex * 2.37f) * 0.72f;
			float fan = -(1f - Mathf.Cos(slashIndex * 1.71f)) * 0.5f * VerticalFan;
			Vector3 swingOffset = right * swing + up * Mathf.Max(fan * OriginShare, -MaxOriginDrop);
			Vector3 slashDirection =
				(forward - right * swing * SideAimShare + up * fan * AimShare).normalized;

			Vector3 release = aimRay.origin + forward * 0.4f + swingOffset;
			Vector3 handPoint = characterBody.corePosition + forward * 1.15f + right * swing * 0.22f +
			                    up * fan * 0.18f;
			Vector3 end = release + slashDirection * SlashRange;
			// Only world geometry shortens the line, so creatures in the path do not stop it here.
			if (Physics.Raycast(release, slashDirection, out RaycastHit hit, SlashRange,
				    (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
			{
				end = hit.point;
			}

			float spin = UnityEngine.Random.Range(-90f, 90f);
			// The visual blade starts at the hand rather than the release point, so its reach is
			// measured from there to land where the sweep ends.
			float reach = Vector3.Distance(handPoint, end);

			TravellingBladeController.Sweep(gameObject, GetTeam(), release, end, 0.86f, SlashSpeed,
				damageStat * DamagePerSlash, forward * 520f, RollCrit(), 0.35f, DamageTypeCombo.GenericSecondary);
			SukunaFxKit.Muzzle(handPoint, slashDirection, SukunaAssets.Slash, 0.5f, 3.2f, 0.16f);
			// Even indices use the Slash colour and louder sound; blade size steps 8.5, 9.75, 11
			// with index mod 3.
			SukunaFxKit.FlyingBlade(handPoint, slashDirection, SlashSpeed, reach,
				slashIndex % 2 == 0 ? SukunaAssets.Slash : SukunaAssets.Crimson, 8.5f + slashIndex % 3 * 1.25f, spin,
				landed =>
				{
					JujutsuImpact.Cut(landed, slashDirection, SukunaAssets.Slash,
						6f, JujutsuFxScale.Weight(DamagePerSlash));
				});
			AddRecoil(-0.18f, -0.32f, swing * -0.08f, swing * 0.08f);
		}

		public override InterruptPriority GetMinimumInterruptPriority()
		{
			return InterruptPriority.PrioritySkill;
		}
	}
}
