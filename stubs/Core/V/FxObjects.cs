// Stand-in for the shared core's FX object builders: materials, textures, meshes, primitives, budget, ground field, orb visuals (plain objects).
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace GojoSatoruMod.Visuals
{
    public enum JujutsuFxLayer { Core, Body, Aura }

    public enum GojoTechniqueStyle { Default }

    public static partial class JujutsuFxBudget
    {
        public enum Kind { Effects, RingBand }

        private const int Cap = 24;
        private static readonly Dictionary<Kind, List<GameObject>> live = new Dictionary<Kind, List<GameObject>>();

        public static int Available(Kind kind, int wanted = 1)
        {
            var list = Live(kind);
            list.RemoveAll(fx => !fx);
            return Mathf.Clamp(Cap - list.Count, 0, wanted);
        }

        public static void Register(GameObject fx, Kind kind) => Live(kind).Add(fx);

        private static List<GameObject> Live(Kind kind)
        {
            if (!live.TryGetValue(kind, out var list)) live[kind] = list = new List<GameObject>();
            return list;
        }
    }

    public static partial class JujutsuFxMaterials
    {
        public static bool CanDrawDark => true;

        public static Material CreateLineMaterial(string name, Color tint, float glow, Texture2D texture) => Create(name, tint);

        public static Material CreateBlendedMaterial(string name, Color tint, Texture2D texture) => Create(name, tint);

        private static Material Create(string name, Color tint)
        {
            return new Material(Shader.Find("Sprites/Default")) { name = name, color = tint };
        }

        public static void PrepareRenderer(Renderer renderer)
        {
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        public static void SetTint(Material material, Color colour, float glow)
        {
            if (material) material.color = colour;
        }

        public static void SetEnvelope(Material material, Color baseColour, float alpha, float glow)
        {
            baseColour.a *= alpha;
            if (material) material.color = baseColour;
        }

        public static float GlowFor(JujutsuFxLayer layer) => layer == JujutsuFxLayer.Core ? 4.4f : layer == JujutsuFxLayer.Body ? 1.6f : 0.55f;

        public static void Claim(GameObject owner, Material material) { }
    }

    public static partial class JujutsuFxTextures
    {
        private static Texture2D blade, streak, grain;

        public static Texture2D Blade => blade ? blade : blade = Make("texJujutsuBlade");
        public static Texture2D Streak => streak ? streak : streak = Make("texJujutsuStreak");
        public static Texture2D Grain => grain ? grain : grain = Make("texJujutsuGrain");

        private static Texture2D Make(string name) => new Texture2D(2, 2) { name = name };
    }

    public static partial class JujutsuFxMesh
    {
        public static Mesh Create(string name) => new Mesh { name = name };

        public static GameObject Object(string name, out Mesh mesh, out MeshRenderer renderer)
        {
            var fx = new GameObject(name);
            mesh = Create(name);
            fx.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = fx.AddComponent<MeshRenderer>();
            return fx;
        }

        public static void Ring(Mesh mesh, float innerRadius, float outerRadius, Color inner, Color middle, Color outer,
            int segments, float noise, int seed, Func<float, float> heightAt)
        {
            var vertices = new Vector3[(segments + 1) * 2];
            for (int i = 0; i <= segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                var along = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var lift = Vector3.up * (heightAt != null ? heightAt(angle) : 0f);
                vertices[i * 2] = along * innerRadius + lift;
                vertices[i * 2 + 1] = along * outerRadius + lift;
            }
            mesh.vertices = vertices;
        }
    }

    public static partial class JujutsuPrimitives
    {
        public static GameObject Flare(string name, Vector3 position, Color colour, float size, float spin)
        {
            var flare = Shape(name, position);
            flare.transform.localScale = Vector3.one * size;
            return flare;
        }

        public static GameObject Sphere(string name, Vector3 position, bool collider)
        {
            var sphere = Shape(name, position);
            if (collider) sphere.AddComponent<SphereCollider>();
            return sphere;
        }

        public static GameObject Cube(string name, Vector3 position, bool collider)
        {
            var cube = Shape(name, position);
            if (collider) cube.AddComponent<BoxCollider>();
            return cube;
        }

        private static GameObject Shape(string name, Vector3 position)
        {
            var shape = new GameObject(name);
            shape.transform.position = position;
            shape.AddComponent<MeshFilter>();
            shape.AddComponent<MeshRenderer>();
            return shape;
        }
    }

    public partial class JujutsuGroundField
    {
        private Vector3 centre;
        private float radius;
        private int spokes, rings;
        private float[] heights;
        private bool[] found;

        public static JujutsuGroundField Sample(Vector3 centre, float radius, int spokes, int rings)
        {
            var field = new JujutsuGroundField { centre = centre, radius = Mathf.Max(0.01f, radius), spokes = Mathf.Max(1, spokes), rings = Mathf.Max(1, rings) };
            field.heights = new float[field.spokes * (field.rings + 1)];
            field.found = new bool[field.heights.Length];
            for (int s = 0; s < field.spokes; s++)
                for (int r = 0; r <= field.rings; r++)
                {
                    int i = s * (field.rings + 1) + r;
                    Vector3 top = field.Flat(s * Mathf.PI * 2f / field.spokes, field.radius * r / field.rings) + Vector3.up * field.radius;
                    field.found[i] = Physics.Raycast(top, Vector3.down, out RaycastHit hit, field.radius * 2f, LayerIndex.world.mask);
                    field.heights[i] = field.found[i] ? hit.point.y : centre.y;
                }
            return field;
        }

        public Vector3 PointAt(float angle, float distance, float lift)
        {
            Vector3 point = Flat(angle, distance);
            point.y = heights[Index(angle, distance)] + lift;
            return point;
        }

        public float CoverageAt(float angle, float distance) => found[Index(angle, distance)] ? 1f : 0f;

        private Vector3 Flat(float angle, float distance) => centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;

        private int Index(float angle, float distance)
        {
            int s = Mathf.RoundToInt(Mathf.Repeat(angle, Mathf.PI * 2f) / (Mathf.PI * 2f) * spokes) % spokes;
            return s * (rings + 1) + Mathf.Clamp(Mathf.RoundToInt(distance / radius * rings), 0, rings);
        }
    }

    public partial class RuntimeOrbVisual : MonoBehaviour
    {
        public void SetPosition(Vector3 position) => transform.position = position;

        public void SetRadius(float radius) => transform.localScale = Vector3.one * (radius * 2f);

        public void TriggerPulse(float strength) { }

        public void BurstAndDestroy(float radius, float seconds)
        {
            SetRadius(radius);
            Destroy(gameObject, seconds);
        }
    }

    public static partial class RuntimeVisuals
    {
        public static RuntimeOrbVisual CreateOrb(Vector3 position, Color colour, float radius, float spin, GojoTechniqueStyle style = GojoTechniqueStyle.Default)
        {
            var orb = new GameObject("RuntimeOrbVisual").AddComponent<RuntimeOrbVisual>();
            orb.SetPosition(position);
            orb.SetRadius(radius);
            return orb;
        }
    }
}
