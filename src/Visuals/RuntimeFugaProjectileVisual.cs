/*
 * Dresses a moving projectile in fire. Two sets of world-space flame lines stream back from its
 * position, three trails sit on a small ring, and a head flare pulses; all are children of the
 * projectile. Initialize must run first to fix a starting heading and build these pieces. Each
 * Update steers the heading toward the frame's actual movement and builds a side axis and an up
 * axis around it. It then redraws both flame sets, the head pulse and the timed embers. Stop hides
 * the lines and head, halts trail emission and disables the component, and nothing here clears the
 * stopped flag.
 */
#nullable disable

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Visuals
{
    internal sealed class RuntimeFugaProjectileVisual : MonoBehaviour
    {
        private const int BodyFlameCount = 7;
        private const int CoreFlameCount = 3;
        private const int FlameSegments = 7;
        private const float EmberInterval = 0.35f;

        private readonly List<Material> materials = new List<Material>();
        private LineRenderer[] flames;
        private LineRenderer[] cores;
        private TrailRenderer[] trails;
        private Transform head;
        private Material headMaterial;
        private Color headColour;
        private Material flameMaterial;
        private Color flameColour;
        private Material coreMaterial;
        private Color coreColour;
        private Material trailMaterial;
        private Color trailColour;

        /// <summary>
        /// The unit heading the flames stream against. Initialize, SetDirection and Update keep it
        /// non-zero.
        /// </summary>
        private Vector3 direction;
        private Vector3 lastPosition;
        private float age;
        private float emberStopwatch;
        private bool stopped;

        internal void Initialize(Vector3 initialDirection)
        {
            // A near-zero direction falls back to world forward, so the later cross products
            // always have an axis.
            direction = initialDirection.sqrMagnitude > 0.001f ? initialDirection.normalized : Vector3.forward;
            // Seeds the movement tracking, so the first frame measures travel from the spawn
            // point.
            lastPosition = transform.position;
            BuildFlames();
            BuildTrails();
            BuildHead();
        }

        // Lets the owner point the flames along the live heading.
        internal void SetDirection(Vector3 newDirection)
        {
            // Near-zero headings are ignored and the last one is kept. Update can still steer it
            // toward the actual travel.
            if (newDirection.sqrMagnitude > 0.001f)
            {
                direction = newDirection.normalized;
            }
        }

        // Stops drawing without removing the object.
        internal void Stop()
        {
            stopped = true;
            Quench(flames);
            Quench(cores);
            if (trails != null)
            {
                for (int index = 0; index < trails.Length; index++)
                {
                    if (trails[index])
                    {
                        // Existing trail points are left to age out; only new points stop.
                        trails[index].emitting = false;
                    }
                }
            }
            if (head)
            {
                head.gameObject.SetActive(false);
            }
            // Disabling the component halts Update, and the stopped flag keeps Update inert even
            // if it is re-enabled.
            enabled = false;
        }

        private static void Quench(LineRenderer[] set)
        {
            if (set == null)
            {
                return;
            }
            for (int index = 0; index < set.Length; index++)
            {
                if (set[index])
                {
                    set[index].enabled = false;
                }
            }
        }

        private Material Dress(string name, Color tint, float glow)
        {
            Material material = JujutsuFxMaterials.CreateLineMaterial(name, tint, glow, JujutsuFxTextures.Streak);
            materials.Add(material);
            return material;
        }

        private void BuildFlames()
        {
            flameColour = new Color(1f, 0.28f, 0.02f, 0.92f);
            flameMaterial = Dress("matFugaProjectileFlames", flameColour, 1.6f);

            coreColour = new Color(1f, 0.92f, 0.66f, 0.95f);
            coreMaterial = Dress("matFugaProjectileCore", coreColour, 4.4f);

            flames = BuildSet("FugaProjectileFlame_", BodyFlameCount, flameMaterial);
            cores = BuildSet("FugaProjectileCore_", CoreFlameCount, coreMaterial);
        }

        /// <summary>
        /// Each child is parented without keeping its world position. The lines draw in world
        /// space, though, so Stream alone places their points. The width tapers to 4% at the tail.
        /// </summary>
        private LineRenderer[] BuildSet(string prefix, int count, Material material)
        {
            const int segments = 7;
            LineRenderer[] result = new LineRenderer[count];
            for (int index = 0; index < count; index++)
            {
                GameObject child = new GameObject(prefix + index);
                child.transform.SetParent(transform, false);
                LineRenderer line = child.AddComponent<LineRenderer>();
                JujutsuFxMaterials.PrepareRenderer(line);
                line.useWorldSpace = true;
                line.positionCount = segments;
                line.numCornerVertices = 4;
                line.numCapVertices = 4;
                line.material = material;
                line.widthCurve = JujutsuEase.Curve(t => Mathf.Lerp(1f, 0.04f, JujutsuEase.InQuad(t)), 8);
                line.textureMode = LineTextureMode.Stretch;
                result[index] = line;
            }
            return result;
        }

        private void BuildTrails()
        {
            // The three trails sit on a ring of radius 0.28 in the local XY plane, at 0, 120 and
            // 240 degrees. Their lifetimes are 0.38, 0.47 and 0.56 s and their widths 0.72, 0.60
            // and 0.48.
            trails = new TrailRenderer[3];
            trailColour = new Color(0.66f, 0.12f, 0.01f, 0.55f);
            trailMaterial = Dress("matFugaInfernoTrails", trailColour, 0.55f);
            for (int index = 0; index < trails.Length; index++)
            {
                GameObject child = new GameObject("FugaInfernoTrail_" + index);
                child.transform.SetParent(transform, false);
                float heading = (index / (float)trails.Length) * Mathf.PI * 2f;
                child.transform.localPosition = new Vector3(Mathf.Cos(heading) * 0.28f, Mathf.Sin(heading) * 0.28f, 0f);
                TrailRenderer trail = child.AddComponent<TrailRenderer>();
                JujutsuFxMaterials.PrepareRenderer(trail);
                trail.time = 0.38f + index * 0.09f;
                trail.minVertexDistance = 0.08f;
                trail.numCornerVertices = 4;
                trail.numCapVertices = 3;
                trail.material = trailMaterial;
                trail.widthCurve = JujutsuEase.Curve(t => 1f - JujutsuEase.InQuad(t), 8);
                trail.widthMultiplier = 0.72f - index * 0.12f;
                trail.textureMode = LineTextureMode.Stretch;
                trail.alignment = LineAlignment.View;
                // White-to-transparent vertex colours leave the tint to the material while the
                // tail fades.
                trail.startColor = Color.white;
                trail.endColor = new Color(1f, 1f, 1f, 0f);
                trails[index] = trail;
            }
        }

        private void BuildHead()
        {
            headColour = new Color(1f, 0.78f, 0.32f, 1f);
            // If no flare comes back, head stays null and Head skips. headMaterial is read from
            // the flare rather than made by Dress, so OnDestroy does not destroy it.
            GameObject sphere = JujutsuPrimitives.Flare("FugaArrowHead", transform.position, headColour, 0.9f, 160f);
            if (!sphere)
            {
                return;
            }
            sphere.transform.SetParent(transform, false);
            sphere.transform.localPosition = Vector3.zero;
            head = sphere.transform;
            MeshRenderer mesh = sphere.GetComponent<MeshRenderer>();
            headMaterial = mesh ? mesh.sharedMaterial : null;
        }

        private void Update()
        {
            if (stopped)
            {
                return;
            }
            age += Time.deltaTime;

            // Forward is tracked from the movement rather than read off the transform.
            Vector3 travelled = transform.position - lastPosition;
            // Only moves longer than 0.05 units in a frame steer the heading, so a still or
            // jittering object keeps its last direction. The blend is deltaTime × 18, capped at 1:
            // about 0.3 of the way per frame at 60 fps.
            if (travelled.sqrMagnitude > 0.0025f)
            {
                direction = Vector3.Slerp(direction, travelled.normalized, Mathf.Clamp01(Time.deltaTime * 18f));
            }
            // This is updated every frame, so small moves never add up into a turn.
            lastPosition = transform.position;

            // Builds a side axis at right angles to both the heading and world up. For a
            // near-vertical heading the cross product collapses, so world right is used instead;
            // lift then completes the frame.
            Vector3 reference = Vector3.Cross(Vector3.up, direction);
            if (reference.sqrMagnitude < 0.001f)
            {
                reference = Vector3.right;
            }
            reference.Normalize();
            Vector3 lift = Vector3.Cross(direction, reference).normalized;

            // Flame size follows the object's x scale, but never drops below 0.45.
            float rootScale = Mathf.Max(0.45f, transform.localScale.x);

            // The body flames and a shorter, thinner core, both streaming back from the tip.
            Stream(flames, reference, lift, rootScale, reach: 1f, thickness: 1f);
            Stream(cores, reference, lift, rootScale, reach: 0.42f, thickness: 0.5f);
            Head();
            Embers(rootScale);
        }

        /// <summary>
        /// Draws each line as seven points running back from the current position against the
        /// heading. The points spiral around the heading, and lines are spaced evenly around it by
        /// index.
        /// </summary>
        private void Stream(LineRenderer[] set, Vector3 right, Vector3 up, float rootScale, float reach, float thickness)
        {
            if (set == null)
            {
                return;
            }
            const int segments = 7;
            for (int index = 0; index < set.Length; index++)
            {
                LineRenderer line = set[index];
                if (!line)
                {
                    continue;
                }
                float spindle = (index / (float)set.Length) * Mathf.PI * 2f;
                // Pushed out behind the tip, widening and spiralling as it goes.
                float length = rootScale * reach * (2.4f + (index % 4) * 0.42f);
                for (int segment = 0; segment < segments; segment++)
                {
                    float progress = segment / (float)(segments - 1);
                    float flicker = Mathf.Sin((age * (13f + index * 0.22f)) + progress * 9f + spindle) * rootScale * (0.18f + progress * 0.36f);
                    float theta = spindle + progress * 2.4f + age * (2.5f + index * 0.08f);
                    Vector3 across = (right * Mathf.Cos(theta) + up * Mathf.Sin(theta));
                    // From tip to tail, the spiral radius grows from 0.26 to 0.78 of rootScale ×
                    // reach. The flicker along the up axis grows from 0.18 to 0.54 of rootScale.
                    Vector3 point = transform.position - direction * (length * progress)
                        + across * (rootScale * reach * (0.26f + progress * 0.52f))
                        + up * flicker;
                    line.SetPosition(segment, point);
                }
                // index % 3 gives base widths of 0.26, 0.33 or 0.40 of rootScale × thickness. Each
                // line flickers on its own phase, set by its spindle angle.
                line.widthMultiplier = rootScale * thickness * (0.26f + (index % 3) * 0.07f) * JujutsuEase.FlickerScaled(age + spindle, 0.78f, 17f);
                line.startColor = Color.white;
                line.endColor = new Color(1f, 1f, 1f, 0f);
            }
        }

        /// <summary>
        /// One pulse drives both the head's scale (1.5 × pulse) and its material envelope, so size
        /// and brightness rise and fall together.
        /// </summary>
        private void Head()
        {
            if (!head)
            {
                return;
            }
            float pulse = JujutsuEase.FlickerScaled(age, 0.8f, 15f);
            head.localScale = Vector3.one * (1.5f * pulse);
            JujutsuFxMaterials.SetEnvelope(headMaterial, headColour, pulse, 4.4f);
        }

        // Sparks thrown back off the flame as it goes, on a timed cadence rather than per frame.
        private void Embers(float rootScale)
        {
            emberStopwatch += Time.deltaTime;
            if (emberStopwatch < EmberInterval)
            {
                return;
            }
            // Resetting to zero drops any overshoot, so at low frame rates the bursts come
            // slightly less often than every 0.35 s.
            emberStopwatch = 0f;
            // Sparks spawn one rootScale behind the tip and are aimed back along the path.
            JujutsuMotes.Burst(transform.position - direction * rootScale, -direction, new Color(1f, 0.6f, 0.14f, 1f), rootScale * 0.7f, JujutsuMoteKind.Float, 0);
        }

        /// <summary>
        /// Frees the flame, core and trail materials made by Dress.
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
