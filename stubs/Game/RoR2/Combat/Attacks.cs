// Stand-in for RoR2's attacks: BlastAttack and BullseyeSearch — all against hurt boxes.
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

        public GameObject attacker;
        public TeamIndex teamIndex;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce;
        public bool crit;
        public DamageTypeCombo damageType;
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
                    attacker = attacker, damage = baseDamage * scale, crit = crit,
                    force = ((at - position).normalized * baseForce + bonusForce) * scale,
                    damageType = damageType
                });
            }
            return new Result { hitCount = hits.Count };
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
