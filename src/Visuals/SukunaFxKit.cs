/*
 * Builds Sukuna's effects from LineRenderer objects. Every shape goes through Line, which makes a
 * host GameObject with its own material and schedules its destruction after the given lifetime,
 * and then through Draw, which loads the points and width. Shape returns a Layered handle on a
 * local-space line that states keep placing, tinting and reshaping with Ribbon, Ring or Fin until
 * it dies, while Stroke makes one-off world-space lines. Flying blades add a Flight component that
 * moves the host and calls back where it lands. The local player's body serves as the viewer for
 * TowardCamera and Nearness.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Sukuna's per-skill effect kit: every shape is a plain line-drawn GameObject that holds its
    /// points, width and colour and destroys itself when its lifetime ends.
    /// </summary>
    internal static class SukunaFxKit
    {
        /// <summary>
        /// Shared by every Ribbon caller: Path clears it, so a path must be drawn before anyone
        /// calls Path again.
        /// </summary>
        private static readonly List<Vector3> path = new List<Vector3>();

        /// <summary>Handle on a live shape that a state re-places and re-shapes every frame.</summary>
        internal sealed class Layered
        {
            /// <summary>
            /// The points from Ribbon, Ring and Fin live in this line's local space, so Place and
            /// Size move and scale the whole drawn shape.
            /// </summary>
            internal readonly LineRenderer Line;
            /// <summary>
            /// The tint as created. Envelope always scales this value, not the current colour, so
            /// repeated fades do not compound.
            /// </summary>
            private readonly Color colour;

            internal Layered(LineRenderer line, Color colour)
            {
                Line = line;
                this.colour = colour;
            }

            /// <summary>
            /// Uses Unity's null test, which turns false once the lifetime's Destroy has run; after
            /// that every method here does nothing.
            /// </summary>
            internal bool Alive => Line;

            internal void Place(Vector3 position)
            {
                if (Alive) Line.transform.position = position;
            }

            internal void Place(Vector3 position, Quaternion rotation)
            {
                if (!Alive) return;
                Line.transform.position = position;
                Line.transform.rotation = rotation;
            }

            internal void Envelope(float alpha)
            {
                if (!Alive) return;
                Color tint = colour;
                // Alpha is clamped to 0..1 and multiplies the original, so a colour with alpha 0.8
                // at envelope 0.5 draws at 0.4.
                tint.a *= Mathf.Clamp01(alpha);
                Line.startColor = tint;
                Line.endColor = tint;
            }

            internal void Size(float scale)
            {
                if (Alive) Line.transform.localScale = Vector3.one * scale;
            }

            internal void Cull()
            {
                // Ends the shape ahead of its lifetime.
                if (Alive) UnityEngine.Object.Destroy(Line.gameObject);
            }
        }

        /// <summary>Lands a travelling blade at its reach once it has flown there.</summary>
        private sealed class Flight : MonoBehaviour
        {
            internal Vector3 Direction;
            internal float Speed, Reach, Flown;
            internal Action<Vector3> OnLand;

            private void Update()
            {
                // The step is capped at the distance left, so the blade stops exactly at Reach: at
                // speed 30 and reach 9 it lands after 0.3 s.
                float step = Mathf.Min(Speed * Time.deltaTime, Reach - Flown);
                Flown += step;
                transform.position += Direction * step;
                if (Flown < Reach) return;
                // The callback gets the landing point, and the blade is removed at once instead of
                // waiting out its lifetime.
                OnLand?.Invoke(transform.position);
                Destroy(gameObject);
            }
        }

        internal static Layered Shape(string name, Vector3 position, Quaternion rotation, Color colour, Texture2D texture, float lifetime)
        {
            // The false flag makes Layered shapes draw in local space.
            return new Layered(Line(name, position, rotation, colour, texture, lifetime, false), colour);
        }

        /// <summary>The shared scratch list, cleared, for a Ribbon path.</summary>
        internal static List<Vector3> Path()
        {
            path.Clear();
            return path;
        }

        /// <summary>Points are local to the shape. Facing and taper are not modelled: the line has one width.</summary>
        internal static void Ribbon(Layered target, List<Vector3> points, Vector3 facing, float width, bool taper, float alpha)
        {
            if (target == null || !target.Alive) return;
            Draw(target.Line, points, width);
            target.Envelope(alpha);
        }

        internal static void Ring(Layered target, float innerRadius, float outerRadius, int segments, int seed, float jitter)
        {
            if (target == null || !target.Alive) return;
            // A fixed seed gives the same jitter on each call, so a ring redrawn every frame at
            // one place holds still.
            var random = new System.Random(seed);
            float width = outerRadius - innerRadius;
            var points = new Vector3[segments + 1];
            for (int i = 0; i < segments; i++)
            {
                float angle = i * 2f * Mathf.PI / segments;
                float radius = (innerRadius + outerRadius) * 0.5f + (float)(random.NextDouble() - 0.5) * jitter * width;
                points[i] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            }
            // The extra point repeats the first to close the loop.
            points[segments] = points[0];
            Draw(target.Line, points, width);
        }

        internal static int Seed(Vector3 position)
        {
            // Each coordinate is rounded to the nearest seventh of a unit, multiplied by its own
            // constant and combined by XOR, so positions in one small cell share a seed.
            return Mathf.RoundToInt(position.x * 7f) * 73856093 ^ Mathf.RoundToInt(position.y * 7f) * 19349663
                ^ Mathf.RoundToInt(position.z * 7f) * 83492791;
        }

        /// <summary>An upright blade outline from start along span, its near and far edges at their heights.</summary>
        internal static void Fin(Layered target, Vector3 localStart, Vector3 span, float nearHeight, float farHeight, float alpha)
        {
            if (target == null || !target.Alive) return;
            // Five points trace a closed outline: along the base, up the far edge, across the top,
            // and down the near edge.
            Draw(target.Line, new[] { localStart, localStart + span, localStart + span + Vector3.up * farHeight, localStart + Vector3.up * nearHeight, localStart }, 0.2f);
            target.Envelope(alpha);
        }

        /// <summary>A bow from apex − right × halfWidth to apex + right × halfWidth, bulging depth along forward at its middle.</summary>
        internal static List<Vector3> Crescent(Vector3 apex, Vector3 right, Vector3 forward, float halfWidth, float depth, int segments)
        {
            var points = new List<Vector3>(segments + 1);
            for (int i = 0; i <= segments; i++)
            {
                // t runs from -1 to 1, and the bulge depth·(1−t²) is full at the middle and zero
                // at both ends; with 8 segments, point 4 carries the whole depth.
                float t = i * 2f / segments - 1f;
                points.Add(apex + right * (t * halfWidth) + forward * (depth * (1f - t * t)));
            }
            return points;
        }

        internal static Layered Flare(string name, Vector3 position, Color colour, float size, float spin, float lifetime)
        {
            // Spin is not modelled; the flare holds still.
            Layered flare = Shape(name, position, Quaternion.identity, colour, null, lifetime);
            // Two points that are size apart, drawn size wide, give a square patch of side size
            // around the centre.
            Draw(flare.Line, new[] { Vector3.left * (size * 0.5f), Vector3.right * (size * 0.5f) }, size);
            return flare;
        }

        internal static void Spark(string name, Vector3 position, Color colour, float size, float lifetime, float spin = 0f)
        {
            Flare(name, position, colour, size, spin, lifetime);
        }

        internal static void Shockwave(Vector3 position, Vector3 normal, Color colour, float radius, float lifetime, bool grounded = false)
        {
            // The ring's up axis is turned onto normal; radius 10 draws a band from 9 to 10 in 32
            // segments with no jitter.
            Ring(Shape("SukunaShockwave", position, Quaternion.FromToRotation(Vector3.up, normal), colour, null, lifetime),
                radius * 0.9f, radius, 32, 0, 0f);
        }

        internal static void Muzzle(Vector3 position, Vector3 direction, Color colour, float width, float length, float lifetime = 0.2f)
        {
            Stroke("SukunaMuzzle", colour, width, lifetime, position, position + direction.normalized * length);
        }

        /// <summary>The gathering ring at its widest; nothing animates it inward.</summary>
        internal static void Implosion(Vector3 position, Color colour, float radius, float duration, bool forcePaint = false)
        {
            Ring(Shape("SukunaImplosion", position, Quaternion.identity, colour, null, duration), radius * 0.8f, radius, 24, 0, 0f);
        }

        internal static void FlyingBlade(Vector3 origin, Vector3 direction, float speed, float reach, Color colour, float size, float spin, Action<Vector3> onLand = null)
        {
            direction = direction.normalized;
            // The blade spans sideways to its flight. Straight up or down, the cross product
            // vanishes and the world right axis stands in; spin then rolls that side about the
            // flight direction.
            Vector3 side = Vector3.Cross(Vector3.up, direction);
            if (side.sqrMagnitude < 0.0001f) side = Vector3.right;
            side = Quaternion.AngleAxis(spin, direction) * side.normalized;
            // The lifetime is flight time plus one second, so the shape survives until Flight
            // lands it; speed is floored at 0.01 to keep the division finite.
            Layered blade = Shape("SukunaFlyingBlade", origin, Quaternion.identity, colour, null, reach / Mathf.Max(speed, 0.01f) + 1f);
            // The bow spans size across, starts a tenth of size behind the origin and bulges
            // forward by a fifth of size.
            Draw(blade.Line, Crescent(-direction * (size * 0.1f), side, direction, size * 0.5f, size * 0.2f, 8), size * 0.1f);
            Flight flight = blade.Line.gameObject.AddComponent<Flight>();
            flight.Direction = direction;
            flight.Speed = Mathf.Max(speed, 0.01f);
            flight.Reach = reach;
            flight.OnLand = onLand;
        }

        /// <summary>An arc across the strike, through the tilt direction, opened wider by spread.</summary>
        internal static void Swing(Vector3 centre, Vector3 aim, Vector3 up, Color colour, float size, float life, float spread)
        {
            var points = new Vector3[9];
            // Half the arc in degrees: spread 0 sweeps -60 to 60, and spread 0.5 sweeps -90 to 90.
            float half = 60f * (1f + spread);
            for (int i = 0; i <= 8; i++)
            {
                float angle = Mathf.Lerp(-half, half, i / 8f) * Mathf.Deg2Rad;
                // Angle 0 lies along up and the ends lean toward ±aim, with each point at distance
                // size from the centre.
                points[i] = centre + (aim * Mathf.Sin(angle) + up * Mathf.Cos(angle)) * size;
            }
            Stroke("SukunaSwing", colour, size * 0.15f, life, points);
        }

        internal static void Wake(Vector3 from, Vector3 to, Color colour, float width, float lifetime)
        {
            Stroke("SukunaWake", colour, width, lifetime, from, to);
        }

        internal static Vector3 TowardCamera(Vector3 position)
        {
            // Gives the unit vector from the position to the viewer, or world up when there is no
            // viewer or the two coincide.
            return Viewer(out Vector3 at) && (at - position).sqrMagnitude > 0.0001f ? (at - position).normalized : Vector3.up;
        }

        /// <summary>1 at the viewer, falling to 0 at reach; 0 with no viewer.</summary>
        internal static float Nearness(Vector3 position, float reach)
        {
            // Distance 10 with reach 40 gives 1 − 0.25 = 0.75; at reach and beyond the result is
            // 0.
            return Viewer(out Vector3 at) && reach > 0f ? 1f - Mathf.Clamp01(Vector3.Distance(at, position) / reach) : 0f;
        }

        /// <summary>The local player's body stands in for the camera.</summary>
        internal static bool Viewer(out Vector3 at)
        {
            // Takes the first player controller, if there is one; with no body, at is zero and the
            // result is false.
            CharacterMaster master = PlayerCharacterMasterController.instances.Count > 0 ? PlayerCharacterMasterController.instances[0].master : null;
            CharacterBody body = master ? master.GetBody() : null;
            at = body ? body.corePosition : Vector3.zero;
            return body;
        }

        /// <summary>A one-shot world-space line through the points.</summary>
        internal static LineRenderer Stroke(string name, Color colour, float width, float lifetime, params Vector3[] points)
        {
            LineRenderer line = Line(name, Vector3.zero, Quaternion.identity, colour, null, lifetime, true);
            Draw(line, points, width);
            return line;
        }

        private static LineRenderer Line(string name, Vector3 position, Quaternion rotation, Color colour, Texture2D texture, float lifetime, bool worldSpace)
        {
            var host = new GameObject(name);
            host.transform.position = position;
            host.transform.rotation = rotation;
            LineRenderer line = host.AddComponent<LineRenderer>();
            line.useWorldSpace = worldSpace;
            line.material = JujutsuFxMaterials.CreateLineMaterial(name, colour, 1f, texture);
            JujutsuFxMaterials.PrepareRenderer(line);
            line.startColor = colour;
            line.endColor = colour;
            // Destruction is scheduled here, so every shape goes away after its lifetime even if
            // nothing else touches it.
            UnityEngine.Object.Destroy(host, lifetime);
            return line;
        }

        private static void Draw(LineRenderer line, IList<Vector3> points, float width)
        {
            // The count is set first so each SetPosition index is in range; the width applies to
            // the whole line.
            line.positionCount = points.Count;
            for (int i = 0; i < points.Count; i++) line.SetPosition(i, points[i]);
            line.widthMultiplier = width;
        }
    }
}
