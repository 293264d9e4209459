// Stand-in for the shared core's small body mechanics: landings, rooted armour, the stance toggle, loadout hooks, kill credit and mending.
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    public interface IGlideCharge
    {
        float Charge { get; }
    }

    public interface IJujutsuAmmoPackRefill
    {
        void RefillFromAmmoPack();
    }

    public partial class JujutsuToughLanding : MonoBehaviour
    {
        private void Awake() => GetComponent<CharacterBody>().bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
    }

    public static partial class PodlessSpawn
    {
        public static void Apply(GameObject bodyPrefab) { }
    }

    public partial class RootedArmorController : MonoBehaviour
    {
        public const float Armor = 100f;

        private static bool hooked;
        private CharacterBody body;
        private int count;

        public static RootedArmorController Find(CharacterBody body) => body ? body.GetComponent<RootedArmorController>() : null;

        public void Push() => Change(1);

        public void Pop() => Change(-1);

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            if (hooked) return;
            hooked = true;
            On.RoR2.CharacterBody.RecalculateStats += (orig, self) =>
            {
                orig(self);
                RootedArmorController rooted = self.GetComponent<RootedArmorController>();
                if (rooted && rooted.count > 0) self.armor += Armor;
            };
        }

        private void Change(int by)
        {
            count = Mathf.Max(0, count + by);
            body.RecalculateStats();
        }
    }

    public partial class JujutsuStance : MonoBehaviour
    {
        [SerializeField] private string onLabel;
        [SerializeField] private string offLabel;
        [SerializeField] private string characterKey;
        private CharacterBody body;

        public bool Engaged { get; private set; }

        public static void Attach(GameObject bodyPrefab, string onLabel, string offLabel, Color accent, string characterKey, Sprite onIcon, Sprite offIcon)
        {
            JujutsuStance stance = bodyPrefab.AddComponent<JujutsuStance>();
            stance.onLabel = onLabel;
            stance.offLabel = offLabel;
            stance.characterKey = characterKey;
        }

        public void Set(bool engaged)
        {
            if (engaged == Engaged) return;
            Engaged = engaged;
            Plugin.Log?.LogInfo($"stance: {characterKey} {(engaged ? onLabel : offLabel)}");
        }

        private void Awake() => body = GetComponent<CharacterBody>();

        private void Update()
        {
            if (!JujutsuInput.IsBlocked && body.isPlayerControlled && Util.HasEffectiveAuthority(gameObject) && JujutsuInput.GetKeyDown(JujutsuConfig.StanceKey))
                Set(!Engaged);
        }
    }

    public static partial class JujutsuNewcomers
    {
        // Character-select and loadout UI only; nothing is drawn here.
        public static void AddStanceStrip(GameObject body, string jujutsuCharacter, string nameToken, string descriptionToken, Sprite icon)
        {
        }

        public static void ShowSlotsInCharacterSelect(GameObject bodyPrefab)
        {
        }
    }

    public static partial class JujutsuSkillNetworkFix
    {
        // One process is server and client, so extra slots replicate by themselves.
        public static void RegisterExtraSkills(GameObject bodyPrefab)
        {
        }
    }

    public static partial class JujutsuExtraSkillCooldowns
    {
        // The stand-in game has no cooldown items, so the extra slots keep their own intervals.
        public static void Apply(GameObject bodyPrefab)
        {
        }
    }

    public static partial class JujutsuKillCredit
    {
        public static bool IsMine(DamageReport report, CharacterBody body, out float share)
        {
            bool mine = body && (report.attackerBody == body || body.master && report.attackerOwnerMaster == body.master);
            share = mine ? 1f : 0f;
            return mine;
        }
    }

    public static partial class JujutsuMend
    {
        public static void Heal(HealthComponent health, float fractionOfMax)
        {
            if (NetworkServer.active && health && health.alive && fractionOfMax > 0f)
                health.Heal(health.fullHealth * fractionOfMax, default(ProcChainMask));
        }
    }
}
