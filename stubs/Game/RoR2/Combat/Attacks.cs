// Stand-in for RoR2's attacks: BlastAttack, OverlapAttack (+ HitBoxGroup/HitBox as spheres), BulletAttack, BullseyeSearch — all against hurt boxes.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class BlastAttack
    {
        public enum FalloffModel { None, Linear }

        public partial struct Result
        {
            public int hitCount;
        }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public FalloffModel falloffModel = FalloffModel.Linear;

        public Result Fire()
        {
            Dictionary<HealthComponent, HurtBox> hits = HurtBox.InSphere(position, radius, teamIndex);
            foreach (KeyValuePair<HealthComponent, HurtBox> hit in hits)
            {
                Vector3 at = hit.Value.transform.position;
                float gap = Mathf.Max(0f, Vector3.Distance(at, position) - HurtBox.Reach(hit.Value.GetComponent<Collider>()));
                float fraction = radius > 0f ? Mathf.Clamp01(gap / radius) : 0f;
                float scale = falloffModel == FalloffModel.Linear ? 1f - fraction : 1f;
                hit.Key.TakeDamage(new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * scale, crit = crit, position = at,
                    force = ((at - position).normalized * baseForce + bonusForce) * scale, procCoefficient = procCoefficient,
                    damageType = damageType, damageColorIndex = damageColorIndex
                });
            }
            return new Result { hitCount = hits.Count };
        }
    }

    public partial class HitBoxGroup : MonoBehaviour
    {
        public HitBox[] hitBoxes;
    }

    public partial class HitBox : MonoBehaviour
    {
    }

    public partial class OverlapAttack
    {
        public GameObject attacker;
        public TeamIndex teamIndex;
        public HitBoxGroup hitBoxGroup;
        public float damage;
        public Vector3 forceVector;
        public bool isCrit;
        public DamageTypeCombo damageType;
        readonly HashSet<HealthComponent> struck = new HashSet<HealthComponent>();

        public bool Fire(List<HurtBox> hitResults = null)
        {
            bool any = false;
            foreach (HitBox hitBox in hitBoxGroup.hitBoxes)
            {
                Transform t = hitBox.transform;
                Vector3 size = t.lossyScale;
                foreach (KeyValuePair<HealthComponent, HurtBox> hit in HurtBox.InSphere(t.position, Mathf.Max(size.x, Mathf.Max(size.y, size.z)) * 0.5f, teamIndex))
                {
                    if (!struck.Add(hit.Key)) continue;
                    any = true;
                    hitResults?.Add(hit.Value);
                    hit.Key.TakeDamage(new DamageInfo
                    {
                        attacker = attacker, inflictor = attacker, damage = damage, crit = isCrit, position = hit.Value.transform.position,
                        force = forceVector, damageType = damageType
                    });
                }
            }
            return any;
        }
    }

    public partial class BulletAttack
    {
        public GameObject owner;
        public Vector3 origin, aimVector;
        public float maxDistance = 200f, radius, damage = 1f, force;
        public bool isCrit;
        public DamageTypeCombo damageType;

        public void Fire()
        {
            Vector3 dir = aimVector.normalized;
            float reach = Physics.Raycast(origin, dir, out RaycastHit wall, maxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? wall.distance : maxDistance;
            HealthComponent best = null;
            float bestAlong = float.MaxValue;
            foreach (KeyValuePair<HealthComponent, HurtBox> hit in HurtBox.InSphere(origin + dir * (reach * 0.5f), reach * 0.5f + radius + 2f, HurtBox.TeamOf(owner)))
            {
                Vector3 at = hit.Value.transform.position;
                float along = Mathf.Clamp(Vector3.Dot(at - origin, dir), 0f, reach);
                if (Vector3.Distance(origin + dir * along, at) > radius + HurtBox.Reach(hit.Value.GetComponent<Collider>()) || along >= bestAlong) continue;
                best = hit.Key;
                bestAlong = along;
            }
            if (!best) return;
            best.TakeDamage(new DamageInfo
            {
                attacker = owner, inflictor = owner, damage = damage, crit = isCrit, position = origin + dir * bestAlong,
                force = dir * force, damageType = damageType
            });
        }
    }

    public partial class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle }

        public TeamMask teamMaskFilter;
        public bool filterByLoS = true;
        public Vector3 searchOrigin, searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity, maxAngleFilter = 180f;
        public SortMode sortMode = SortMode.Distance;
        List<HurtBox> candidates = new List<HurtBox>();

        public void RefreshCandidates()
        {
            List<KeyValuePair<float, HurtBox>> found = new List<KeyValuePair<float, HurtBox>>();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body.healthComponent || !body.healthComponent.alive || !teamMaskFilter.HasTeam(HurtBox.TeamOf(body.healthComponent))) continue;
                HurtBox box = HurtBox.MainOf(body);
                if (!box) continue;
                Vector3 to = box.transform.position - searchOrigin;
                float angle = searchDirection == Vector3.zero ? 0f : Vector3.Angle(searchDirection, to);
                if (to.magnitude > maxDistanceFilter || angle > maxAngleFilter) continue;
                if (filterByLoS && Physics.Linecast(searchOrigin, box.transform.position, out RaycastHit _, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                found.Add(new KeyValuePair<float, HurtBox>(sortMode == SortMode.Angle ? angle : sortMode == SortMode.Distance ? to.magnitude : 0f, box));
            }
            if (sortMode != SortMode.None) found.Sort((x, y) => x.Key.CompareTo(y.Key));
            candidates = found.ConvertAll(f => f.Value);
        }

        public void FilterOutGameObject(GameObject gameObject) => candidates.RemoveAll(b => b.healthComponent.gameObject == gameObject);

        public IEnumerable<HurtBox> GetResults() => candidates;
    }
}
