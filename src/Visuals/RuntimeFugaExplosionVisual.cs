/*
 * Drives one short-lived explosion effect. Initialize samples the floor and builds line renderers,
 * ring meshes, an optional pillar and a light, then fires the one-off detonation bursts. After
 * that, Update animates everything each frame until the lifetime ends and the object destroys
 * itself. A Blast detail builds the full set: pillar, up to three shockwave rings, floor flame
 * rays, 24 tongues and 8 cores, plus recurring embers and smoke. Any other detail builds only 8
 * tongues, 3 cores and the light. Each frame derives a rising ignition value and a falling fade
 * value, and every update method scales its sizes and brightness by them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal sealed class RuntimeFugaExplosionVisual : MonoBehaviour
    {
        private const int RingSegments = 72;
        private const int FlameRayCount = 14;
        private const int FlameTongueCount = 24;
        private const int FlameCoreCount = 8;
        private const int FlameTongueSegments = 8;
        private const int ShockwaveCount = 3;
        internal const float BlastDuration = 8.5f;
        internal const float FlareDuration = 1.7f;
        private const int BlastGroundSpokes = 36;
        private const int BlastGroundRings = 12;
        private const int FlareGroundSpokes = 16;
        private const int FlareGroundRings = 5;
        private const float EmberInterval = 0.42f;
        private const float SmokeInterval = 1.35f;

        /// <summary>
        /// Ring vertex colours are white, so they shape only the alpha across the band: faint
        /// inside, opaque in the middle, transparent outside. Each shockwave's tint is set on its
        /// material.
        /// </summary>
        private static readonly Color RingInner = new Color(1, 1, 1, 0.10f);
        private static readonly Color RingMiddle = new Color(1, 1, 1, 1);
        private static readonly Color RingOuter = new Color(1, 1, 1, 0);

        /// <summary>
        /// Floor sample taken once in Initialize. Every flame point, ring height and particle spawn
        /// point is read from it by angle and distance, so it must exist before any Build or Update
        /// call.
        /// </summary>
        private JujutsuGroundField ground;
        private readonly List<Material> materials = new List<Material>();
        private RuntimeFugaPillar pillar;
        private Shock[] shockwaves;
        private LineRenderer[] flameRays;
        private Material flameRayMaterial;
        private Color flameRayBaseColor;
        private LineRenderer[] flameTongues;
        private Material flameTongueMaterial;
        private Color flameTongueBaseColor;
        private LineRenderer[] flameCores;
        private Material flameCoreMaterial;
        private Color flameCoreBaseColor;
        private Light explosionLight;

        private Vector3 groundPosition;
        private float radius;
        private float duration;
        private float fadeWindow;
        private float age;
        private float emberStopwatch;
        private float smokeStopwatch;
        private bool isBlast;

        /// <summary>
        /// Scratch values written by UpdateShockwave just before each Ring call. The ringHeight
        /// closure reads them, so it gives heights only for the ring being built at that moment.
        /// </summary>
        private float ringReach;
        private float ringLift;
        private Func<float, float> ringHeight;

        /// <summary>
        /// Per-ring state kept so UpdateShockwave can rebuild the mesh and refresh its envelope
        /// each frame, and OnDestroy can free the mesh.
        /// </summary>
        private sealed class Shock
        {
            internal Mesh Mesh;

            internal Material Material;

            internal Color Tint;

            internal float Glow;
        }

        /// <summary>
        /// Expected right after AddComponent, before the first Update. Radius is floored at 2 and
        /// lifetime at 0.4 s, and fadeWindow is 35% of the lifetime capped at 1.05. So an 8.5 s
        /// blast fades over its last 1.05 s, while a 1.7 s flare fades over 0.595 s.
        /// </summary>
        internal void Initialize(Vector3 impactPosition, Vector3 floorPosition, float effectRadius, float lifetime, FugaExplosionDetail detail)
        {
            // The mesh and line effects draw in world space, very much including the floor ring and the ground flames.
            // Only particles and lights depend on local position, and both are only ever moved relative to these values.
            transform.position = Vector3.zero;
            radius = Mathf.Max(2f, effectRadius);
            duration = Mathf.Max(0.4f, lifetime);
            fadeWindow = Mathf.Min(1.05f, duration * 0.35f);
            isBlast = detail == FugaExplosionDetail.Blast;
            // The floor is sampled before any builder runs because the pillar, shockwaves and
            // light all place themselves at groundPosition. Blast uses a denser 36-spoke, 12-ring
            // sample than the other detail's 16 by 5.
            ground = JujutsuGroundField.Sample(floorPosition, radius, isBlast ? BlastGroundSpokes : FlareGroundSpokes, isBlast ? BlastGroundRings : FlareGroundRings);
            groundPosition = ground.PointAt(0f, 0f, 0.08f);
            // Gives the ground's height at the current ringReach and ringLift relative to the
            // centre point, so ring heights are relative to the ring object placed at
            // groundPosition.
            ringHeight = (float angle) => ground.PointAt(angle, ringReach, ringLift).y - groundPosition.y;

            // Tongues and cores exist for both details, with counts chosen by detail: Blast gets
            // 24 tongues and 8 cores, the other detail 8 tongues and 3 cores.
            BuildFlameTongues(isBlast ? FlameTongueCount : FlameCoreCount);
            BuildFlameCores(isBlast ? FlameCoreCount : 3);
            if (isBlast)
            {
                BuildPillar();
                BuildShockwave();
                BuildFlameRays();
            }

            BuildLight(isBlast);
            Detonation(impactPosition);
        }

        /// <summary>
        /// Fires one-off effects that are never updated afterwards. A flare at the impact point is
        /// sized 0.85 or 0.3 radii. For Blast only, it adds dust, debris, a scorch mark and, when
        /// NearCamera reports the impact within 1.6 radii, a short screen flash.
        /// </summary>
        private void Detonation(Vector3 impactPosition)
        {
            Color fire = new Color(1f, 0.5f, 0.06f, 1f);
            SukunaVisuals.Flare(impactPosition, fire, radius * (isBlast ? 0.85f : 0.3f), (isBlast ? 0.55f : 0.24f), 30f);
            if (!isBlast)
            {
                return;
            }

            JujutsuMotes.Burst(groundPosition, Vector3.up, new Color(0.86f, 0.8f, 0.72f, 1f), radius * 0.5f, JujutsuMoteKind.Dust, 0);
            JujutsuFxDebris.Throw(groundPosition, Vector3.up, new Color(0.9f, 0.35f, 0.06f, 1f), radius * 0.35f, 20, 0f, 0.85f);
            JujutsuFxScorch.Mark(groundPosition, fire, radius * 0.8f, 26f, true);
            if (SukunaVisuals.NearCamera(impactPosition, radius * 1.6f))
            {
                JujutsuFxScreen.Flash(new Color(1f, 0.72f, 0.4f, 0.3f), 0.28f);
            }
        }

        private void BuildPillar()
        {
            GameObject pillarObject = new GameObject("FugaFirePillar");
            pillarObject.transform.SetParent(transform, true);
            pillar = pillarObject.AddComponent<RuntimeFugaPillar>();
            pillar.Initialize(groundPosition, radius);
        }

        /// <summary>
        /// Asks the effects budget for up to three rings. If none are granted, shockwaves stays
        /// null, which UpdateShockwave and OnDestroy both check. Ring 0 uses the Core tier, ring 1
        /// Body and ring 2 Aura.
        /// </summary>
        private void BuildShockwave()
        {
            int waves = JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Effects, ShockwaveCount);
            if (waves <= 0)
            {
                return;
            }

            shockwaves = new Shock[waves];
            Color source = new Color(1f, 0.46f, 0.04f, 0.95f);
            for (int i = 0; i < waves; i++)
            {
                JujutsuFxLayer layer = i == 0 ? JujutsuFxLayer.Core : (i == 1 ? JujutsuFxLayer.Body : JujutsuFxLayer.Aura);
                Color tier = Tier(source, layer, out float glow);
                GameObject ringObject = new GameObject("FugaShockwave_" + i);
                ringObject.transform.SetParent(transform, true);
                ringObject.transform.position = groundPosition;
                Mesh mesh = JujutsuFxMesh.Create("FugaShockwaveMesh_" + i);
                ringObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = ringObject.AddComponent<MeshRenderer>();
                JujutsuFxMaterials.PrepareRenderer(renderer);
                Material material = JujutsuFxMaterials.CreateLineMaterial("matSukunaFugaShockwave" + i, tier, glow, null);
                materials.Add(material);
                renderer.sharedMaterial = material;
                JujutsuFxBudget.Register(ringObject, JujutsuFxBudget.Kind.Effects);
                shockwaves[i] = new Shock { Mesh = mesh, Material = material, Tint = tier, Glow = glow };
            }
        }

        private void BuildFlameTongues(int count)
        {
            flameTongueBaseColor = new Color(1f, 0.32f, 0.015f, 0.88f);
            flameTongueMaterial = Dress("matSukunaFugaFlameTongues", flameTongueBaseColor, 1.6f);
            flameTongues = BuildTongues("FugaFlameTongue_", count, flameTongueMaterial);
        }

        private void BuildFlameCores(int count)
        {
            flameCoreBaseColor = new Color(1f, 0.93f, 0.7f, 0.9f);
            flameCoreMaterial = Dress("matSukunaFugaFlameCores", flameCoreBaseColor, 4.4f);
            flameCores = BuildTongues("FugaFlameCore_", count, flameCoreMaterial);
        }

        /// <summary>
        /// Shared by tongues and cores. Each line gets eight world-space points that
        /// UpdateFlameTongues rewrites every frame, and a width curve tapering from full width at
        /// the root to 5% at the tip along an InQuad ease.
        /// </summary>
        private LineRenderer[] BuildTongues(string prefix, int count, Material material)
        {
            LineRenderer[] tongues = new LineRenderer[count];
            for (int i = 0; i < count; i++)
            {
                GameObject tongueObject = new GameObject(prefix + i);
                tongueObject.transform.SetParent(transform, true);
                LineRenderer tongue = tongueObject.AddComponent<LineRenderer>();
                JujutsuFxMaterials.PrepareRenderer(tongue);
                tongue.useWorldSpace = true;
                tongue.positionCount = FlameTongueSegments;
                tongue.numCornerVertices = 5;
                tongue.numCapVertices = 4;
                tongue.material = material;
                tongue.widthCurve = JujutsuEase.Curve(delegate (float t) { return Mathf.Lerp(1f, 0.05f, JujutsuEase.InQuad(t)); }, FlameTongueSegments);
                tongue.textureMode = LineTextureMode.Stretch;
                tongues[i] = tongue;
            }

            return tongues;
        }

        /// <summary>
        /// Blast-only floor flames: fourteen four-point lines lying along the ground and tapering
        /// to 8% width. UpdateFlameRays sets their positions each frame.
        /// </summary>
        private void BuildFlameRays()
        {
            flameRayBaseColor = new Color(0.95f, 0.14f, 0.01f, 0.68f);
            flameRayMaterial = Dress("matSukunaFugaFloorFlames", flameRayBaseColor, 1.6f);
            flameRays = new LineRenderer[FlameRayCount];
            for (int i = 0; i < FlameRayCount; i++)
            {
                GameObject rayObject = new GameObject("FugaFloorFlame_" + i);
                rayObject.transform.SetParent(transform, true);
                LineRenderer flame = rayObject.AddComponent<LineRenderer>();
                JujutsuFxMaterials.PrepareRenderer(flame);
                flame.useWorldSpace = true;
                flame.positionCount = 4;
                flame.numCapVertices = 3;
                flame.material = flameRayMaterial;
                flame.widthCurve = JujutsuEase.Curve(delegate (float t) { return Mathf.Lerp(1f, 0.08f, JujutsuEase.InQuad(t)); }, 8);
                flame.textureMode = LineTextureMode.Stretch;
                flameRays[i] = flame;
            }
        }

        /// <summary>
        /// Every material made here goes into materials so OnDestroy frees it.
        /// </summary>
        private Material Dress(string name, Color tint, float glow)
        {
            Material material = JujutsuFxMaterials.CreateLineMaterial(name, tint, glow, JujutsuFxTextures.Streak);
            materials.Add(material);
            return material;
        }

        /// <summary>
        /// Core moves 78% toward white with alpha kept, and Aura darkens by 15% and keeps 45% of
        /// the alpha. Any other layer, here Body, returns the colour unchanged. With source alpha
        /// 0.95 the Aura ring gets 0.4275.
        /// </summary>
        private static Color Tier(Color colour, JujutsuFxLayer layer, out float glow)
        {
            glow = JujutsuFxMaterials.GlowFor(layer);
            Color tinted = colour;
            switch (layer)
            {
                case JujutsuFxLayer.Core: tinted = Color.Lerp(colour, Color.white, 0.78f); tinted.a = colour.a; break;
                case JujutsuFxLayer.Aura: tinted = Color.Lerp(colour, Color.black, 0.15f); tinted.a = colour.a * 0.45f; break;
            }

            return tinted;
        }

        /// <summary>
        /// Puts the light 7 units above the floor centre with a range of 1.55 radii. Update touches
        /// its intensity only when explosionLight is set.
        /// </summary>
        private void BuildLight(bool blast)
        {
            GameObject lightObject = new GameObject("FugaExplosionLight");
            lightObject.transform.SetParent(transform, true);
            lightObject.transform.position = groundPosition + Vector3.up * 7f;
            explosionLight = JujutsuFxLights.TryAdd(lightObject, new Color(1f, 0.2f, 0.02f), 11f, radius * 1.55f, blast);
        }

        private void Update()
        {
            // The ignition input climbs to 1 over the first 0.34 s and then clamps. Fade stays 1
            // until the last fadeWindow seconds: with duration 8.5 and window 1.05 it is (8.5 -
            // 8.0) / 1.05 ≈ 0.48 at age 8.0 and 0 at the end.
            age += Time.deltaTime;
            float ignition = JujutsuEase.OutExpo(Mathf.Clamp01(age / 0.34f));
            float fade = Mathf.Clamp01((duration - age) / fadeWindow);

            UpdatePillar(ignition, fade);
            UpdateShockwave(fade);
            UpdateFlameRays(ignition, fade);
            UpdateFlameTongues(flameTongues, ignition, fade, 1f, 1f);
            // Cores reuse the tongue animation at half the spread and 55% height and width, so
            // they form shorter, tighter flames inside the tongues.
            UpdateFlameTongues(flameCores, ignition, fade, 0.5f, 0.55f);
            UpdateAftermath(fade);

            JujutsuFxMaterials.SetEnvelope(flameRayMaterial, flameRayBaseColor, fade, 1.6f);
            JujutsuFxMaterials.SetEnvelope(flameTongueMaterial, flameTongueBaseColor, fade, 1.6f);
            // The core material and the light each add their own age-driven flicker on top of the
            // shared fade.
            JujutsuFxMaterials.SetEnvelope(flameCoreMaterial, flameCoreBaseColor, fade * JujutsuEase.FlickerScaled(age, 0.7f, 8.5f), 4.4f);
            if (explosionLight)
            {
                explosionLight.intensity = 11f * fade * JujutsuEase.FlickerScaled(age, 0.78f, 12f);
            }

            // Reaching duration destroys the object together with its child renderers, pillar and
            // light, which triggers OnDestroy.
            if (age >= duration)
            {
                Destroy(gameObject);
            }
        }

        private void UpdatePillar(float ignition, float fade)
        {
            if (!pillar)
            {
                return;
            }

            pillar.SetState(ignition, fade);
        }

        private void UpdateShockwave(float fade)
        {
            if (shockwaves == null)
            {
                return;
            }

            for (int i = 0; i < shockwaves.Length; i++)
            {
                Shock shock = shockwaves[i];
                if (shock == null || !shock.Mesh)
                {
                    continue;
                }

                // Rings start 0.09 s apart, and each lasts longer and reaches further than the one
                // before. Ring 0 runs from 0 to 0.74 s out to 1.18 radii, ring 1 from 0.09 to 0.95
                // s out to 1.34, and ring 2 from 0.18 to 1.16 s out to 1.50.
                float start = i * 0.09f;
                float wave = JujutsuEase.Window(age, start, start + 0.74f + i * 0.12f);
                float expand = radius * (1.18f + i * 0.16f) * JujutsuEase.OutExpo(wave);
                // Band width narrows from 0.3 to 0.05 radii as the wave expands. The inner edge
                // sits one width inside the front and the outer edge 0.4 width beyond it, and both
                // are floored so the radii stay positive early on.
                float width = radius * Mathf.Lerp(0.3f, 0.05f, JujutsuEase.OutCubic(wave));
                // These fields must be set before Ring runs, because ringHeight reads them for
                // this ring's height lookups.
                ringReach = expand;
                ringLift = 0.15f + i * 0.12f;
                JujutsuFxMesh.Ring(shock.Mesh, Mathf.Max(0.05f, expand - width), Mathf.Max(0.1f, expand + width * 0.4f), RingInner, RingMiddle, RingOuter, RingSegments, 0.4f, i * 31 + 7, ringHeight);
                JujutsuFxMaterials.SetEnvelope(shock.Material, shock.Tint, JujutsuEase.Snap(wave, 0.1f) * fade, shock.Glow);
            }
        }

        private void UpdateFlameRays(float ignition, float fade)
        {
            if (flameRays == null)
            {
                return;
            }

            for (int i = 0; i < flameRays.Length; i++)
            {
                LineRenderer flame = flameRays[i];
                if (!flame)
                {
                    continue;
                }

                // Rays are spread evenly around the circle with a fixed sine-based jitter of up to
                // 0.18 radians, so each ray keeps the same angle every frame.
                float theta = i / (float)FlameRayCount * Mathf.PI * 2f + Mathf.Sin(i * 4.17f) * 0.18f;
                Vector3 spoke = new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta));
                Vector3 cross = new Vector3(-spoke.z, 0f, spoke.x);
                // Reach cycles by i % 5 from 0.62 to 0.92 radii and grows with ignition, so the
                // rays shoot outward as the blast ignites.
                float reach = radius * (0.62f + (i % 5) * 0.075f) * ignition;
                float flicker = Mathf.Sin(age * 5f + i * FlareDuration) * radius * 0.035f;
                // The four points hug the ground at increasing distance with small lifts. A
                // sideways wobble alternates direction and shrinks toward the tip.
                flame.SetPosition(0, ground.PointAt(theta, 0f, 0.12f));
                flame.SetPosition(1, ground.PointAt(theta, reach * 0.34f, 0.18f) + cross * flicker);
                flame.SetPosition(2, ground.PointAt(theta, reach * 0.7f, 0.1f) - cross * flicker * 0.55f);
                flame.SetPosition(3, ground.PointAt(theta, reach, 0.08f) + cross * flicker * 0.25f);
                float coverage = ground.CoverageAt(theta, reach);
                float grey = 0.78f + (i % 3) * 0.11f;
                flame.startColor = new Color(grey, grey, grey, 1f);
                flame.endColor = new Color(grey, grey, grey, 0f);
                // Width is the product of ground coverage at the tip, fade and a per-ray flicker,
                // so a ray vanishes where coverage is zero as well as at the end.
                flame.widthMultiplier = (0.5f + (i % 4) * 0.12f) * fade * coverage * JujutsuEase.FlickerScaled(age + i, 0.8f, 7f);
            }
        }

        private void UpdateFlameTongues(LineRenderer[] tongues, float ignition, float fade, float band, float weight)
        {
            if (tongues == null)
            {
                return;
            }

            for (int i = 0; i < tongues.Length; i++)
            {
                LineRenderer tongue = tongues[i];
                if (!tongue)
                {
                    continue;
                }

                // Tongues sit at even angles. Spread cycles by i % 6 from 0.16 to 0.735 radii
                // before band scaling, and the root starts at 12% of that distance and slides out
                // as ignition rises.
                float theta = i / (float)tongues.Length * Mathf.PI * 2f;
                float spread = (0.16f + (i % 6) * 0.115f) * band;
                float along = radius * spread * Mathf.Lerp(0.12f, 1f, JujutsuEase.OutQuint(ignition));
                // Height cycles by i % 7 from 0.42 to 1.05 radii, scaled by weight, ignition and a
                // flicker phased by angle.
                float rise = radius * (0.42f + (i % 7) * 0.105f) * weight * ignition * JujutsuEase.FlickerScaled(age + theta, 0.7f, 8f);
                Vector3 outward = new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta));
                Vector3 cross = new Vector3(-outward.z, 0f, outward.x);
                Vector3 root = ground.PointAt(theta, along, 0.05f);
                float safetyZone = ground.CoverageAt(theta, along);
                // Each offset is multiplied by part, which runs from 0 to 1 along the eight
                // points. The root stays planted while the upper points lick sideways, sway
                // outward and bend back by up to 8% of the height.
                for (int biteIndex = 0; biteIndex < FlameTongueSegments; biteIndex++)
                {
                    float part = biteIndex / (float)(FlameTongueSegments - 1);
                    float lick = Mathf.Sin(age * (6.5f + i * 0.035f) + part * 8f + theta * 2f) * radius * 0.055f * part;
                    float lean = Mathf.Cos(age * 4.7f + part * 11f + theta) * radius * 0.024f * part;
                    tongue.SetPosition(biteIndex, root + Vector3.up * (rise * JujutsuEase.OutQuint(part)) + cross * lick + outward * lean - outward * rise * 0.08f * part * part);
                }

                // Every fourth tongue is drawn at full brightness and the rest at 0.82. The end
                // colour fades each one to transparent at its tip.
                float grey = (i % 4) == 0 ? 1f : 0.82f;
                tongue.startColor = new Color(grey, grey, grey, 1f);
                tongue.endColor = new Color(grey, grey, grey, 0f);
                // Width uses the ground coverage at the root, so tongues standing where coverage
                // is zero vanish.
                tongue.widthMultiplier = radius * weight * (0.028f + (i % 5) * 0.005f) * fade * safetyZone * JujutsuEase.FlickerScaled(age + theta, 0.78f, 13f);
            }
        }

        /// <summary>
        /// Blast only. Embers spawn at least 0.42 s apart while fade is above 0.2, and smoke at
        /// least 1.35 s apart until destruction. Each stopwatch resets to zero rather than
        /// subtracting the interval, so one long frame yields at most one burst of each kind.
        /// </summary>
        private void UpdateAftermath(float fade)
        {
            if (!isBlast)
            {
                return;
            }

            float deltaTime = Time.deltaTime;
            emberStopwatch += deltaTime;
            smokeStopwatch += deltaTime;
            if (fade > 0.2f && emberStopwatch >= EmberInterval)
            {
                emberStopwatch = 0f;
                // The spawn angle turns with age, so successive embers, and the smoke below,
                // circle the centre instead of repeating one spot.
                float baseAngle = age * 2.3f;
                JujutsuMotes.Burst(ground.PointAt(baseAngle, radius * 0.4f, 0.4f), Vector3.up, new Color(1f, 0.68f, 0.18f, 1f), radius * 0.2f, JujutsuMoteKind.Ember, 0);
            }

            if (smokeStopwatch >= SmokeInterval)
            {
                smokeStopwatch = 0f;
                JujutsuMotes.Burst(ground.PointAt(age * 1.7f, radius * 0.55f, 0.6f), Vector3.up, new Color(0.36f, 0.32f, 0.30f, 1f), radius * 0.32f, JujutsuMoteKind.Smoke, 0);
            }
        }

        /// <summary>
        /// Frees the runtime materials collected by Dress and BuildShockwave, then the shockwave
        /// meshes. Unity destroys the child GameObjects along with this one.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < materials.Count; i++)
            {
                if (materials[i])
                {
                    Destroy(materials[i]);
                }
            }

            materials.Clear();

            if (shockwaves == null)
            {
                return;
            }

            for (int i = 0; i < shockwaves.Length; i++)
            {
                if (shockwaves[i] != null && shockwaves[i].Mesh)
                {
                    Destroy(shockwaves[i].Mesh);
                }
            }
        }
    }
}
