// Stand-in for UnityEngine's physics queries and colliders: a ground plane y = 0 on layer 11 plus every active sphere collider, filtered by layer mask.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public partial class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal bool Live(int mask, QueryTriggerInteraction q)
            => this && enabled && go.liveActive && (mask & (1 << go.layer)) != 0 && !(isTrigger && q == QueryTriggerInteraction.Ignore);
    }

    public partial class SphereCollider : Collider
    {
        internal static readonly List<SphereCollider> all = new List<SphereCollider>();
        public float radius = 0.5f;
        public Vector3 center;
        public SphereCollider() { all.Add(this); }
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        private static BoxCollider ground;

        private static BoxCollider Ground
        {
            get
            {
                if (!ground)
                {
                    // Every query also sees this ground box on layer 11, whose top face lies at y
                    // = 0; it is built on first use and kept out of Engine.objects, and Unity adds
                    // no such implicit collider.
                    var go = new GameObject("Ground") { layer = 11, hideFlags = HideFlags.HideAndDontSave };
                    Engine.objects.Remove(go);
                    go.transform.position = new Vector3(0f, -0.5f, 0f);
                    ground = go.AddComponent<BoxCollider>();
                    ground.size = new Vector3(100000f, 1f, 100000f);
                }
                return ground;
            }
        }

        /// <summary>
        /// Only sphere colliders and the ground box take part in these queries, so any other
        /// BoxCollider is never hit or found, unlike Unity, which tests every enabled collider in
        /// the mask.
        /// </summary>
        private static List<SphereCollider> Spheres(int mask, QueryTriggerInteraction q)
        {
            SphereCollider.all.RemoveAll(s => s.destroyed);
            return SphereCollider.all.FindAll(s => s.Live(mask, q));
        }

        // Sweeps a sphere of the given radius (0 for a ray); colliders the sweep starts inside are not hit, as in Unity.
        private static bool Sweep(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            hit = default;
            hit.distance = float.PositiveInfinity;
            Vector3 d = direction.normalized;
            float low = origin.y - radius;
            if (Ground.Live(mask, q) && low >= -1e-4f && d.y < 0f && low / -d.y <= maxDistance)
            {
                Vector3 p = origin + d * (low / -d.y);
                hit = new RaycastHit { point = new Vector3(p.x, 0f, p.z), normal = Vector3.up, distance = low / -d.y, collider = ground };
            }
            foreach (SphereCollider s in Spheres(mask, q))
            {
                Vector3 c = s.WorldCenter, m = origin - c;
                float r = s.WorldRadius + radius, b = Vector3.Dot(m, d), k = m.sqrMagnitude - r * r, disc = b * b - k;
                if (k <= 0f || b > 0f || disc < 0f) continue;
                float t = -b - MathF.Sqrt(disc);
                if (t > maxDistance || t >= hit.distance) continue;
                Vector3 n = (origin + d * t - c).normalized;
                hit = new RaycastHit { point = c + n * s.WorldRadius, normal = n, distance = t, collider = s };
            }
            return hit.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, 0f, direction, out hitInfo, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(start, 0f, end - start, out hitInfo, (end - start).magnitude, layerMask, q);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, q);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            if (Ground.Live(layerMask, q) && position.y - radius <= 0f) found.Add(ground);
            foreach (SphereCollider s in Spheres(layerMask, q))
                if ((s.WorldCenter - position).magnitude <= s.WorldRadius + radius) found.Add(s);
            return found.ToArray();
        }
    }
}
