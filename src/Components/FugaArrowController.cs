using GojoSatoruMod.States;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components;

/// <summary>
/// The Fuga arrow: a projectile that glides slowly downward under gravity
/// and detonates on a swept hit against the world or an enemy, or once its
/// maximum flight time runs out. Sweep detection keeps a fast arrow from
/// tunnelling through thin geometry between frames.
/// </summary>
internal sealed class FugaArrowController : MonoBehaviour
{
    internal const float ProjectileSpeed = 62f;
    internal const float ArrowGravity = 4.5f; // m/s² of slow fall toward the ground
    internal const float ExplosionRadius = 26f;
    private const float MaximumFlightTime = 30f;

    private const float ProjectileHitRadius = 1.6f; // swept sphere around the projectile body
    internal const float BurnDuration = 16f;
    private const float BurnDamageMultiplier = 7f;
    internal const float ScorchDuration = 9f;
    private const float ScorchBurnDuration = 4f;
    private const float ScorchBurnMultiplier = 2.2f;

    private const float TrailInterval = 0.055f;

    private GameObject attacker;
    private TeamIndex ownerTeam;
    private float damage;
    private bool crit;
    private Vector3 crossRight;
    private RuntimeOrbVisual arrowVisual;
    private RuntimeFugaProjectileVisual arrowFlames;

    private Vector3 position;
    private Vector3 velocity;
    private Vector3 direction;
    private float age;
    private float trailStopwatch;
    private bool exploded;
    private float explosionRadius = ExplosionRadius;

    internal static void Launch(GameObject attacker, TeamIndex ownerTeam, Vector3 position,
        Vector3 direction, float damage, float explosionRadius, bool crit, Vector3 crossRight,
        RuntimeOrbVisual arrowVisual, RuntimeFugaProjectileVisual arrowFlames)
    {
        // The host has no renderer. The visuals are separate objects that this controller moves.
        GameObject host = new("SukunaFugaArrow") { transform = { position = position } };
        FugaArrowController arrow = host.AddComponent<FugaArrowController>();
        arrow.attacker = attacker;
        arrow.ownerTeam = ownerTeam;
        arrow.damage = damage;
        // Any radius of 1 or less falls back to the 26 m default.
        arrow.explosionRadius = explosionRadius > 1f ? explosionRadius : ExplosionRadius;
        arrow.crit = crit;
        arrow.crossRight = crossRight;
        arrow.arrowVisual = arrowVisual;
        arrow.arrowFlames = arrowFlames;
        arrow.position = position;
        arrow.direction = direction.normalized;
        // At a 0.02 s tick, 62 m/s covers 1.24 m per step, while gravity adds 0.09 m/s of fall
        // each tick. That works out to about 2.25 m of drop after one second.
        arrow.velocity = arrow.direction * ProjectileSpeed;
    }

    private void FixedUpdate()
    {
        // Destroy is delayed after detonation, so this guard stops further movement and hit
        // checks.
        if (exploded)
            return;

        age += Time.fixedDeltaTime;
        // The 30 s limit caps how long an arrow that hits nothing can fly.
        if (age >= MaximumFlightTime)
        {
            Explode();
            return;
        }

        velocity += Vector3.down * (ArrowGravity * Time.fixedDeltaTime);
        float step = velocity.magnitude * Time.fixedDeltaTime;
        // A near-zero velocity keeps the last heading instead of normalising a zero vector.
        if (velocity.sqrMagnitude > 0.0001f)
        {
            direction = velocity.normalized;
            arrowFlames?.SetDirection(direction);
        }

        Vector3 candidate = position + direction * step;

        // The world is checked first. When a surface is hit in a tick, no enemy is looked for in
        // that tick.
        bool surfaceHit = Physics.Linecast(position, candidate, out RaycastHit hit, LayerIndex.world.mask,
            QueryTriggerInteraction.Ignore);
        position = surfaceHit ? hit.point : candidate;

        Vector3 impactPoint = position;
        // The swept segment is the one just travelled, widened to 1.6 m. impactPoint stays at
        // position when no enemy is found.
        bool enemyHit = !surfaceHit && JujutsuDamageUtility.TryFindFirstEnemyAlong(ownerTeam,
            position - direction * step, position, ProjectileHitRadius, ref impactPoint);
        if (enemyHit)
            position = impactPoint;

        transform.position = position;
        if (arrowVisual)
        {
            arrowVisual.SetPosition(position);
            arrowVisual.TriggerPulse(0.06f);
        }

        if (surfaceHit || enemyHit)
            Explode();
    }

