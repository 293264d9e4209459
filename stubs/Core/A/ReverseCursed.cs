// Stand-in for the shared core's Reverse Cursed Technique: hold the key to heal over time, paying cursed energy per second.
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    public partial class JujutsuReverseProfile
    {
        public float HealRate { get; set; }
        public float FocusSeconds { get; set; }
        public float RentPerSecond { get; set; }
        public float BankCap { get; set; }
        public float BankFill { get; set; }
        public bool Mobile { get; set; }
        public Sprite Icon { get; set; }
        public Color Accent { get; set; }
        public string TokenPrefix { get; set; }
    }

    // While the key is held past FocusSeconds: heals HealRate of max health per second and pays RentPerSecond.
    // One hold heals at most BankCap of max health (the bank); the bank refills by BankFill of its cap per second
    // while the key is up. Without Mobile the body stands still while healing.
    public partial class JujutsuReverseCursed : MonoBehaviour
    {
        [SerializeField] private JujutsuReverseProfile profile;
        private CharacterBody body;
        private CursedEnergyController energy;
        private float held;
        private float bank;
        private float healed;

        public static void Attach(GameObject bodyPrefab, JujutsuReverseProfile profile) =>
            bodyPrefab.AddComponent<JujutsuReverseCursed>().profile = profile;

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            energy = GetComponent<CursedEnergyController>();
            bank = profile.BankCap;
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            bool key = !JujutsuInput.IsBlocked && body.isPlayerControlled && Util.HasEffectiveAuthority(gameObject) && JujutsuInput.GetKey(JujutsuConfig.ReverseCursedKey);
            held = key ? held + dt : 0f;
            if (!key) bank = Mathf.Min(profile.BankCap, bank + profile.BankFill * profile.BankCap * dt);
            HealthComponent health = body.healthComponent;
            bool healing = held >= profile.FocusSeconds && bank > 0f && health && health.alive && health.health < health.fullHealth
                && (!energy || energy.TrySpend(profile.RentPerSecond * dt));
            if (healing)
            {
                float amount = Mathf.Min(profile.HealRate * dt, bank);
                bank -= amount;
                healed += amount;
                JujutsuMend.Heal(health, amount);
                if (!profile.Mobile && body.characterMotor) body.characterMotor.velocity = new Vector3(0f, body.characterMotor.velocity.y, 0f);
            }
            else if (healed > 0f)
            {
                Plugin.Log?.LogInfo($"reverse cursed: healed {healed:P0} of max health, bank={bank:P0}");
                healed = 0f;
            }
        }
    }
}
