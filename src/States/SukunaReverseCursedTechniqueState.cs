/*
 * Runs a dash skill that either closes on an aimed enemy or travels straight along the aim. On
 * entry the authority picks a target with a cone search, turns off gravity and masks character
 * bodies from the kinematic motor. FixedUpdate then either drives the straight dash for
 * DashDuration or lets JujutsuCloseDash steer the body to a point behind the target, after which
 * StrikeBack and Finish end the state. Finish sets an exit velocity and, for a completed step,
 * throws the cleave. OnExit undoes the mask and fall handling however the state ended, and remote
 * copies learn through serialization whether a target was used.
 */
using System;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using KinematicCharacterController;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using static GojoSatoruMod.Components.JujutsuCloseDash;

namespace GojoSatoruMod.States;

/// <summary>
/// Sukuna's Step: with an aimed target, the body closes to a point a step
/// behind it and throws a cleave back at it on arrival; without one, it
/// dashes along the aim for a fixed distance.
/// </summary>
public sealed class SukunaReverseCursedTechniqueState : BaseSkillState, IPosedState
{
    /// <summary>
    /// Search limits for FindAimedTarget: 30 units of distance and a 22 degree cone around the aim
    /// ray.
    /// </summary>
    internal const float TargetRadius = 30f;
    internal const float TargetAngle = 22f;
    internal const float DashSpeed = 62f;
    internal const float DashDuration = 0.42f; // 62 u/s x 0.42s = 26.04u of travel.
    private const float ExitSpeed = DashSpeed;
    /// <summary>
    /// Added to target.radius to place the landing point, so a target of radius 1 is stepped behind
    /// by 4.2 units from its core.
    /// </summary>
    private const float BehindGap = 3.2f;
    private const float BladeLaunchHeight = 0.75f;
    /// <summary>
    /// Scales the wake effect; Finish uses the same 0.6 factor as a literal for the exit speed, 62
    /// x 0.6 = 37.2 units per second.
    /// </summary>
    internal const float ExitSpeedFraction = 0.6f;
    /// <summary>
    /// Multiplier on body.damage for LandCleave's sphere, so a body with 12 damage deals 98.4.
    /// </summary>
    internal const float ExitCleaveDamage = 8.2f;
    /// <summary>
    /// Only sizes the shake and cut effects through JujutsuFxScale.Weight; it does not enter any
    /// damage value.
    /// </summary>
    internal const float ExitCleaveImpact = 15f;
    internal const float DashDistance = DashSpeed * DashDuration; // 26.04 u.

    /// <summary>
    /// Set only on the authority; null there means the straight dash path was taken.
    /// </summary>
    private CharacterBody target;
    /// <summary>
    /// Filled by OnDeserialize so non-authority copies know a target was used even though their
    /// target field stays null.
    /// </summary>
    private bool steppedForRemotes;
    /// <summary>
    /// travelDirection may be turned toward the target, while entryDirection keeps the original aim
    /// for the exit velocity and the blade launch.
    /// </summary>
    private Vector3 travelDirection, entryDirection;
    /// <summary>
    /// finished makes FixedUpdate return early once Finish has run; gravityDisabled and
    /// layersMasked record what OnEnter changed so the exit paths undo only that.
    /// </summary>
    private bool striking, finished, gravityDisabled, layersMasked;
    private readonly JujutsuCloseDash closing = new JujutsuCloseDash();
    /// <summary>
    /// Fixed at entry from the target's facing, so the landing point follows the target as it moves
    /// but not as it turns.
    /// </summary>
    private Vector3 behindOffset;

    // The wake while travelling.
    private const float WakeStep = 1.6f;
    private const float WakeInterval = 0.028f;
    private const float WakeLife = 0.26f;
    private Vector3 wakeFrom;
    /// <summary>
    /// Compared with age rather than fixedAge because DrawWake runs from Update, once per frame.
    /// </summary>
    private float nextWakeAt;
    private bool wakeStarted;

    internal const string CleaveHit = "sukuna-step-cleave";

