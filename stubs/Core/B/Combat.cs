// Stand-in for the shared core's damage helpers: Black Flash rolls, melee blasts, area and capsule hits.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    public static partial class BlackFlash
    {
        private const float BaseChance = 0.05f;
        private const float LandedMultiplier = 2.5f;

        public partial struct Result
        {
            public float Multiplier { get; internal set; }
            public bool Landed { get; internal set; }
            public ProcChainMask ProcMask { get; internal set; }
        }

        public static Result Roll(float chanceScale, CharacterBody attacker)
        {
            bool throws = attacker && Content.JujutsuCharacters.ForBody(attacker)?.ThrowsBlackFlash == true;
            bool landed = throws && UnityEngine.Random.value < BaseChance * chanceScale;
            return new Result { Multiplier = landed ? LandedMultiplier : 1f, Landed = landed };
        }

        public static void Strike(CharacterBody attacker, Vector3 at, string characterKey)
        {
            Plugin.Log?.LogInfo($"black flash: {characterKey} landed at {at} x{LandedMultiplier}");
        }
    }

    public static partial class GojoDamageUtility
    {
        public static void ApplyDamage(GameObject attacker, HealthComponent victim, float damage, Vector3 force, bool crit, float procCoefficient,
            DamageTypeCombo damageType, DamageColorIndex colorIndex, GameObject inflictor, float contactWeight, Action<DamageInfo> configure, bool ignoreImmunity)
        {
            if (!victim || !victim.alive) return;
            DamageInfo info = new DamageInfo
            {
                attacker = attacker,
                damage = damage,
                force = force,
                crit = crit,
                damageType = ignoreImmunity ? damageType | DamageType.BypassBlock : damageType
            };
            configure?.Invoke(info);
            victim.TakeDamage(info);
        }

        public static int OverlapEnemiesNonAlloc(Vector3 centre, float radius, out Collider[] hits)
        {
            hits = Physics.OverlapSphere(centre, radius, LayerIndex.entityPrecise.mask);
            return hits.Length;
        }

        public static HealthComponent FindEnemyHealth(Collider collider, TeamIndex attackerTeam, HashSet<HealthComponent> seen)
        {
            HurtBox box = collider ? collider.GetComponent<HurtBox>() : null;
            HealthComponent health = box ? box.healthComponent : null;
            if (!health || !health.alive) return null;
            CharacterBody body = health.body;
            if (body && body.teamComponent && body.teamComponent.teamIndex == attackerTeam) return null;
            return seen.Add(health) ? health : null;
        }
    }

    public static partial class GojoMeleeAttackUtility
    {
        public static int Fire(GameObject attacker, CharacterBody body, TeamIndex team, Vector3 centre, float radius, float damage, Vector3 force,
            bool crit, DamageTypeCombo damageType, ProcChainMask procMask = default, float procCoefficient = 1f)
        {
            return Blast(attacker, team, centre, radius, damage, force, 0f, crit, damageType);
        }

        public static int FireRadial(GameObject attacker, CharacterBody body, TeamIndex team, Vector3 centre, float radius, float damage,
            float radialForce, float verticalForce, bool crit, DamageTypeCombo damageType)
        {
            return Blast(attacker, team, centre, radius, damage, Vector3.up * verticalForce, radialForce, crit, damageType);
        }

        internal static int Blast(GameObject attacker, TeamIndex team, Vector3 position, float radius, float damage, Vector3 bonusForce, float baseForce,
            bool crit, DamageTypeCombo damageType)
        {
            return new BlastAttack
            {
                attacker = attacker,
                teamIndex = team,
                position = position,
                radius = radius,
                baseDamage = damage,
                baseForce = baseForce,
                bonusForce = bonusForce,
                crit = crit,
                damageType = damageType,
                falloffModel = BlastAttack.FalloffModel.None
            }.Fire().hitCount;
        }
    }
}

namespace GojoSatoruMod.States
{
    using GojoSatoruMod.Components;

