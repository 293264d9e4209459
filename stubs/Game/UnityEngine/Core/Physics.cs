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
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public partial class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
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
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
    }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity;
        public bool isKinematic, useGravity = true;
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
                    var go = new GameObject("Ground") { layer = 11, hideFlags = HideFlags.HideAndDontSave };
                    Engine.objects.Remove(go);
                    go.transform.position = new Vector3(0f, -0.5f, 0f);
                    ground = go.AddComponent<BoxCollider>();
                    ground.size = new Vector3(100000f, 1f, 100000f);
                }
                return ground;
            }
        }

        private static List<SphereCollider> Spheres(int mask, QueryTriggerInteraction q)
        {
            SphereCollider.all.RemoveAll(s => s.destroyed);
            return SphereCollider.all.FindAll(s => s.Live(mask, q));
        }

        // Sweeps a sphere of the given radius; hits the sweep starts inside are kept (distance 0) only when keepOverlaps.
        private static List<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q, bool keepOverlaps)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (Ground.Live(mask, q))
            {
                float low = origin.y - radius;
                if (low < -1e-4f) { if (keepOverlaps) hits.Add(new RaycastHit { normal = -d, collider = ground }); }
                else if (d.y < 0f && low / -d.y <= maxDistance)
                {
                    float t = low / -d.y;
                    Vector3 p = origin + d * t;
                    hits.Add(new RaycastHit { point = new Vector3(p.x, 0f, p.z), normal = Vector3.up, distance = t, collider = ground });
                }
            }
            foreach (SphereCollider s in Spheres(mask, q))
            {
                Vector3 c = s.WorldCenter, m = origin - c;
                float r = s.WorldRadius + radius, b = Vector3.Dot(m, d), k = m.sqrMagnitude - r * r;
                if (k <= 0f) { if (keepOverlaps) hits.Add(new RaycastHit { normal = -d, collider = s }); continue; }
                float disc = b * b - k;
                if (b > 0f || disc < 0f) continue;
                float t = -b - MathF.Sqrt(disc);
                if (t > maxDistance) continue;
                Vector3 n = (origin + d * t - c).normalized;
                hits.Add(new RaycastHit { point = c + n * s.WorldRadius, normal = n, distance = t, collider = s });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, 0f, direction, maxDistance, layerMask, q, false).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, 0f, direction, maxDistance, layerMask, q, false), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, 0f, direction, maxDistance, layerMask, q, true).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, radius, direction, maxDistance, layerMask, q, false), out hitInfo);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, radius, direction, maxDistance, layerMask, q, true).ToArray();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, q);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(SphereCastAll(origin, radius, direction, maxDistance, layerMask, q), results);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(CapsuleSweep(point1, point2, radius, direction, maxDistance, layerMask, q, false), out hitInfo);
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CapsuleSweep(point1, point2, radius, direction, maxDistance, layerMask, q, true).ToArray();
        private static List<RaycastHit> CapsuleSweep(Vector3 p1, Vector3 p2, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q, bool keepOverlaps)
        {
            int n = Mathf.Clamp(Mathf.CeilToInt((p2 - p1).magnitude / Mathf.Max(radius, 0.01f)) + 1, 2, 16);
            var best = new Dictionary<Collider, RaycastHit>();
            for (int i = 0; i < n; i++)
                foreach (RaycastHit h in Sweep(Vector3.Lerp(p1, p2, i / (n - 1f)), radius, direction, maxDistance, mask, q, keepOverlaps))
                    if (!best.TryGetValue(h.collider, out RaycastHit old) || h.distance < old.distance) best[h.collider] = h;
            var hits = new List<RaycastHit>(best.Values);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            if (Ground.Live(layerMask, q) && position.y - radius <= 0f) found.Add(ground);
            foreach (SphereCollider s in Spheres(layerMask, q))
                if ((s.WorldCenter - position).magnitude <= s.WorldRadius + radius) found.Add(s);
            return found.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, q), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, q).Length > 0;
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            if (Ground.Live(layerMask, q) && Mathf.Min(point0.y, point1.y) - radius <= 0f) found.Add(ground);
            Vector3 axis = point1 - point0;
            foreach (SphereCollider s in Spheres(layerMask, q))
            {
                Vector3 c = s.WorldCenter;
                float t = axis.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(c - point0, axis) / axis.sqrMagnitude) : 0f;
                if ((point0 + axis * t - c).magnitude <= s.WorldRadius + radius) found.Add(s);
            }
            return found.ToArray();
        }
        private static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }
    }
}