    // Arrives behind the struck target, so the exit cleave throws back at it.
    bool IPosedState.DrivesPose => SteppedThroughTarget;
    GojoCpuPose IPosedState.Pose => GojoCpuPose.SukunaStep;
    float IPosedState.PosePhase => 0f;
    float IPosedState.PoseBob => 0f;
    float IPosedState.PosePitch => -6f;
    bool IPosedState.HoldsSlashPose => true;
    int IPosedState.PosePriority => 20;

    /// <summary>
    /// The UnityEngine.Object bool conversion makes a destroyed target count as absent.
    /// </summary>
    internal bool SteppedThroughTarget => target || steppedForRemotes;

    /// <summary>
    /// Writes a single bool after the base payload, and OnDeserialize reads exactly that bool back
    /// in the same position.
    /// </summary>
    public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(target != null); }
    public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); steppedForRemotes = reader.ReadBoolean(); }
    public override void OnEnter()
    {
        base.OnEnter();
        characterBody.SetAimTimer(0.7f);
        ShowDeparture();
        // Paired with the IgnoreFalls call in OnExit, which passes the opposite flags.
        JujutsuCloseDash.IgnoreFalls(characterBody, true, false);
        // The effects above play on every instance; targeting and movement below run only on the
        // authority.
        if (!isAuthority) return;

        Ray aim = GetAimRay();
        target = FindAimedTarget(aim);
        travelDirection = aim.direction.normalized;
        // A near-zero aim direction falls back to the body's forward.
        if (travelDirection.sqrMagnitude < 0.01f) travelDirection = characterBody.transform.forward;
        entryDirection = travelDirection;
        if (target)
            travelDirection = (target.corePosition - characterBody.corePosition).normalized;

        if (characterMotor)
        {
            characterMotor.useGravity = false;
            gravityDisabled = true;
            // A targeted step starts from rest because JujutsuCloseDash moves the body; the plain
            // dash reaches full speed at once.
            characterMotor.velocity = travelDirection * (target ? 0f : DashSpeed);
            characterMotor.rootMotion = Vector3.zero;

            // Bodies are masked from the motor; static world geometry still resolves.
            KinematicCharacterMotor motor = characterMotor.Motor;
            if (motor)
            {
                // Clears the characterBodies bits from the motor's collision mask so the body
                // passes through other characters; OnExit rebuilds the mask.
                motor.CollidableLayers = (int)motor.CollidableLayers & ~(int)LayerIndex.CommonMasks.characterBodies;
                layersMasked = true;
            }
            Plugin.Log.LogInfo(layersMasked ? "step: bodies masked from motor" : "step: no kinematic motor masked=false");
        }

        if (target)
        {
            // Behind means opposite the target's horizontal facing, so the step lands at its back
            // whatever the approach angle.
            behindOffset = -TargetFacing() * (BehindGap + target.radius);
            closing.Begin(characterBody.footPosition, BehindPoint(), 150f, "sukuna");
            FaceCentre(target.corePosition);
        }
        else FaceTravel();
        JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.4f);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // Non-authority copies and a finished state stop here, leaving only the wake drawing in
        // Update.
        if (!isAuthority || finished) return;

        if (!target)
        {
            // Velocity is set again every step so nothing slows the dash; 62 units per second over
            // 0.42 s gives 26.04 units.
            if (characterMotor) characterMotor.velocity = travelDirection * DashSpeed;
            if (fixedAge >= DashDuration) Finish(false);
            return;
        }
        // A target that dies mid-step ends the state, with a cleave only if arrival had already
        // been reached.
        if (!target.healthComponent || !target.healthComponent.alive)
        {
            Finish(striking);
            return;
        }

        // The else pairs with the inner if: arrival effects play only on the step Advance reports
        // done, and when closing is not running at all, StrikeBack follows directly without them.
        if (closing.Running)
            if (!closing.Advance(characterMotor, characterBody.footPosition, BehindPoint(), Time.fixedDeltaTime))
                return;  // still closing; arrival ends the travelling phase
            else
            {
                striking = true;
                JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.55f);
                ShowArrival();
                Plugin.Log.LogInfo($"step: crossed pos={characterBody.corePosition} " + $"t={fixedAge:0.000}s " + (closing.Stopped ? "result=stopped_by_level" : "result=behind target=" + target.name));
            }

        // On the arrival step this strikes in the same fixed step.
        StrikeBack();
    }

    public override void Update()
    {
        base.Update();
        // Runs on every instance, so remote players also see the wake.
        DrawWake();
    }

    // The wake while travelling, drawn between body positions, so owner
    // motion shows too.
    private void DrawWake()
    {
        if (!characterBody) return;
        Vector3 now = characterBody.corePosition;
        // The first frame only seeds the start point.
        if (!wakeStarted) { wakeStarted = true; wakeFrom = now; return; }
        // A segment needs 0.028 s since the last and at least 1.6 units of movement (2.56
        // squared), so a stationary body draws nothing.
        if (age < nextWakeAt || (now - wakeFrom).sqrMagnitude < WakeStep * WakeStep) return;
        nextWakeAt = age + WakeInterval;
        SukunaFxKit.Wake(wakeFrom, now, SukunaAssets.Crimson, JujutsuFxScale.Of(characterBody, ExitSpeedFraction), WakeLife);
        // Each segment starts where the previous one ended, giving a continuous trail.
        wakeFrom = now;
    }

    private void ShowDeparture()
    {
        Vector3 origin = JujutsuFxScale.Core(characterBody);
        Vector3 ground = characterBody.footPosition;
        Vector3 toward = characterDirection ? characterDirection.forward : characterBody.transform.forward;
        float radius = JujutsuFxScale.Of(characterBody, WakeStep);
        SukunaFxKit.Implosion(ground, SukunaAssets.Crimson, radius * 2.1f, WakeLife, true);
        SukunaFxKit.Spark("SukunaStepDeparture", origin, SukunaAssets.Crimson, radius * 1.15f, 0.2f, 190f);
        JujutsuMotes.Burst(ground, Vector3.up, SukunaAssets.Crimson, radius, JujutsuMoteKind.Ground);
        JujutsuMotes.Burst(origin, -toward, SukunaAssets.Crimson, radius * 0.7f, JujutsuMoteKind.Trail, trailCount: 14);
        JujutsuFxLights.Borrow(origin, Color.Lerp(SukunaAssets.Crimson, Color.white, 0.4f), 6f,
            Mathf.Clamp(radius * 4f, 4f, 20f), 0.1f);
        JujutsuFxShake.Tier(origin, 0.25f);
    }

    private void ShowArrival()
    {
        Vector3 origin = JujutsuFxScale.Core(characterBody);
        Vector3 ground = characterBody.footPosition;
        Vector3 toward = travelDirection.sqrMagnitude > 0.01f ? travelDirection.normalized : characterBody.transform.forward;
        float radius = JujutsuFxScale.Of(characterBody, 1.8f);
        JujutsuFxHitStop.Hold(characterBody, 0.06f);
        SukunaFxKit.Spark("SukunaStepArrival", origin, SukunaAssets.Crimson, radius * 1.4f, WakeLife, -150f);
        SukunaFxKit.Shockwave(ground, Vector3.up, SukunaAssets.Crimson, radius * 1.7f, DashDuration, true);
        SukunaFxKit.Muzzle(origin, toward, SukunaAssets.Slash, radius * 0.5f, radius * 1.8f, 0.24f);
        JujutsuMotes.Burst(origin, toward, SukunaAssets.Slash, radius * 0.8f, JujutsuMoteKind.Speed, trailCount: 22);
        JujutsuMotes.Burst(ground, Vector3.up, SukunaAssets.Crimson, radius, JujutsuMoteKind.Ground);
        JujutsuFxLights.Borrow(origin, Color.Lerp(SukunaAssets.Slash, Color.white, 0.45f), 9f,
            Mathf.Clamp(radius * 4.5f, 5f, 24f), 0.13f);
        JujutsuFxShake.Directional(origin, toward, 0.5f);
    }

    private Vector3 BehindPoint()
    {
        // The stored offset is applied to the target's current core, then dropped to its foot
        // height so the close dash aims at ground level behind it.
        Vector3 point = target.corePosition + behindOffset;
        point.y = target.footPosition.y;
        return point;
    }

    private Vector3 TargetFacing()
    {
        // Prefers the CharacterDirection's forward and falls back to the transform's forward.
        CharacterDirection direction = target.GetComponent<CharacterDirection>();
        Vector3 facing = direction ? direction.forward : target.transform.forward;
        facing = Vector3.ProjectOnPlane(facing, Vector3.up);
        // A facing straight up or down projects to nearly zero, so the horizontal travel heading
        // is used, and world forward as a last resort.
        if (facing.sqrMagnitude < 0.01f) facing = Vector3.ProjectOnPlane(travelDirection, Vector3.up);
        return facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward;
    }

    private void StrikeBack()
    {
        Vector3 centre = target.corePosition;
        // Stops the motor before facing the target; Finish then sets the exit velocity.
        if (characterMotor) characterMotor.velocity = Vector3.zero;
        travelDirection = Vector3.ProjectOnPlane(centre - characterBody.corePosition, Vector3.up).normalized;
        FaceCentre(centre);
        // Always finishes with the cleave, and because target is still set, ThrowExitCleave aims
        // at its core.
        Finish(true);
    }

    // A delayed cleave sphere at the centre, knocking towards the given point.
    internal static void LandCleave(CharacterBody body, Vector3 centre, Vector3 towards, float delay, bool blackFlash)
    {
        // Knockback points from the sphere's centre toward the given point, falling back to the
        // body's forward when the two coincide.
        Vector3 direction = (towards - centre).normalized;
        if (direction.sqrMagnitude < 0.01f) direction = body.transform.forward;
        // The delay is clamped to 0 through 0.5 s; the sphere has radius 5.5, deals body damage x
        // 8.2, pushes 1200 along the direction plus 380 upward, and rolls a crit from the body's
        // crit chance. A body without a team component counts as Player.
        TravellingBladeController.DelayedSphere(
            body.gameObject,
            body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player,
            centre, 5.5f, Mathf.Clamp(delay, 0f, 0.5f),
            body.damage * ExitCleaveDamage, direction * 1200f + Vector3.up * 380f,
            Util.CheckRoll(body.crit, body.master), 1f, DamageTypeCombo.GenericSecondary, false);
    }

    private void Finish(bool withCleave)
    {
        Plugin.Log.LogInfo($"step: finish t={fixedAge:0.000}s " + $"cleave={withCleave} " + $"gravityRestored={gravityDisabled} motor={(bool)characterMotor}");
        // Set first so FixedUpdate returns early from now on.
        finished = true;
        RestoreGravity();

        // Exiting at the entry heading keeps the travelling phase and the exit
        // one motion.
        if (characterMotor) characterMotor.velocity = Flattened(entryDirection) * (DashSpeed * 0.6f);
        if (withCleave) ThrowExitCleave();

        // The state change runs OnExit, which reverts the layer mask and the fall handling.
        outer.SetNextStateToMain();
    }

    // The thrown blade is the cleave; the hit itself is requested at the aimed point.
    private void ThrowExitCleave()
    {
        Vector3 flatForward = entryDirection.sqrMagnitude > 0.01f ? entryDirection.normalized : characterBody.transform.forward;
        // The blades start 0.75 units up and 1.2 units ahead along the entry heading.
        Vector3 origin = characterBody.corePosition + Vector3.up * BladeLaunchHeight + flatForward * 1.2f;
        Ray aim = GetAimRay();
        // Without a target the blades aim at a point 18 units out along the current aim.
        Vector3 point = target
            ? target.corePosition
            : aim.origin + aim.direction.normalized * 18f;
        Vector3 offset = point - origin;
        Vector3 direction = offset.sqrMagnitude > 0.01f ? offset.normalized : flatForward;
        // The hit delay is distance divided by the lead blade's 156 units per second, so damage
        // lands as it arrives: 15.6 units gives 0.1 s.
        JujutsuHitSync.Request(characterBody, CleaveHit, point, point + direction, offset.magnitude / 156f);

        // A horizontal perpendicular to the throw; the two blades launch 0.3 units to either side
        // of the path.
        Vector3 lateral = Vector3.Cross(Vector3.up, direction);
        // A throw straight up or down has no horizontal perpendicular, so the body's right is
        // used.
        if (lateral.sqrMagnitude < 0.01f) lateral = characterBody.transform.right;
        lateral.Normalize();
        float travel = offset.magnitude;
        float cleaveWeight = JujutsuFxScale.Weight(ExitCleaveImpact);
        SukunaFxKit.Muzzle(origin, direction, SukunaAssets.Slash, 1.2f, 5.5f, 0.22f);
        JujutsuMotes.Burst(origin, direction, SukunaAssets.Slash, 1.4f, JujutsuMoteKind.Speed, trailCount: 18);
        JujutsuFxShake.Directional(origin, direction, cleaveWeight * 0.5f);
        // Only this faster blade carries the landing callback that plays the cut effect; the
        // slower crimson blade has none.
        SukunaFxKit.FlyingBlade(origin + lateral * 0.3f, direction, 156f, travel,
            SukunaAssets.Slash, 12.9f, 38f, landed => JujutsuImpact.Cut(landed, direction, SukunaAssets.Slash, 11f, cleaveWeight));
        SukunaFxKit.FlyingBlade(origin - lateral * 0.3f, direction, 138f, travel,
            SukunaAssets.Crimson, 11.2f, -38f);
        JujutsuSfxAssets.PlaySlashVariant(4, point, 0.5f);
    }

    public override void OnExit()
    {
        // Repeated here because an interrupt can end the state without Finish; RestoreGravity
        // clears its flag, so a second call changes nothing.
        RestoreGravity();
        if (layersMasked && characterMotor && characterMotor.Motor)
            characterMotor.Motor.RebuildCollidableLayers();
        layersMasked = false;
        JujutsuCloseDash.IgnoreFalls(characterBody, false, true);
        base.OnExit();
    }

    private Vector3 Flattened(Vector3 direction)
    {
        // A rising heading is kept whole so an upward step keeps its lift.
        if (direction.y > 0f) return direction;  // launches preserve vertical motion
        Vector3 flat = Vector3.ProjectOnPlane(direction, Vector3.up);
        // A vertical heading has no horizontal part, so the facing direction is used.
        return flat.sqrMagnitude > 0.0001f
            ? flat.normalized
            : (characterDirection ? characterDirection.forward : transform.forward);
    }

    private void RestoreGravity()
    {
        // Turns gravity back on only if OnEnter turned it off.
        if (gravityDisabled && characterMotor) characterMotor.useGravity = true;
        gravityDisabled = false;
    }

    private void FaceTravel()
    {
        if (!characterDirection) return;
        Vector3 forward = Vector3.ProjectOnPlane(travelDirection, Vector3.up).normalized;
        if (forward.sqrMagnitude > 0.01f) characterDirection.forward = forward;
    }

    private void FaceCentre(Vector3 centre)
    {
        if (!characterDirection) return;
        Vector3 facing = Vector3.ProjectOnPlane(centre - characterBody.corePosition, Vector3.up).normalized;
        if (facing.sqrMagnitude > 0.01f) characterDirection.forward = facing;
    }

    /// Nearest living enemy found along the aimed ray, searched from the
    /// ray's own origin and direction.
    private CharacterBody FindAimedTarget(Ray aimRay)
    {
        // Every team except neutral, minus the caster's own, counts as an enemy.
        TeamMask enemies = TeamMask.allButNeutral;
        enemies.RemoveTeam(GetTeam());
        BullseyeSearch search = new BullseyeSearch
        {
            searchOrigin = aimRay.origin,
            searchDirection = aimRay.direction,
            maxDistanceFilter = TargetRadius,
            maxAngleFilter = TargetAngle,
            teamMaskFilter = enemies,
            filterByLoS = false,
            sortMode = BullseyeSearch.SortMode.Angle
        };
        search.RefreshCandidates();
        search.FilterOutGameObject(gameObject);
        foreach (HurtBox hurtBox in search.GetResults())
        {
            CharacterBody body = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.body : null;
            // Returns the first hurt box with a living body; null when none qualify, which selects
            // the straight dash.
            if (body && body.healthComponent && body.healthComponent.alive) return body;
        }
        return null;
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}
