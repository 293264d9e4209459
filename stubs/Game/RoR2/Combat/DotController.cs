// Stand-in for RoR2's DotController: a burn dealing 50% of the attacker's damage per second in ticks, from a small component on the victim.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class DotController : MonoBehaviour
    {
        public enum DotIndex { Burn }

        partial class Dot
        {
            public GameObject attacker;
            public float damagePerTick, untilTick, remaining;
        }

        const float Interval = 0.2f;
        readonly List<Dot> dots = new List<Dot>();

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f)
        {
            HealthComponent victim = victimObject ? victimObject.GetComponent<HealthComponent>() : null;
            CharacterBody attacker = attackerObject ? attackerObject.GetComponent<CharacterBody>() : null;
            if (!victim || !victim.alive || !attacker || duration <= 0f) return;
            float perSecond = 0.5f * attacker.damage * damageMultiplier;
            DotController controller = victimObject.GetComponent<DotController>() ?? victimObject.AddComponent<DotController>();
            controller.dots.Add(new Dot { attacker = attackerObject, damagePerTick = perSecond * Interval, untilTick = Interval, remaining = duration });
        }

        void FixedUpdate()
        {
            HealthComponent victim = GetComponent<HealthComponent>();
            for (int i = dots.Count - 1; i >= 0; i--)
            {
                Dot dot = dots[i];
                dot.remaining -= Time.fixedDeltaTime;
                dot.untilTick -= Time.fixedDeltaTime;
                if (dot.untilTick <= 0f && victim && victim.alive)
                {
                    dot.untilTick += Interval;
                    victim.TakeDamage(new DamageInfo { attacker = dot.attacker, damage = dot.damagePerTick, damageType = DamageType.BypassArmor });
                }
                if (dot.remaining <= 0f) dots.RemoveAt(i);
            }
        }
    }
}
