using System;
using System.Collections.Generic;
using GojoSatoruMod;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using UnityEngine;

namespace GojoSatoruMod.Sukuna.Visuals
{
    // Scales the model container by the configured Heian scale while the
    // Heian skin group is active, and keeps the base scale otherwise.
    [DefaultExecutionOrder(-50)]
    internal sealed class SukunaHeianStature : MonoBehaviour
    {
        [SerializeField] private GameObject skinGroup;
        [SerializeField] private float baseScale = 1f;

        internal void Configure(GameObject heianSkinGroup, float scale)
        {
            skinGroup = heianSkinGroup;
            // A zero or negative scale would collapse or invert the model, so it falls back to 1.
            baseScale = scale > 0f ? scale : 1f;
            // Applied at once so the first rendered frame already has the right size, without
            // waiting for LateUpdate.
            Apply();
        }

        private void LateUpdate()
        {
            Apply();
            ReportBasisOnce();
        }

        private void Apply()
        {
            float size = baseScale;
            if (skinGroup != null && skinGroup.activeInHierarchy)
            {
                float factor = JujutsuConfig.SukunaHeianScale != null
                    ? JujutsuConfig.SukunaHeianScale.Value : 1f;
                // The configured factor is clamped to 0.5–2, so a base scale of 1 gives 0.5 to 2;
                // a config entry that is not yet bound counts as 1.
                size *= Mathf.Clamp(factor, 0.5f, 2f);
            }
            // The X component carries the sign that cancels mirrored ancestors, so only the
            // magnitude comes from size.
            Vector3 scale = SukunaModelBasis.ContainerScale(transform, size);
            // Only X is compared; Y and Z are always set to the same size, and a sign flip on X
            // also shows up here.
            if (!Mathf.Approximately(transform.localScale.x, scale.x))
                transform.localScale = scale;
        }

        // A mirrored rig is logged once per root, with the transform that
        // mirrors it and whether the mirror fix is on.
        private static readonly HashSet<string> reportedBases =
            new HashSet<string>(StringComparer.Ordinal);

        private void ReportBasisOnce()
        {
            string root = transform.root != null ? transform.root.name : name;
            // Keyed by the root's name with ordinal comparison and held statically, so two rigs
            // whose roots share a name report only once per process.
            if (!reportedBases.Add(root)) return;

            float det = transform.localToWorldMatrix.determinant;
            string chain = string.Empty;
            string reflectedBy = "none";
            for (Transform link = transform; link != null; link = link.parent)
            {
                Vector3 s = link.localScale;
                chain += $"{link.name}=({s.x:0.###}, {s.y:0.###}, " +
                         $"{s.z:0.###}) ";
                // A transform mirrors when the product of its scale components is negative; only
                // the first one found walking up from this transform is named.
                if (s.x * s.y * s.z < 0f && reflectedBy == "none") reflectedBy = link.name;
            }
            string verdict = SukunaModelBasis.Enabled
                ? (det < 0f ? "REFLECTED:fault-inheritedSignUncancelled-dataMirrorUndone"
                            : "unreflected:ok-mirrorInData")
                : (det < 0f ? "reflected:byPrefab-fixOff"
                            : "unreflected:fixOff");
            Plugin.Log.LogInfo($"basis: root={root} det={det:0.####} " +
                               $"verdict={verdict} reflectedBy={reflectedBy} " +
                               $"chain={chain}");
            ReportPlateSide(root);
        }

        // Which physical side the breast plate is on, read from the centroid
        // of the largest mask mesh rather than assumed from scripts.
        private void ReportPlateSide(string root)
        {
            SkinnedMeshRenderer plate = null;
            foreach (SkinnedMeshRenderer smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null) continue;
                if (smr.name.IndexOf("Mask", StringComparison.Ordinal) < 0) continue;
                if (plate == null || smr.sharedMesh.vertexCount > plate.sharedMesh.vertexCount)
                    plate = smr;
            }
            if (plate == null)
            {
                Plugin.Log.LogInfo($"plate side: no mask renderer root={root} rig=preHeian");
                return;
            }
            Vector3 centre = transform.TransformPoint(plate.sharedMesh.bounds.center);
            // The model's local down axis is taken as its facing direction in world space.
            Vector3 facing = transform.TransformDirection(Vector3.down).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, facing).normalized;
            // A facing near world up makes the cross product short, leaving no horizontal right
            // axis to measure against.
            if (right.sqrMagnitude < 0.25f)
            {
                Plugin.Log.LogInfo($"plate side: undetermined root={root} facing={facing} " +
                                   $"reason=alongWorldUp");
                return;
            }
            float alongRight = Vector3.Dot(centre - transform.position, right);
            // A positive offset along the right axis counts as the anatomical right side.
            string verdict = alongRight > 0f ? "anatomicalRight:ok" : "anatomicalLeft:backToFront";
            Plugin.Log.LogInfo(
                $"plate side: root={root} alongRight={alongRight * 100f:0.0}cm " +
                $"verdict={verdict} renderer={plate.name} " +
                $"verts={plate.sharedMesh.vertexCount} facing={facing}");
        }
    }
}
