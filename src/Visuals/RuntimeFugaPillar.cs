/*
 * Draws a ground pillar of fire from three sets of world-space lines: tongues, core and haze. Each
 * set is reshaped every frame from a shared root, radius and height. Initialize must run first: it
 * fixes the root and radius, builds the materials and line sets, and fires a one-off flare.
 * SetState then feeds in how far the pillar has taken hold and how much is left, and Update turns
 * these into height, shape, brightness, width and timed embers and smoke. No line shows until
 * SetState gives a non-zero hold, because each line's peak alpha is scaled by ignition.
 */
#nullable disable

using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // A burning pillar on the ground: a squat ring of flame tongues and a white core, folded
    // over by a slow dark haze. It climbs into place as it ignites and fades with what is
    // left of its hold.
    internal sealed class RuntimeFugaPillar : MonoBehaviour
    {
        private const int TongueCount = 18;
        private const int CoreCount = 6;
        private const int HazeCount = 8;
        private const int Segments = 14;
        private const float ClimbSeconds = 0.62f;
        private const float EmberInterval = 0.5f;
        private const float SmokeInterval = 1.1f;

        /// <summary>
        /// Holds each material made through Dress so that OnDestroy can free them.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        private LineRenderer[] tongues;
        private LineRenderer[] core;
        private LineRenderer[] haze;
        private Material tongueMaterial;
        private Material coreMaterial;
        private Material hazeMaterial;
        private Color tongueBase;
        private Color coreBase;
        private Color hazeBase;

        private Vector3 root;
        private float radius;
        private float height;
        private float ignition; // 0..1 while it climbs up into place
        private float fade = 1f; // how much of it is still being held
        private float age;
        /// <summary>
        /// These keep counting while a burst is held back by its conditions, so a burst fires on
        /// the first frame its conditions hold.
        /// </summary>
        private float emberStopwatch;
        private float smokeStopwatch;

        internal void Initialize(Vector3 basePosition, float effectRadius)
        {
            root = basePosition;
            // The radius is floored at 1, so an effect radius of 0.3 still builds a pillar sized
            // as radius 1.
            radius = Mathf.Max(1f, effectRadius);
            transform.position = root;

            tongueBase = new Color(1f, 0.42f, 0.03f, 0.95f);
            // Update passes this same glow to SetEnvelope (1.6 here, 4.4 and 0.55 below), so keep
            // each pair in step.
            tongueMaterial = Dress("matSukunaFugaPillarTongues", tongueBase, 1.6f);

            coreBase = new Color(1f, 0.93f, 0.72f, 0.95f);
            coreMaterial = Dress("matSukunaFugaPillarCore", coreBase, 4.4f);

            hazeBase = new Color(ClimbSeconds, 0.16f, 0.02f, 0.5f);
            hazeMaterial = Dress("matSukunaFugaPillarHaze", hazeBase, 0.55f);

            tongues = Build("FugaPillarTongue_", TongueCount, tongueMaterial);
            core = Build("FugaPillarCore_", CoreCount, coreMaterial);
            haze = Build("FugaPillarHaze_", HazeCount, hazeMaterial);

            SukunaVisuals.Flare(root + Vector3.up * (radius * 0.2f), new Color(1f, 0.72f, 0.2f, 1f), radius * 0.9f, 0.4f, 45f);
        }

        internal void SetState(float takeHold, float remaining)
        {
            ignition = Mathf.Clamp01(takeHold);
            fade = Mathf.Clamp01(remaining);
        }

        private Material Dress(string name, Color tint, float glow)
        {
            Material material = JujutsuFxMaterials.CreateLineMaterial(name, tint, glow, JujutsuFxTextures.Streak);
            materials.Add(material);
            return material;
        }

        /// <summary>
        /// Makes count children, each with a 14-point world-space line that tapers from full width
        /// at the base to 6% at the tip. Shape writes their points each frame.
        /// </summary>
        private LineRenderer[] Build(string prefix, int count, Material material)
        {
            LineRenderer[] result = new LineRenderer[count];
            for (int i = 0; i < count; i++)
            {
                GameObject child = new GameObject(prefix + i);
                child.transform.SetParent(transform, true);
                LineRenderer line = child.AddComponent<LineRenderer>();
                JujutsuFxMaterials.PrepareRenderer(line);
                line.useWorldSpace = true;
                line.positionCount = Segments;
                line.numCornerVertices = 3;
                line.numCapVertices = 3;
                line.material = material;
                line.widthCurve = JujutsuEase.Curve(t => Mathf.Lerp(1f, 0.06f, JujutsuEase.InQuad(t)), 8);
                line.textureMode = LineTextureMode.Stretch;
                result[i] = line;
            }
            return result;
        }

        private void Update()
        {
            age += Time.deltaTime;
            // A touch of overshoot on the climb.
            height = Mathf.Lerp(3f, radius * 1.7f, JujutsuEase.OutBack(ignition, 0.22f));

            Shape(haze, spread: 0.44f, reach: 0.78f, weight: 2.6f, hurry: 0.7f);
            Shape(tongues, spread: 0.3f, reach: 1f, weight: ClimbSeconds, hurry: 1f);
            Shape(core, spread: 0.085f, reach: 0.78f, weight: 1f, hurry: 1.35f);

            // The envelopes follow fade. The core also flickers, so it dips in brightness while
            // the tongues and haze stay steady.
            JujutsuFxMaterials.SetEnvelope(hazeMaterial, hazeBase, fade, 0.55f);
            JujutsuFxMaterials.SetEnvelope(tongueMaterial, tongueBase, fade, 1.6f);
            JujutsuFxMaterials.SetEnvelope(coreMaterial, coreBase, fade * JujutsuEase.FlickerScaled(age, 0.72f, 9f), 4.4f);

            Aftermath();
        }

        private void Aftermath()
        {
            float delta = Time.deltaTime;
            emberStopwatch += delta;
            smokeStopwatch += delta;
            // Embers come every 0.5 s once ignition is past 0.35 and fade is above 0.15. Smoke
            // comes every 1.1 s once ignition is past 0.5, with no fade check.
            if (ignition > 0.35f && fade > 0.15f && emberStopwatch >= EmberInterval)
            {
                emberStopwatch = 0f;
                JujutsuMotes.Burst(root + Vector3.up * (height * 0.3f), Vector3.up, new Color(1f, ClimbSeconds, 0.16f, 1f), radius * 0.22f, JujutsuMoteKind.Float, 0);
            }
            if (ignition > 0.5f && smokeStopwatch >= SmokeInterval)
            {
                smokeStopwatch = 0f;
                JujutsuMotes.Burst(root + Vector3.up * (height * ClimbSeconds), Vector3.up, new Color(0.4f, 0.36f, 0.34f, 1f), radius * 0.3f, JujutsuMoteKind.Smoke, 0);
            }
        }

        /// <summary>
        /// Writes each line's points as a twisting tongue rising from the root. Each line runs a
        /// repeating cycle of ClimbSeconds / hurry seconds: 0.62 s for the tongues and about 0.46 s
        /// for the core. The cycle is offset by index / count, so the lines restart at staggered
        /// times.
        /// </summary>
        private void Shape(LineRenderer[] set, float spread, float reach, float weight, float hurry)
        {
            if (set == null)
            {
                return;
            }
            for (int index = 0; index < set.Length; index++)
            {
                LineRenderer line = set[index];
                if (!line)
                {
                    continue;
                }
                float heading = index * 2.39996f;
                float lift = JujutsuEase.OutQuint(Mathf.Repeat((age * hurry / ClimbSeconds) + index / (float)set.Length, 1f));
                float thisHeight = height * reach * Mathf.Lerp(0.55f, 1f, lift);
                // index % 5 picks a width factor of 0.35, 0.54, 0.73, 0.92 or 1.11.
                float halfWidth = radius * spread * (0.35f + (index % 5) * 0.19f);
                // Even indices spin one way and odd ones the other, at 0.9, 1.25 or 1.6 radians
                // per second, chosen by index % 3.
                float twist = ((index % 2 == 0 ? 1f : -1f) * (0.9f + (index % 3) * 0.35f));
                for (int segment = 0; segment < Segments; segment++)
                {
                    float part = segment / (Segments - 1f);
                    // The distance from the axis pinches and then flares: 1 at the base, about
                    // 0.85 halfway (0.64 + 0.21) and 1.13 at the tip.
                    float outward = Mathf.Lerp(1f, 0.28f, part) + part * part * 0.85f;
                    float swirl = heading + part * 2.1f + age * twist;
                    // A ripple runs up the line. Its size is 5.5% of the radius, scaled from 0.25
                    // at the base to 1.25 at the tip.
                    float sway = Mathf.Sin(part * 6.5f - age * 7.5f + heading) * radius * 0.055f * (0.25f + part);
                    Vector3 outer = new Vector3(Mathf.Cos(swirl), 0f, Mathf.Sin(swirl));
                    Vector3 side = new Vector3(-outer.z, 0f, outer.x);
                    line.SetPosition(segment, root + Vector3.up * (thisHeight * part) + outer * (halfWidth * outward) + side * sway);
                }
                // A tongue is brightest just after its cycle restarts and fades as it rises. Its
                // end colour is transparent, so the tip always vanishes.
                float peak = (1f - lift) * fade * ignition;
                float hue = index % 4 == 0 ? 1f : 0.8f; // every fourth tongue a touch whiter
                line.startColor = new Color(hue, hue, hue, peak);
                line.endColor = new Color(hue, hue, hue, 0f);
                // For radius 5, weight 1, index 0, lift 0 and fade 1 the width is 5 × 0.055 × 1.3
                // ≈ 0.36. It shrinks to 0.45 of that as lift reaches 1.
                line.widthMultiplier = (radius * weight) * (0.055f + (index % 4) * 0.014f) * (0.45f + (1f - lift) * 0.85f) * fade;
            }
        }

        /// <summary>
        /// Materials made at runtime are not freed with the object, so they are destroyed here. The
        /// child lines go with the GameObject.
        /// </summary>
        private void OnDestroy()
        {
            for (int index = 0; index < materials.Count; index++)
            {
                if (materials[index])
                {
                    Destroy(materials[index]);
                }
            }
            materials.Clear();
        }
    }
}
