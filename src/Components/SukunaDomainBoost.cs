using RoR2;
using static GojoSatoruMod.Plugin;

namespace GojoSatoruMod.Components
{
    // Sukuna standing inside his own active Malevolent Shrine deals more damage and grows his attacks.
    internal static class SukunaDomainBoost
    {
        internal const float DamageMultiplier = 1.25f;
        internal const float SizeMultiplier = 1.25f;
        private const float BoostRadius = 35f;

        /// <summary>
        /// Returns false with no body, no shrine, or an inactive shrine. Otherwise the body's core
        /// must be within 35 of the shrine centre.
        /// </summary>
        internal static bool IsOpen(CharacterBody body)
        {
            if (!body)
            {
                return false;
            }
            SukunaShrineController shrine = body.GetComponent<SukunaShrineController>();
            if (!shrine || !shrine.IsActive)
            {
                return false;
            }
            // Comparing squared lengths avoids a square root.
            return (body.corePosition - shrine.Center).sqrMagnitude <= BoostRadius * BoostRadius;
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
