/*
 * Gives a 1.25 multiplier for damage or size while a body stands inside its own active shrine, and
 * 1 otherwise. The position is checked again on every factor call.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
	internal static class SukunaDomainBoost
	{
		internal const float DamageMultiplier = 1.25f;
		internal const float SizeMultiplier = 1.25f;

		// The boost applies only while the body stands inside its own active shrine.
		internal static bool IsOpen(CharacterBody body)
		{
			if (!body)
				return false;

			SukunaShrineController shrine = body.GetComponent<SukunaShrineController>();

			if (!shrine || !shrine.IsActive)
				return false;

			float radius = shrine.CurrentRadius;
			// Comparing squared distances avoids a square root, and a body exactly on the boundary
			// still counts as inside.
			return (body.corePosition - shrine.Center).sqrMagnitude <= radius * radius;
		}

		internal static float DamageFactor(CharacterBody body)
		{
			return IsOpen(body) ? DamageMultiplier : 1f;
		}

		internal static float SizeFactor(CharacterBody body)
		{
			return IsOpen(body) ? SizeMultiplier : 1f;
		}
	}
}
