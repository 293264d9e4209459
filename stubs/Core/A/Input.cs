// Stand-in for the shared core's configuration entries and its key reading (keys are plain KeyCodes read through UnityEngine.Input).
using BepInEx.Configuration;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    public static partial class JujutsuConfig
    {
        public static ConfigEntry<KeyCode> SideSkill1Key;
        public static ConfigEntry<KeyCode> DomainKey;
        public static ConfigEntry<KeyCode> IncarnationKey;
        public static ConfigEntry<KeyCode> StanceKey;
        public static ConfigEntry<KeyCode> ReverseCursedKey;
        public static ConfigEntry<int> ShrineCadenceCeiling;
        public static ConfigEntry<float> ShrineCutDensity;
        public static ConfigEntry<float> SukunaHeianScale;
        public static ConfigEntry<float> SukunaModelScale;

        public static void Bind(ConfigFile config)
        {
            SideSkill1Key = config.Bind("Keys", "Side skill 1", KeyCode.F, "Side skill (Sukuna: Dismantle).");
            DomainKey = config.Bind("Keys", "Domain", KeyCode.V, "Domain expansion; press again to close a standing domain.");
            IncarnationKey = config.Bind("Keys", "Incarnation", KeyCode.H, "Hold to take the Heian form (Sukuna: the Incarnation row).");
            StanceKey = config.Bind("Keys", "Stance", KeyCode.C, "Toggles the character's stance (Sukuna: skate / run).");
            ReverseCursedKey = config.Bind("Keys", "Reverse cursed technique", KeyCode.X, "Hold to heal with cursed energy.");
            ShrineCadenceCeiling = config.Bind("Sukuna", "Shrine cadence ceiling", 5, "Highest shrine cadence rank, 0 to 5.");
            ShrineCutDensity = config.Bind("Sukuna", "Shrine cut density", 1f, "Share of the shrine's cuts that are drawn, 0.25 to 1.");
            SukunaHeianScale = config.Bind("Sukuna", "Heian scale", 1f, "Size multiplier of the Heian outfit.");
            SukunaModelScale = config.Bind("Sukuna", "Model scale", 1.27f, "Scale of the imported model.");
        }
    }
}

namespace GojoSatoruMod.Components
{
    public static partial class JujutsuInput
    {
        public static bool IsBlocked => Time.timeScale <= 0f;

        public static bool GetKey(ConfigEntry<KeyCode> entry) => entry != null && Input.GetKey(entry.Value);

        public static bool GetKeyDown(ConfigEntry<KeyCode> entry) => entry != null && Input.GetKeyDown(entry.Value);

        public static string Describe(ConfigEntry<KeyCode> entry)
        {
            string name = entry.Value.ToString();
            return name.StartsWith("Alpha") ? name.Substring(5) : name.ToUpperInvariant();
        }

        public static string DescribeFull(ConfigEntry<KeyCode> entry) => entry.Value.ToString();
    }
}
