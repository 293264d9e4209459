using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Sukuna's basic strokes, flares and slash palette, drawn as plain self-destroying lines
    /// through <see cref="SukunaFxKit"/>.
    /// </summary>
    internal static class SukunaVisuals
    {
        internal static readonly Color DarkSlash = new Color(0.3f, 0.01f, 0.03f, 1f);
        internal static readonly Color GreySlash = new Color(0.62f, 0.6f, 0.62f, 1f);

        /// <summary>Seconds a Fuga cross stays drawn.</summary>
        private const float CrossSeconds = 0.6f;

        /// <summary>A fading stroke from one point to another; flatDepth only matters to real drawing.</summary>
        internal static void CreateSlash(Vector3 from, Vector3 to, float width, float seconds, Color colour, bool flatDepth)
        {
            SukunaFxKit.Stroke("SukunaSlash", colour, width, seconds, from, to);
        }

        /// <summary>Two diagonal strokes crossing at the centre, size long each.</summary>
        internal static void CreateCross(Vector3 centre, Vector3 right, Vector3 up, float size, Color colour)
        {
            Vector3 a = (right.normalized + up.normalized).normalized * (size * 0.5f);
            Vector3 b = (right.normalized - up.normalized).normalized * (size * 0.5f);
            SukunaFxKit.Stroke("SukunaCross", colour, size * 0.04f, CrossSeconds, centre - a, centre + a);
            SukunaFxKit.Stroke("SukunaCross", colour, size * 0.04f, CrossSeconds, centre - b, centre + b);
        }

        internal static void Flare(Vector3 position, Color colour, float size, float lifetime, float spin)
        {
            SukunaFxKit.Spark("SukunaFlare", position, colour, size, lifetime, spin);
        }

        internal static bool NearCamera(Vector3 position, float radius)
        {
            return SukunaFxKit.Viewer(out Vector3 at) && (at - position).sqrMagnitude <= radius * radius;
        }

        /// <summary>An opaque material on the always-present Standard shader.</summary>
        internal static Material CreateSafeMaterial(string name, Color colour)
        {
            return new Material(Shader.Find("Standard")) { name = name, color = colour };
        }
    }
}
