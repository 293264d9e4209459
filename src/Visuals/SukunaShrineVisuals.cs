/*
 * Creates a game object at the centre, turns it toward the horizontal part of the given facing,
 * and attaches a shrine visual initialised with the radius, duration and rank.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class SukunaShrineVisuals
    {
        internal static RuntimeMalevolentShrineVisual CreateShrine(Vector3 center, Vector3 facing, float radius, float duration, int rank = 0)
        {
            GameObject shrineObject = new GameObject("SukunaMalevolentShrine");
            shrineObject.transform.position = center;
            Vector3 flat = Vector3.ProjectOnPlane(facing, Vector3.up);
            // A vertical or zero facing projects to almost nothing, so the rotation is left at
            // identity instead of normalising a near-zero vector.
            if (flat.sqrMagnitude > 0.0001f)
            {
                shrineObject.transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
            }

            RuntimeMalevolentShrineVisual shrine = shrineObject.AddComponent<RuntimeMalevolentShrineVisual>();
            shrine.Initialize(radius, duration, rank);
            return shrine;
        }
    }
}