    public static partial class JujutsuDamageUtility
    {
        public static bool TryFindFirstEnemyAlong(TeamIndex attackerTeam, Vector3 from, Vector3 to, float radius, out Vector3 hitPoint)
        {
            HashSet<HealthComponent> seen = new HashSet<HealthComponent>();
            foreach (Vector3 point in Stations(from, to, radius))
                foreach (Collider collider in Physics.OverlapSphere(point, radius, LayerIndex.entityPrecise.mask))
                    if (GojoDamageUtility.FindEnemyHealth(collider, attackerTeam, seen))
                    {
                        hitPoint = collider.transform.position;
                        return true;
                    }
            hitPoint = to;
            return false;
        }

        public static void FireSphere(GameObject attacker, TeamIndex team, Vector3 position, float radius, float damage, float vertical, float horizontal,
            bool crit, float damageCoefficient = 1f, DamageTypeCombo damageTypeCombo = default, DamageColorIndex? color = null, bool ignoreImmunity = false)
        {
            GojoMeleeAttackUtility.Blast(attacker, team, position, radius, damage * damageCoefficient, Vector3.up * vertical, horizontal, crit,
                ignoreImmunity ? damageTypeCombo | DamageType.BypassBlock : damageTypeCombo);
        }

        public static void FireAdaptiveSphere(GameObject attacker, TeamIndex team, Vector3 centre, float radius, float damage, Vector3 force, bool crit,
            float procCoefficient, DamageTypeCombo damageType, bool adaptive = false)
        {
            GojoMeleeAttackUtility.Blast(attacker, team, centre, radius, damage, force, 0f, crit, damageType);
        }

        public static void IgniteSphere(GameObject attacker, TeamIndex team, Vector3 position, float radius, float burnDuration, float burnDamageMultiplier)
        {
            HashSet<HealthComponent> seen = new HashSet<HealthComponent>();
            foreach (Collider collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask))
            {
                HealthComponent health = GojoDamageUtility.FindEnemyHealth(collider, team, seen);
                if (health) DotController.InflictDot(health.gameObject, attacker, DotController.DotIndex.Burn, burnDuration, burnDamageMultiplier);
            }
        }

        public static void FireCapsule(GameObject attacker, TeamIndex team, Vector3 start, Vector3 end, float radius, float damage, Vector3 force, bool crit,
            float procCoefficient, DamageTypeCombo damageType = default, HashSet<HealthComponent> victims = null, DamageColorIndex? color = null, bool ignoreImmunity = false)
        {
            victims ??= new HashSet<HealthComponent>();
            foreach (Vector3 point in Stations(start, end, radius))
                foreach (Collider collider in Physics.OverlapSphere(point, radius, LayerIndex.entityPrecise.mask))
                {
                    HealthComponent health = GojoDamageUtility.FindEnemyHealth(collider, team, victims);
                    if (health)
                        GojoDamageUtility.ApplyDamage(attacker, health, damage, force, crit, procCoefficient, damageType,
                            color ?? DamageColorIndex.Default, attacker, 0f, null, ignoreImmunity);
                }
        }

        public static void FireCapsuleSegment(GameObject attacker, TeamIndex team, Vector3 from, Vector3 to, float radius, float damage, Vector3 force,
            bool crit, float procCoefficient, DamageTypeCombo damageType, HashSet<HealthComponent> victims)
        {
            FireCapsule(attacker, team, from, to, radius, damage, force, crit, procCoefficient, damageType, victims);
        }

        // Sphere centres half a radius apart along the segment, so their union covers the capsule.
        private static IEnumerable<Vector3> Stations(Vector3 from, Vector3 to, float radius)
        {
            int steps = Mathf.Min(1024, Mathf.CeilToInt(Vector3.Distance(from, to) / Mathf.Max(0.05f, radius * 0.5f)));
            for (int i = 0; i <= steps; i++) yield return steps == 0 ? from : Vector3.Lerp(from, to, (float)i / steps);
        }
    }
}
