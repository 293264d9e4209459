/*
 * Drives a moving wall of cutting damage. Launch creates a host and stores the attacker, team,
 * damage, orientation, scale and a victims set, which is handed unchanged to every capsule it
 * fires. Each fixed step pushes the wall's centre along the direction at 14 units per second and
 * fires one capsule per row across the slab swept since the previous step. Every 0.18 s it also
 * redraws a lattice of slash visuals tilted 45 degrees about the direction. The rider destroys
 * itself after 5 seconds or as soon as the attacker is gone.
 */
using System.Collections.Generic;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using static GojoSatoruMod.Plugin;

namespace GojoSatoruMod.Components
{
    internal sealed class SukunaBladeWallRider : MonoBehaviour
    {
        private const float WallHalfWidth = 21f;
        private const float WallHalfHeight = 12f;
        private const int WallRows = 7;
        private const float RowRadius = 3.3f;
        private const int Verticals = 9;
        /// <summary>
        /// Line indices 0 to 8 are the upright strokes and 9 to 15 are the rows, as DrawLine
        /// expects.
        /// </summary>
        private const int TotalLines = Verticals + WallRows;
        private const float LatticeTilt = 45f;
        private const float AdvanceSpeed = 14f;
        private const float AdvanceDuration = 5f;
        private const float RedrawInterval = 0.18f;
        private const float StrokeRadius = 0.55f;

        private GameObject attacker;
        private TeamIndex team;
        private float damage;
        private Vector3 direction;
        private Vector3 right;
        private Vector3 up;
        private Vector3 wallCentre;
        private float scale = 1f;
        private HashSet<HealthComponent> victims;
        private bool crit;
        private float age;
        private float nextRedrawAt;

        private float HalfWidth => WallHalfWidth * scale;
        private float HalfHeight => WallHalfHeight * scale;

        internal static void Launch(GameObject attacker, TeamIndex team, float damage, Vector3 centre,
            Vector3 direction, Vector3 right, Vector3 up, float scale, HashSet<HealthComponent> victims, bool crit)
        {
            GameObject host = new("SukunaBladeWallRider");
            SukunaBladeWallRider rider = host.AddComponent<SukunaBladeWallRider>();
            rider.attacker = attacker;
            rider.team = team;
            rider.damage = damage;
            rider.wallCentre = centre;
            rider.direction = direction;
            rider.right = right;
            // A near-zero up vector is replaced by the cross product of direction and right, so
            // the rows still have an axis to stack along.
            rider.up = up.sqrMagnitude > 0.001f ? up.normalized : Vector3.Cross(direction, right).normalized;
            // A scale at or below 0.01 falls back to 1 rather than shrinking the wall to nothing.
            rider.scale = scale > 0.01f ? scale : 1f;
            // A null set is replaced by a fresh one, so capsule calls always receive a set.
            rider.victims = victims ?? new HashSet<HealthComponent>();
            rider.crit = crit;
        }

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            // Losing the attacker ends the wall on the next step, because every capsule is fired
            // on the attacker's behalf.
            if (age > AdvanceDuration || !attacker)
            {
                Destroy(gameObject);
                return;
            }
            // Sweep the slab between the old and the new centre.
            Vector3 sweepFrom = wallCentre;
            wallCentre += direction * (AdvanceSpeed * Time.fixedDeltaTime);
            // Each step's capsules run from the previous centre to the new one, so consecutive
            // steps meet end to end and no ground between them is skipped.
            SweepSlab(sweepFrom, wallCentre);
            if (age >= nextRedrawAt)
            {
                nextRedrawAt = age + RedrawInterval;
                for (int line = 0; line < TotalLines; line++)
                {
                    // Strokes last 1.35 times the redraw interval (0.243 s against 0.18 s), so
                    // each set is still visible when the next one is drawn.
                    DrawLine(line, RedrawInterval * 1.35f);
                }
            }
        }

        // One capsule spans each horizontal row, from the previous centre to the new one.
        private void SweepSlab(Vector3 from, Vector3 to)
        {
            for (int row = 0; row < WallRows; row++)
            {
                // The rows are spaced evenly from bottom to top; at scale 1 the heights are -12,
                // -8, -4, 0, 4, 8 and 12.
                float t = row / (float)(WallRows - 1);
                float height = Mathf.Lerp(-HalfHeight, HalfHeight, t);
                Vector3 offset = up * height;
                // Each capsule runs from the left edge at the old centre to the right edge at the
                // new one, crossing the slab diagonally. Its force pushes back against the
                // direction at 900 and upward at 420.
                JujutsuDamageUtility.FireCapsule(attacker, team,
                    from + offset - right * HalfWidth, to + offset + right * HalfWidth,
                    RowRadius * scale, damage, -direction * 900f + Vector3.up * 420f, crit, 1f,
                    DamageTypeCombo.GenericSpecial | DamageType.BypassOneShotProtection, victims, null, true);
            }
        }

        // Redraws the tilted lattice: the upright lines first, then the rows; the outermost lines are skipped.
        private void DrawLine(int index, float lifetime)
        {
            Quaternion tilt = Quaternion.AngleAxis(LatticeTilt, direction);
            Vector3 tiltedRight = tilt * right;
            Vector3 tiltedUp = tilt * up;
            // Strokes span the half-diagonal, about 24.19 at scale 1 from sqrt(21² + 12²), so the
            // tilted lattice still reaches the rectangle's corners.
            float halfSpan = Mathf.Sqrt(HalfWidth * HalfWidth + HalfHeight * HalfHeight);

            if (index < Verticals)
            {
                if (index == 0 || index == Verticals - 1)
                {
                    return;
                }
                // Upright strokes are placed at index/8 across the span, so index 4 passes through
                // the centre.
                float span = Mathf.Lerp(-halfSpan, halfSpan, index / (float)(Verticals - 1));
                Vector3 line = wallCentre + tiltedRight * span;
                SukunaVisuals.CreateSlash(line - tiltedUp * halfSpan, line + tiltedUp * halfSpan,
                    StrokeRadius, lifetime, SukunaAssets.Slash, true);
                return;
            }

            int row = index - Verticals;
            if (row == 0 || row == WallRows - 1)
            {
                return;
            }
            float stack = Mathf.Lerp(-halfSpan, halfSpan, row / (float)(WallRows - 1));
            Vector3 rowLine = wallCentre + tiltedUp * stack;
            // Only rows 1 to 5 are drawn; even rows use the dark slash and odd rows use the grey
            // one.
            SukunaVisuals.CreateSlash(rowLine - tiltedRight * halfSpan, rowLine + tiltedRight * halfSpan,
                StrokeRadius, lifetime, row % 2 == 0 ? SukunaVisuals.DarkSlash : SukunaVisuals.GreySlash,
                true);
        }
    }
}
