// Stand-in for RoR2's hurt boxes: a HurtBox (with a SphereCollider on layer 15) points at its HealthComponent; HurtBoxGroup names the main one.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;

        internal static HurtBox MainOf(CharacterBody body)
        {
            HurtBoxGroup group = body.GetComponentInChildren<HurtBoxGroup>();
            return group && group.mainHurtBox ? group.mainHurtBox : body.GetComponentInChildren<HurtBox>();
        }

        internal static Dictionary<HealthComponent, HurtBox> InSphere(Vector3 centre, float radius, TeamIndex attackerTeam)
        {
            Dictionary<HealthComponent, HurtBox> found = new Dictionary<HealthComponent, HurtBox>();
            foreach (Collider c in Physics.OverlapSphere(centre, radius, LayerIndex.entityPrecise.mask))
            {
                HurtBox box = c.GetComponent<HurtBox>();
                HealthComponent hc = box ? box.healthComponent : null;
                if (!hc || !hc.alive || found.ContainsKey(hc) || attackerTeam != TeamIndex.None && TeamOf(hc) == attackerTeam) continue;
                found[hc] = box;
            }
            return found;
        }

        internal static TeamIndex TeamOf(HealthComponent hc) => hc.body && hc.body.teamComponent ? hc.body.teamComponent.teamIndex : TeamIndex.None;

        internal static float Reach(Collider c) => c is SphereCollider s ? s.radius * c.transform.lossyScale.x : 0f;
    }

    public partial class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox mainHurtBox;
    }
}