    private void Update()
    {
        if (exploded)
            return;

        trailStopwatch += Time.deltaTime;
        if (trailStopwatch < TrailInterval)
            return;

        // Subtracting keeps the average rate near 18 marks a second. A long frame still lays at
        // most one mark.
        trailStopwatch -= TrailInterval;
        Vector3 mark = position - direction * 0.35f;
        SukunaVisuals.CreateSlash(mark - direction * 4.8f, mark, 0.48f, 0.22f,
            new Color(1f, 0.18f, 0.01f, 0.86f), true);
    }

    private void Explode()
    {
        // Explosion effects run once per arrow, even if Explode is reached again.
        if (exploded)
            return;

        exploded = true;
        JujutsuDamageUtility.FireSphere(attacker, ownerTeam, position, explosionRadius, damage, 3600f, 1200f,
            crit, damageCoefficient: 1f, damageTypeCombo: DamageTypeCombo.GenericSpecial,
            color: null, ignoreImmunity: true);
        JujutsuDamageUtility.IgniteSphere(attacker, ownerTeam, position, explosionRadius, BurnDuration,
            BurnDamageMultiplier);
        // The scorch patch covers three quarters of the blast radius, which is 19.5 m at the 26 m
        // default.
        FugaScorchFieldController.Create(attacker, ownerTeam, FindGroundPoint(position),
            explosionRadius * 0.75f, ScorchDuration, ScorchBurnDuration, ScorchBurnMultiplier);
        Vector3 groundPoint = FindGroundPoint(position);
        SukunaVisuals.CreateCross(position, crossRight, Vector3.up,
            explosionRadius * 0.72f, SukunaAssets.Fire);
        SukunaFugaVisuals.CreateFugaExplosion(position, groundPoint, explosionRadius,
            8.5f, FugaExplosionDetail.Blast);

        arrowFlames?.Stop();
        // Both visuals are released here, so OnDestroy does not destroy the orb that
        // BurstAndDestroy is still animating.
        arrowFlames = null;
        if (arrowVisual)
        {
            arrowVisual.BurstAndDestroy(explosionRadius * 1.45f, 0.42f);
            arrowVisual = null;
        }

        JujutsuSfxAssets.PlayHeavyWhoosh(position, 0.88f);
        Util.PlaySound("Play_mage_m2_impact", gameObject);
        JujutsuFxShake.Detonation(position, explosionRadius);
        // The host outlives the blast by 1.5 s so the impact sound played on it is not cut off.
        Destroy(gameObject, 1.5f);
    }

    /// <summary>
    /// The detonation's local ground: the floor beneath the point where
    /// the arrow exploded, or that point itself when none is found.
    /// </summary>
    private static Vector3 FindGroundPoint(Vector3 impactPosition)
    {
        // Starting 4 m up lets a point resting on the floor still find it. The 90 m ray reaches
        // floor up to 86 m below.
        return Physics.Raycast(impactPosition + Vector3.up * 4f, Vector3.down,
            out RaycastHit hit, 90f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
            ? hit.point : impactPosition;
    }

    private void OnDestroy()
    {
        // If the arrow is destroyed before exploding, the orb it still holds is destroyed with it.
        if (arrowVisual)
        {
            Destroy(arrowVisual.gameObject);
            arrowVisual = null;
        }

        arrowFlames = null;
    }
}
