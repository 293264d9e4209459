/*
 * Keeps this transform's local scale at the configured base size, multiplied while the skin group
 * is active by a config value clamped to 0.5..2, with the final vector computed by
 * SukunaModelBasis.ContainerScale. It reapplies every LateUpdate and writes only when the x
 * component differs. Once per root name it also logs diagnostics: the sign of the world matrix
 * determinant, each ancestor's scale with the first one whose scale product is negative, and which
 * side of the body the largest mask mesh sits on.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using UnityEngine;

namespace GojoSatoruMod.Sukuna.Visuals {
    /// <summary>
    /// Order -50 runs its LateUpdate ahead of default-order scripts.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    internal sealed class SukunaHeianStature : MonoBehaviour {
        [SerializeField] private GameObject skinGroup;
        [SerializeField] private float baseScale = 1f;

        internal void Configure(GameObject heianSkinGroup, float scale) {
            skinGroup = heianSkinGroup;
            // A non-positive scale falls back to 1, and the size applies at once.
            baseScale = scale > 0f ? scale : 1f;
            Apply();
        }

        private void LateUpdate() {
            Apply();
            ReportBasisOnce();
        }

        private void Apply() {
            var size = baseScale;
            if (skinGroup != null && skinGroup.activeInHierarchy) {
                var multiplier = JujutsuConfig.SukunaHeianScale != null
                                 ? JujutsuConfig.SukunaHeianScale.Value
                                 : 1f;
                // A missing config entry counts as 1; any value is kept within 0.5..2.
                size *= Mathf.Clamp(multiplier, 0.5f, 2f);
            }
            var target = SukunaModelBasis.ContainerScale(transform, size);
            // Only x is compared, so a write happens when the x component differs from the target.
            if (!Mathf.Approximately(transform.localScale.x, target.x))
                transform.localScale = target;
        }

        private static readonly HashSet<string> reportedBases = new HashSet<string>(StringComparer.Ordinal);

        private void ReportBasisOnce() {
            var root = transform.root != null ? transform.root.name : name;
            // reportedBases is static, so the report appears once per root name across all
            // instances.
            if (!reportedBases.Add(root))
                return;

            var matrix = transform.localToWorldMatrix;
            // A negative determinant means the world basis of this transform is mirrored.
            var determinant = matrix.determinant;
            var chain = string.Empty;
            var reflector = "none";
            for (var step = transform; step != null; step = step.parent) {
                var scale = step.localScale;
                chain += $"{step.name}=({scale.x:0.###}, {scale.y:0.###}, " +
                         $"{scale.z:0.###}) ";
                // The first transform upward from this one with an odd number of negative scale
                // axes is named as the reflector.
                if (scale.x * scale.y * scale.z < 0f && reflector == "none")
                    reflector = step.name;
            }

            string verdict;
            // The label depends on whether SukunaModelBasis is enabled and on the determinant's
            // sign.
            if (SukunaModelBasis.Enabled)
                verdict = determinant < 0f
                    ? "REFLECTED:fault-inheritedSignUncancelled-dataMirrorUndone"
                    : "unreflected:ok-mirrorInData";
            else
                verdict = determinant < 0f
                    ? "reflected:byPrefab-fixOff"
                    : "unreflected:fixOff";
            Plugin.Log.LogInfo(
                $"basis: root={root} det={determinant:0.####} " +
                $"verdict={verdict} reflectedBy={reflector} chain={chain}");
            ReportPlateSide(root);
        }

        /// <summary>
        /// Picks the renderer with Mask in its name and the most vertices, then measures where its
        /// mesh bounds center lies along a right vector built from this transform's local down
        /// axis.
        /// </summary>
        private void ReportPlateSide(string root) {
            SkinnedMeshRenderer plate = null;
            foreach (var smr in GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                if (smr.sharedMesh == null || smr.name.IndexOf("Mask", StringComparison.Ordinal) < 0)
                    continue;
                if (plate == null || smr.sharedMesh.vertexCount > plate.sharedMesh.vertexCount)
                    plate = smr;
            }
            if (plate == null) {
                Plugin.Log.LogInfo($"plate side: no mask renderer root={root} rig=preHeian");
                return;
            }

            var worldCenter = transform.TransformPoint(plate.sharedMesh.bounds.center);
            var facing = transform.TransformDirection(Vector3.down).normalized;
            var anatomicalRight = Vector3.Cross(Vector3.up, facing).normalized;
            // Right is world up crossed with facing; when facing lies nearly along world up the
            // product is short (squared length under 0.25) and no side is reported.
            if (anatomicalRight.sqrMagnitude < 0.25f) {
                Plugin.Log.LogInfo(
                    $"plate side: undetermined root={root} facing={facing} " +
                    $"reason=alongWorldUp");
                return;
            }
            // The center's offset from this transform, projected onto right; a positive value is
            // logged as the right side, multiplied by 100 and labelled cm.
            var along = Vector3.Dot(worldCenter - transform.position, anatomicalRight);
            var verdict = along > 0f ? "anatomicalRight:ok" : "anatomicalLeft:backToFront";
            Plugin.Log.LogInfo(
                $"plate side: root={root} alongRight={along * 100f:0.0}cm " +
                $"verdict={verdict} renderer={plate.name} " +
                $"verts={plate.sharedMesh.vertexCount} facing={facing}");
        }
    }
}
