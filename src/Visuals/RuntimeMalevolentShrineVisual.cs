/*
 * Draws a domain effect in two stages. Initialize places a shrine model, or a fallback built from
 * blocks, behind the caster. Seal later samples the ground and builds the boundary ring, haze
 * shells, sigil rays, curse wisps, light, scorch marks and screen tint. Update drives every part
 * from two clocks: age since spawn, and sealAge since the seal. From these it derives a rise, a
 * field fade-in and a closing fade. Grow and Dismiss change a sealed domain while it runs, by
 * retargeting the drawn radius or by moving the end time forward. When its time runs out the
 * component destroys its own GameObject, and OnDestroy frees the materials, the mesh and the
 * separate boundary object it made.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Initialize must run before the first Update, so that the stand, radius and duration exist on
    /// the first frame.
    /// </summary>
    internal sealed class RuntimeMalevolentShrineVisual : MonoBehaviour
    {
        private const int RingSegments = 96;
        private const int BaseSigilRayCount = 16;
        private const int CurseWispCount = 18;
        private const int WispSegments = 7;
        private const int DarkShells = 2;

        private static readonly Color RingInner = new Color(1f, 1f, 1f, 0.14f);
        private static readonly Color RingMiddle = new Color(1f, 1f, 1f, 1f);
        private static readonly Color RingOuter = new Color(1f, 1f, 1f, 0f);
        /// <summary>
        /// Rank is clamped to 0..5 in Initialize. It scales the shrine size, light, ring colour and
        /// width, shell opacity and the number of sigil rays.
        /// </summary>
        private int rank;
        /// <summary>
        /// The leading haze shells use the dark blended material where the platform supports it.
        /// There are 2 of them, or 3 from rank 3.
        /// </summary>
        private int darkShells = 2;
        /// <summary>
        /// Always one more than darkShells, so the last shell is red. Shell sizes shrink with the
        /// index, so that red shell is the innermost.
        /// </summary>
        private int hazeShells = 3;

        // The shrine stands behind the caster, facing the domain.
        private const float StandOff = 23f;
        private Transform shrineStand;
        // How far the ground behind the caster lies below the caster.
        private float standDrop;
        private Renderer[] shrineRenderers;
        /// <summary>
        /// Over this many seconds from spawn the object stretches up from 12% height.
        /// </summary>
        private const float RiseDuration = 1.1f;
        // A shell that is never sealed withdraws after this long instead of lingering.
        private const float UnsealedGrace = 8f;
        /// <summary>
        /// Length of the closing fade. Dismiss moves the end to sealAge plus this, and HoldVignette
        /// stops refreshing inside this window.
        /// </summary>
        private const float DisappearSeconds = 0.8f;
        /// <summary>
        /// The vignette is requested for 12 s and refreshed every 6 s (half the hold), so it never
        /// lapses between refreshes while the domain is sealed.
        /// </summary>
        private const float VignetteHoldSeconds = 12f;
        private const float VignetteRefreshSeconds = 6f;
        /// <summary>
        /// Seconds after the seal, and after each sealed Grow, over which the ring sweeps out, the
        /// shells open and the sigil rays reach full length.
        /// </summary>
        private const float BoundarySweep = 0.62f;

        private Vector3 domainCentre;
        private Material shrineMaterial;
        private Material ringMaterial;
        private Color ringBaseColor;
        private Transform sphereRoot;
        private Shell[] shells;
        private JujutsuGroundField ground;
        private float nextAirCutAt;
        private float shrineScale = 1f;
        private float lightIntensity = 4.6f;
        private bool domainSealed;
        /// <summary>
        /// Handle returned by JujutsuFxScreen.Vignette. 0 means no vignette is held, either because
        /// the camera was out of range or because the vignette was released.
        /// </summary>
        private int vignetteTicket;
        private float vignetteHeldAt;

        /// <summary>
        /// Each ground probe starts 8 m above its sample point and reaches 45 m below it. The four
        /// side probes sit 7 m along each diagonal, about 9.9 m from the centre.
        /// </summary>
        private const float MaximumGroundRise = 8f;
        private const float MaximumGroundDrop = 45f;
        private const float GroundSampleRadius = 7f;

        private GameObject boundary;
        private Mesh boundaryMesh;
        /// <summary>
        /// Written by ShapeBoundary just before it meshes, so the BoundaryHeight callback samples
        /// the ground at the same reach the ring is drawn at.
        /// </summary>
        private float boundarySweepReach;
        /// <summary>
        /// Equals radius, except while a Grow is easing it from growFrom up to radius.
        /// </summary>
        private float drawRadius;
        /// <summary>
        /// growFrom and grewAt record the drawn radius and the sealAge at the moment of the latest
        /// Grow. growing stays true until that sweep finishes.
        /// </summary>
        private float growFrom;
        private float grewAt;
        private bool growing;
        private System.Func<float, float> boundaryHeight;

        private LineRenderer[] sigilRays;
        private LineRenderer[] curseWisps;
        private Material sigilMaterial;
        private Material sigilCoreMaterial;
        private Material wispMaterial;
        private Color sigilBaseColor;
        private Color sigilCoreColor;
        private Color wispBaseColor;

        private Light shrineLight;
        private ParticleSystem shrineEmbers;
        private ParticleSystem shrineSmoke;

        private const int DomainGroundSpokes = 32;
        private const int DomainGroundRings = 6;

        private float radius;
        private float duration;
        private float age;
        /// <summary>
        /// Stays at -1 until Seal. Every read that depends on it is gated on domainSealed or on
        /// objects that only Seal creates.
        /// </summary>
        private float sealAge = -1f;

        /// <summary>
        /// Makes the placement report happen once, on the first Update.
        /// </summary>
        private bool placementReported;

        /// <summary>
        /// Clamps the inputs: radius to at least 8, lifetime to at least 1 s, rank to 0..5. For
        /// example, at rank 3 this gives 3 dark and 4 haze shells, shrine scale 1.24 and light
        /// intensity 5.95. The ring colour moves from crimson toward a darker red as rank
        /// approaches 5.
        /// </summary>
        internal void Initialize(float domainRadius, float lifetime, int shrineRank = 0)
        {
            radius = Mathf.Max(8f, domainRadius);
            drawRadius = radius;
            duration = Mathf.Max(1f, lifetime);
            rank = Mathf.Clamp(shrineRank, 0, 5);
            darkShells = 2 + (rank >= 3 ? 1 : 0);
            hazeShells = darkShells + 1;
            shrineScale = 1f + 0.08f * rank;
            lightIntensity = 4.6f + 0.45f * rank;
            // Captured once. The boundary, the ground samples and the scorch marks all use this
            // point, even if the object moves later.
            domainCentre = transform.position;
            shrineMaterial = SukunaVisuals.CreateSafeMaterial(
                "matSukunaShrine", new Color(0.25f, 0.006f, 0.018f, 1f));
            ringBaseColor = Color.Lerp(
                Content.SukunaAssets.Crimson, new Color(0.35f, 0f, 0.02f, 1f), rank / 5f);
            ringMaterial = JujutsuFxMaterials.CreateLineMaterial(
                "matSukunaShrineBoundary", ringBaseColor, 1.6f, null);
            // Every material added to this list is destroyed in OnDestroy.
            materials.Add(ringMaterial);
            BuildShrine();
        }

        /// <summary>
        /// A second call returns early. Ground is sampled first because the boundary, sigil and
        /// wisps all read it. BuildLight and MarkTheGround rely on the stand and shrineHeight that
        /// Initialize already set.
        /// </summary>
        internal void Seal()
        {
            if (domainSealed)
            {
                return;
            }
            domainSealed = true;
            sealAge = 0f;
            ground = JujutsuGroundField.Sample(domainCentre, radius, DomainGroundSpokes, DomainGroundRings);
            BuildBoundary();
            BuildSphere();
            BuildSigil();
            BuildCurseWisps();
            BuildLight();
            MarkTheGround();
            Announce();
        }

        /// <summary>
        /// The flare and the borrowed light always fire. The screen flash and the vignette happen
        /// only when the camera is within 1.35 radii of the centre.
        /// </summary>
        private void Announce()
        {
            var face = domainCentre + Vector3.up * (radius * 0.15f);
            SukunaVisuals.Flare(face, Content.SukunaAssets.Crimson, radius * 0.9f, 0.7f, 18f);
            JujutsuFxLights.Borrow(face, Color.Lerp(Content.SukunaAssets.Crimson, Color.white, 0.3f),
                14f, radius * 1.4f, 0.22f);
            if (!SukunaVisuals.NearCamera(domainCentre, radius * 1.35f))
            {
                return;
            }
            JujutsuFxScreen.Flash(new Color(0.7f, 0.03f, 0.05f, 0.55f), 0.4f);
            vignetteTicket = JujutsuFxScreen.Vignette(
                new Color(0.24f, 0.005f, 0.02f, 1f),
                Mathf.Min(duration, VignetteHoldSeconds), 0.52f);
            // The first refresh is due 6 s later. Unscaled time keeps the screen timing
            // independent of the game's time scale.
            vignetteHeldAt = Time.unscaledTime + VignetteRefreshSeconds;
        }

        /// <summary>
        /// Refreshes only while a vignette is held, the domain is sealed, the closing fade has not
        /// started, and the refresh time has come.
        /// </summary>
        private void HoldVignette()
        {
            if (vignetteTicket == 0 || !domainSealed || sealAge >= duration - DisappearSeconds
                || Time.unscaledTime < vignetteHeldAt)
            {
                return;
            }
            vignetteHeldAt = Time.unscaledTime + VignetteRefreshSeconds;
            JujutsuFxScreen.RefreshVignette(vignetteTicket, VignetteHoldSeconds);
        }

        /// <summary>
        /// Only affects a sealed domain. For example, with sealAge 3 and duration 10, duration
        /// becomes 3.8: the fade in Update starts at once and reaches 0 at 3.8 s, when Update
        /// destroys the object. The vignette is released at once rather than fading.
        /// </summary>
        internal void Dismiss()
        {
            if (!domainSealed)
            {
                return;
            }
            duration = Mathf.Min(duration, sealAge + DisappearSeconds);
            JujutsuFxScreen.ReleaseVignette(vignetteTicket);
            vignetteTicket = 0;
        }

        // Enlargement only.
        internal void Grow(float domainRadius)
        {
            // The same 8 m floor as Initialize is applied before comparing. An equal or smaller
            // request returns with nothing changed.
            var grown = Mathf.Max(8f, domainRadius);
            if (grown <= radius)
            {
                return;
            }
            // Before the seal nothing radius-dependent has been built, so the new size is simply
            // taken over.
            if (!domainSealed)
            {
                radius = grown;
                drawRadius = grown;
                return;
            }
            // The sweep starts from the radius currently drawn, so a Grow that arrives mid-sweep
            // continues from where the visuals are instead of jumping.
            growFrom = drawRadius;
            grewAt = sealAge;
            growing = true;
            radius = grown;
            // Resampled at the new radius because the ring, sigil and wisps place their points
            // through this field.
            ground = JujutsuGroundField.Sample(domainCentre, radius, DomainGroundSpokes, DomainGroundRings);
            if (shells != null)
            {
                // Uses the same step as BuildSphere, so each shell keeps its relative size and
                // only the radius changes.
                var step = 0.6f / Mathf.Max(1, hazeShells - 1);
                for (var s = 0; s < shells.Length; s++)
                {
                    if (shells[s] != null)
                    {
                        shells[s].Size = radius * (1.98f - s * step);
                    }
                }
            }
            if (shrineLight)
            {
                shrineLight.range = radius * 0.9f;
            }
            SukunaVisuals.Flare(domainCentre + Vector3.up * (radius * 0.15f),
                Content.SukunaAssets.Crimson, radius * 0.9f, 0.7f, 18f);
        }

        // The burnt ring and the dais char.
        private void MarkTheGround()
        {
            // The scorch lifetimes come from the vignette hold, not the domain duration: 15 s for
            // the ring and 18 s for the dais.
            var lifetime = VignetteHoldSeconds;
            JujutsuFxScorch.Mark(domainCentre, Content.SukunaAssets.Crimson, radius * 0.94f,
                lifetime + 3f, false);
            if (!shrineStand)
            {
                return;
            }
            JujutsuFxScorch.Mark(shrineStand.position, new Color(0.32f, 0.02f, 0.03f, 1f), 9f,
                lifetime + 6f, true);
        }

        /// <summary>
        /// Shell sizes step down evenly from 1.98 to 1.38 radii. With 3 shells the step is 0.3,
        /// giving 1.98, 1.68 and 1.38 radii. The group is parented so that UpdateShells can rotate
        /// all shells together.
        /// </summary>
        private void BuildSphere()
        {
            var group = new GameObject("MalevolentShrineAir");
            group.transform.SetParent(transform, false);
            sphereRoot = group.transform;
            shells = new Shell[hazeShells];
            var step = 0.6f / Mathf.Max(1, hazeShells - 1);
            for (var i = 0; i < hazeShells; i++)
            {
                var dark = i < darkShells;
                var item = JujutsuPrimitives.Sphere("ShrineHaze_" + i, Vector3.zero, false);
                item.transform.SetParent(sphereRoot, false);
                var size = radius * (1.98f - i * step);
                item.transform.localScale = Vector3.one * size;
                var renderer = item.GetComponent<Renderer>();
                // If the primitive has no renderer, its slot stays null, and UpdateShells and Grow
                // skip null slots.
                if (renderer)
                {
                    JujutsuFxMaterials.PrepareRenderer(renderer);
                    Color tint;
                    float glow;
                    Material material;
                    if (dark && JujutsuFxMaterials.CanDrawDark)
                    {
                        // Alpha falls with depth and rises with rank. At rank 0 it is 0.16 for
                        // shell 0 and 0.11 for shell 1. At rank 3, shell 2 gets max(0.04, 0.06) +
                        // 0.015 = 0.075.
                        tint = new Color(0.05f, 0.004f, 0.008f, Mathf.Max(0.04f, 0.16f - i * 0.05f) + 0.005f * rank);
                        glow = 1f;
                        material = JujutsuFxMaterials.CreateBlendedMaterial(
                            "matSukunaShrineHaze" + i, tint, JujutsuFxTextures.Grain);
                    }
                    else
                    {
                        // The same red either way - a domain is never handed black.
                        tint = new Color(0.5f, 0.02f, 0.03f, 0.05f + 0.008f * rank);
                        glow = 0.55f;
                        material = JujutsuFxMaterials.CreateLineMaterial(
                            "matSukunaShrineHaze" + i, tint, glow, JujutsuFxTextures.Grain);
                    }
                    materials.Add(material);
                    renderer.sharedMaterial = material;
                    shells[i] = new Shell
                    {
                        Item = item.transform,
                        Material = material,
                        Tint = tint,
                        Glow = glow,
                        Size = size,
                        Rate = 0.37f + i * 0.19f
                    };
                }
            }
        }

        /// <summary>
        /// Rolls at most one slash per timer interval, with a chance equal to alpha. Before the
        /// seal alpha is 0, so no slash is ever made.
        /// </summary>
        private void CutTheAir(float alpha)
        {
            if (age < nextAirCutAt)
            {
                return;
            }
            // The timer advances even when the roll fails, so cuts stay spaced 0.12 to 0.3 s apart
            // at any alpha.
            nextAirCutAt = age + Random.Range(0.12f, 0.3f);
            // The field thins the cuts: none before the seal, fewer as it fades.
            if (Random.value >= alpha)
            {
                return;
            }
            var centre = transform.position;
            var placement = Random.insideUnitSphere * (drawRadius * 0.85f);
            // Folds the point into the upper half and lifts it at least 0.5 above the centre, so
            // slashes stay above the floor.
            placement.y = Mathf.Abs(placement.y) * 0.7f + 0.5f;
            var forward = Random.onUnitSphere;
            // Half the slash length: the segment runs reach on either side of the placement point
            // along a random direction.
            var reach = drawRadius * Random.Range(0.12f, 0.3f);
            SukunaVisuals.CreateSlash(centre + placement - forward * reach,
                centre + placement + forward * reach,
                Random.Range(0.12f, 0.3f), Random.Range(0.25f, 0.45f),
                Random.value > 0.5f ? SukunaVisuals.DarkSlash : SukunaVisuals.GreySlash, false);
        }

        /// <summary>
        /// The light sits at 55% of the shrine height above the stand, using shrineHeight after
        /// rank scaling. Its range is 0.9 radii, which Grow updates.
        /// </summary>
        private void BuildLight()
        {
            var lightHost = new GameObject("MalevolentShrineLight");
            lightHost.transform.SetParent(transform, false);
            lightHost.transform.localPosition = (shrineStand ? shrineStand.localPosition : Vector3.zero)
                + Vector3.up * (shrineHeight * 0.55f);
            shrineLight = JujutsuFxLights.TryAdd(lightHost, Content.SukunaAssets.Crimson,
                3.4f + 0.35f * rank, radius * 0.9f);
            // Embers and smoke attach to the stand itself, so they need it to exist.
            if (!shrineStand)
            {
                return;
            }
            shrineEmbers = JujutsuMotes.Attach(shrineStand, Content.SukunaAssets.Crimson, shrineHeight * 0.45f);
            shrineSmoke = JujutsuMotes.Attach(shrineStand, new Color(0.3f, 0.24f, 0.24f, 1f),
                shrineHeight * 0.6f, JujutsuMoteKind.Smoke);
        }

        /// <summary>
        /// Tries standoffs of 23, 17.25 and 11.5 m in turn, stopping at the first that finds
        /// ground. On a failed search the distance is reset to 23 m and standDrop keeps its earlier
        /// value.
        /// </summary>
        private Transform CreateStand()
        {
            var host = new GameObject("MalevolentShrineStand");
            host.transform.SetParent(transform, false);
            // Move the stand closer to the caster until the dais has ground under it; with no ground
            // at any distance it falls back to the caster's level at the full standoff.
            var distance = StandOff;
            var terrainBehind = 0f;
            var grounded = false;
            for (var attempt = 0; attempt < 3 && !grounded; attempt++)
            {
                distance = StandOff * (1f - attempt * 0.25f);
                grounded = TryFindGround(transform.position - transform.forward * distance, out terrainBehind);
                if (grounded)
                {
                    standDrop = terrainBehind - transform.position.y;
                }
            }
            if (!grounded)
            {
                distance = StandOff;
                Plugin.Log.LogWarning("shrine: no ground behind caster " +
                    $"drop={MaximumGroundDrop:0}m standoff=any fallback=caster_level");
            }
            // Placed behind the caster on local -z and turned 180 degrees, so the stand faces
            // forward across the domain.
            host.transform.localPosition = new Vector3(0f, standDrop, -distance);
            host.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            return host.transform;
        }

        // Five probes, not one: the dais is wide, so a single ray straight behind the caster only
        // sees the spot it falls on. The lowest hit wins.
        private bool TryFindGround(Vector3 centre, out float groundHeight)
        {
            // The output is 0 whenever no probe hits, and callers then use only the false result.
            groundHeight = 0f;
            var found = false;
            for (var i = 0; i < 5; i++)
            {
                // Index 0 probes the centre. Indices 1 to 4 probe the four diagonal corners around
                // it in the caster's frame.
                var offset = i switch
                {
                    1 => (transform.right + transform.forward) * GroundSampleRadius,
                    2 => (transform.right - transform.forward) * GroundSampleRadius,
                    3 => (-transform.right + transform.forward) * GroundSampleRadius,
                    4 => (-transform.right - transform.forward) * GroundSampleRadius,
                    _ => Vector3.zero
                };
                var probe = centre + offset;
                if (!Physics.Raycast(probe + Vector3.up * MaximumGroundRise, Vector3.down,
                    out var hit, MaximumGroundRise + MaximumGroundDrop,
                    LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                // The lowest hit among all probes is kept, so the dais is set on the lowest ground
                // found under its footprint.
                if (!found || hit.point.y < groundHeight)
                {
                    groundHeight = hit.point.y;
                    found = true;
                }
            }
            return found;
        }

        private void BuildShrine()
        {
            // The stand must exist first, because both the model and the fallback blocks are
            // parented to it.
            shrineStand = CreateStand();

            // Prefer the authored shrine model; the blocks below are the fallback when it is
            // unavailable.
            if (RuntimeShrineModel.TryBuild(shrineStand, out var modelHeight))
            {
                shrineHeight = modelHeight;
                // Includes inactive renderers, so Update can toggle every part of the model.
                shrineRenderers = shrineStand.GetComponentsInChildren<Renderer>(true);
                ApplyShrineScale();
                return;
            }

            // Two blocks so the upper eaves read as a roof rather than a wall.
            CreateBlock("ShrineBase", new Vector3(0f, 0.18f, 0f), new Vector3(7.5f, 0.36f, 5.2f));
            CreateBlock("ShrineStep", new Vector3(0f, 0.48f, 0f), new Vector3(6.1f, 0.28f, 4.2f));
            for (var side = -1; side <= 1; side += 2)
            {
                CreateBlock("ShrinePillarFront", new Vector3(side * 2.55f, 2.7f, 1.35f), new Vector3(0.48f, 4.7f, 0.48f));
                CreateBlock("ShrinePillarBack", new Vector3(side * 2.55f, 2.7f, -1.35f), new Vector3(0.48f, 4.7f, 0.48f));
            }
            CreateBlock("ShrineRoofLower", new Vector3(0f, 4.85f, 0f), new Vector3(6.9f, 0.38f, 4.15f));
            CreateBlock("ShrineRoofUpper", new Vector3(0f, 5.35f, 0f), new Vector3(5.45f, 0.34f, 3.35f));
            CreateBlock("ShrineAltar", new Vector3(0f, 1.45f, -0.5f), new Vector3(2.8f, 2.1f, 1.25f));
            shrineRenderers = shrineStand.GetComponentsInChildren<Renderer>(true);
            ApplyShrineScale();
        }

        // Scale the whole dressing host (the model or the fallback boxes) and keep the recorded
        // height in step.
        private void ApplyShrineScale()
        {
            // Rank 0 gives scale 1, so nothing is changed. At rank 5 the stand is scaled by 1.4,
            // and a 5.5 m fallback height becomes 7.7 m.
            if (!shrineStand || shrineScale <= 1.0001f)
            {
                return;
            }
            shrineStand.localScale = Vector3.one * shrineScale;
            shrineHeight *= shrineScale;
        }

        /// <summary>
        /// All blocks share shrineMaterial, which OnDestroy destroys on its own because it is not
        /// in the materials list.
        /// </summary>
        private void CreateBlock(string blockName, Vector3 localPosition, Vector3 localScale)
        {
            var block = JujutsuPrimitives.Cube(blockName, Vector3.zero, false);
            block.transform.SetParent(shrineStand, false);
            block.transform.localPosition = localPosition;
            block.transform.localScale = localScale;
            var renderer = block.GetComponent<Renderer>();
            renderer.sharedMaterial = shrineMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
        }

        private void BuildBoundary()
        {
            // Without this, a quota-starved ring would be the one extra GameObject over budget.
            if (JujutsuFxBudget.Available(JujutsuFxBudget.Kind.RingBand) < 1)
            {
                return;
            }
            // The ring object is not parented to this transform. It stays at domainCentre, is
            // unaffected by the rise stretch, and must be destroyed explicitly.
            boundary = JujutsuFxMesh.Object("MalevolentShrineBoundary", out boundaryMesh, out _);
            boundary.transform.position = domainCentre;
            boundary.transform.rotation = Quaternion.identity;
            boundary.GetComponent<MeshRenderer>().sharedMaterial = ringMaterial;
            JujutsuFxBudget.Register(boundary, JujutsuFxBudget.Kind.RingBand);
            // The height callback must be assigned before the first ShapeBoundary call, because
            // Ring samples it for each segment.
            boundaryHeight = BoundaryHeight;
            ShapeBoundary(0f, 0f);
        }

        // The ring's radius sweeps up to the full boundary while it brightens and thins.
        private void ShapeBoundary(float sweep, float from)
        {
            // Does nothing without a mesh or ground samples, which covers a ring skipped for
            // budget.
            if (!boundaryMesh || ground == null)
            {
                return;
            }
            // Example for radius 20 at rank 0. At sweep 0 the reach is 0.6 and the width 2.8,
            // giving inner 0.1 and outer 2.0. At sweep 1 the reach is 20 and the width 0.7, giving
            // inner 19.3 and outer 20.35.
            var reach = Mathf.Max(0.6f, Mathf.Lerp(from, radius, JujutsuEase.OutQuint(sweep)));
            var width = radius * Mathf.Lerp(0.14f, 0.035f, JujutsuEase.OutCubic(sweep)) * (1f + 0.09f * rank);
            boundarySweepReach = reach;
            JujutsuFxMesh.Ring(boundaryMesh, Mathf.Max(0.1f, reach - width),
                Mathf.Max(0.2f, reach + width * 0.5f), RingInner, RingMiddle, RingOuter,
                RingSegments, 0.42f, 17, boundaryHeight);
        }

        /// <summary>
        /// Returns the ground height at the current reach relative to the centre, because the ring
        /// mesh is positioned at domainCentre.
        /// </summary>
        private float BoundaryHeight(float angle)
        {
            return ground.PointAt(angle, boundarySweepReach, 0.12f).y - domainCentre.y;
        }

        /// <summary>
        /// Makes 16 rays plus 2 per rank. Every fourth ray uses the brighter core material, and
        /// each ray tapers from full width to 12%.
        /// </summary>
        private void BuildSigil()
        {
            sigilBaseColor = new Color(0.75f, 0.015f, 0.025f, 0.82f);
            sigilMaterial = Dress("matSukunaShrineSigil", sigilBaseColor, 1.6f);
            sigilCoreColor = new Color(1f, 0.62f, 0.58f, 0.85f);
            sigilCoreMaterial = Dress("matSukunaShrineSigilCore", sigilCoreColor, 4.4f);
            sigilRays = new LineRenderer[BaseSigilRayCount + 2 * rank];
            for (var i = 0; i < sigilRays.Length; i++)
            {
                var host = new GameObject("ShrineSigilRay_" + i);
                // Keeping world position matters because the lines draw in world space. Parenting
                // makes them go away with the object.
                host.transform.SetParent(transform, true);
                var line = host.AddComponent<LineRenderer>();
                JujutsuFxMaterials.PrepareRenderer(line);
                line.useWorldSpace = true;
                line.positionCount = 5;
                line.numCornerVertices = 3;
                line.numCapVertices = 3;
                line.material = i % 4 == 0 ? sigilCoreMaterial : sigilMaterial;
                line.widthCurve = JujutsuEase.Curve(t => Mathf.Lerp(1f, 0.12f, JujutsuEase.InQuad(t)), 8);
                line.textureMode = LineTextureMode.Stretch;
                sigilRays[i] = line;
            }
        }

        /// <summary>
        /// Makes a fixed 18 wisps. As with the sigil, every fourth wisp uses the sigil core
        /// material.
        /// </summary>
        private void BuildCurseWisps()
        {
            wispBaseColor = new Color(0.42f, 0.01f, 0.03f, 0.78f);
            wispMaterial = Dress("matSukunaShrineCurseWisps", wispBaseColor, 1.6f);
            curseWisps = new LineRenderer[CurseWispCount];
            for (var i = 0; i < curseWisps.Length; i++)
            {
                var host = new GameObject("ShrineCurseWisp_" + i);
                host.transform.SetParent(transform, true);
                var line = host.AddComponent<LineRenderer>();
                JujutsuFxMaterials.PrepareRenderer(line);
                line.useWorldSpace = true;
                line.positionCount = WispSegments;
                line.numCornerVertices = 4;
                line.numCapVertices = 3;
                line.material = i % 4 == 0 ? sigilCoreMaterial : wispMaterial;
                line.widthCurve = JujutsuEase.Curve(t => Mathf.Lerp(1f, 0.06f, JujutsuEase.InQuad(t)), 8);
                line.textureMode = LineTextureMode.Stretch;
                curseWisps[i] = line;
            }
        }

        /// <summary>
        /// Builds a streak-textured line material and registers it for destruction in OnDestroy.
        /// </summary>
        private Material Dress(string name, Color tint, float glow)
        {
            var material = JujutsuFxMaterials.CreateLineMaterial(name, tint, glow, JujutsuFxTextures.Streak);
            materials.Add(material);
            return material;
        }

        /// <summary>
        /// The drawn radius is computed before any part reads it, so every part uses the same eased
        /// radius within a frame.
        /// </summary>
        private void Update()
        {
            age += Time.deltaTime;
            if (domainSealed)
            {
                sealAge += Time.deltaTime;
            }
            HoldVignette();
            var grow = growing ? Mathf.Clamp01((sealAge - grewAt) / BoundarySweep) : 1f;
            drawRadius = growing ? Mathf.Lerp(growFrom, radius, JujutsuEase.OutQuint(grow)) : radius;
            // The shrine alpha only switches renderers on or off at 0.01. They are hidden on the
            // first frame, when age is 0.
            var rise = Mathf.Clamp01(age / RiseDuration);
            var stretch = Mathf.LerpUnclamped(0.12f, 1f, JujutsuEase.OutBack(rise, 0.18f));
            // The fade is 1 until the last 0.8 s of the duration, then falls linearly to 0. The
            // field alpha also ramps in over the first 0.55 s after the seal.
            var fade = domainSealed ? Mathf.Clamp01((duration - sealAge) / DisappearSeconds) : 1f;
            var shrineAlpha = Mathf.Min(rise, fade);
            var fieldAlpha = domainSealed ? Mathf.Min(Mathf.Clamp01(sealAge / 0.55f), fade) : 0f;
            if (shrineRenderers != null)
            {
                foreach (var renderer in shrineRenderers)
                {
                    if (renderer)
                    {
                        renderer.enabled = shrineAlpha > 0.01f;
                    }
                }
            }
            UpdateBoundary(fieldAlpha, grow);
            UpdateShells(fieldAlpha);
            CutTheAir(fieldAlpha);
            UpdateSigil(fieldAlpha);
            UpdateCurseWisps(fieldAlpha);
            // Cleared only after UpdateBoundary has used grow = 1, so the final frame of a sweep
            // draws the ring at full radius.
            if (growing && grow >= 1f)
            {
                growing = false;
            }
            JujutsuFxMaterials.SetEnvelope(sigilMaterial, sigilBaseColor, fieldAlpha, 1.6f);
            JujutsuFxMaterials.SetEnvelope(sigilCoreMaterial, sigilCoreColor,
                fieldAlpha * JujutsuEase.FlickerScaled(age, 0.7f, 7.5f), 4.4f);
            JujutsuFxMaterials.SetEnvelope(wispMaterial, wispBaseColor, fieldAlpha, 1.6f);
            // OutBack overshoots slightly above 1 before settling, and the 0.05 floor keeps the
            // scale from collapsing. This scales all children, but not the unparented ring.
            transform.localScale = new Vector3(1f, Mathf.Max(0.05f, stretch), 1f);
            if (shrineLight)
            {
                shrineLight.intensity = lightIntensity * fieldAlpha * JujutsuEase.FlickerScaled(age, 0.72f, 5.5f);
            }
            if (!placementReported)
            {
                placementReported = true;
                RuntimeShrineModel.ReportPlacement(shrineStand, transform, domainCentre, standDrop);
            }
            // A sealed domain ends at its duration. One that is never sealed is removed 8 s after
            // spawn.
            if (domainSealed ? sealAge >= duration : age >= UnsealedGrace)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// The first sweep after the seal always starts from 0, even if a Grow arrives during it.
        /// After that the ring is only reshaped while a Grow sweep runs.
        /// </summary>
        private void UpdateBoundary(float alpha, float grow)
        {
            if (!boundary || !domainSealed)
            {
                return;
            }
            if (sealAge <= BoundarySweep)
            {
                ShapeBoundary(Mathf.Clamp01(sealAge / BoundarySweep), 0f);
            }
            else if (growing)
            {
                ShapeBoundary(grow, growFrom);
            }
            JujutsuFxMaterials.SetEnvelope(ringMaterial, ringBaseColor,
                alpha * JujutsuEase.FlickerScaled(age, 0.78f, 4.4f), 1.6f);
        }

        /// <summary>
        /// The whole group turns slowly, at 2.5 degrees per second. Each shell breathes at its own
        /// Rate around its stored Size.
        /// </summary>
        private void UpdateShells(float alpha)
        {
            if (!sphereRoot || shells == null)
            {
                return;
            }
            sphereRoot.localRotation = Quaternion.Euler(0f, -age * 2.5f, 0f);
            foreach (var shell in shells)
            {
                if (shell == null)
                {
                    continue;
                }
                if (shell.Item)
                {
                    // Shells open from 55% to full size over the sweep after the seal.
                    var opening = Mathf.Lerp(0.55f, 1f, JujutsuEase.OutExpo(Mathf.Clamp01(sealAge / BoundarySweep)));
                    // The ratio of drawn radius to radius lets a Grow sweep scale the shells,
                    // whose stored Size already uses the new radius.
                    var spread = radius > 0f ? drawRadius / radius : 1f;
                    shell.Item.localScale = Vector3.one
                        * (shell.Size * spread * opening * JujutsuEase.FlickerScaled(age, 0.985f, shell.Rate));
                }
                JujutsuFxMaterials.SetEnvelope(shell.Material, shell.Tint, alpha, shell.Glow);
            }
        }

        /// <summary>
        /// Each ray is a five-point kinked spoke on the ground. Its width is scaled by alpha, by
        /// the ground coverage at its tip, and by a per-ray flicker.
        /// </summary>
        private void UpdateSigil(float alpha)
        {
            if (sigilRays == null || ground == null)
            {
                return;
            }
            for (var i = 0; i < sigilRays.Length; i++)
            {
                var line = sigilRays[i];
                if (!line)
                {
                    continue;
                }
                // Rays are spaced evenly around the circle. Even rays drift one way at 0.08 rad/s
                // and odd rays the other way at 0.06 rad/s.
                var angle = (float)i / sigilRays.Length * Mathf.PI * 2f + age * (i % 2 == 0 ? 0.08f : -0.06f);
                var inner = drawRadius * 0.16f;
                var reach = drawRadius * (0.82f + i % 4 * 0.045f)
                    * Mathf.Lerp(0.25f, 1f, JujutsuEase.OutQuint(Mathf.Clamp01(sealAge / BoundarySweep)));
                var kink = drawRadius * 0.03f;
                line.SetPosition(0, Floor(angle, inner, 0.1f));
                // Dividing the kink length by the reach turns a sideways offset into an angle, so
                // the zigzag keeps a similar size at every reach.
                line.SetPosition(1, Floor(angle + kink / reach, reach * 0.34f, 0.11f));
                line.SetPosition(2, Floor(angle - kink / reach, reach * 0.62f, 0.12f));
                line.SetPosition(3, Floor(angle + kink * 0.6f / reach, reach * 0.82f, 0.1f));
                line.SetPosition(4, Floor(angle, reach, 0.09f));
                // The coverage at the tip thins rays whose ends fall outside the sampled ground.
                var coverage = ground.CoverageAt(angle, reach);
                line.startColor = Color.white;
                line.endColor = new Color(1f, 1f, 1f, 0f);
                line.widthMultiplier = (0.15f + i % 3 * 0.035f) * alpha * coverage
                    * JujutsuEase.FlickerScaled(age + i, 0.82f, 11f);
            }
        }

        /// <summary>
        /// Each wisp rises from a ground point that orbits the centre. Its height eases up along
        /// the line, and its sway grows toward the tip.
        /// </summary>
        private void UpdateCurseWisps(float alpha)
        {
            if (curseWisps == null || ground == null)
            {
                return;
            }
            for (var i = 0; i < curseWisps.Length; i++)
            {
                var line = curseWisps[i];
                if (!line)
                {
                    continue;
                }
                var seed = i * 2.39996f;
                var distance = drawRadius * (0.24f + i % 7 * 0.095f);
                var angle = seed + age * (0.2f + i % 3 * 0.09f);
                var root = Floor(angle, distance, 0.15f);
                var side = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                for (var p = 0; p < WispSegments; p++)
                {
                    // Runs from 0 to 1 across the 7 points (p / 6).
                    var along = p / 6f;
                    var height = drawRadius * (0.08f + i % 5 * 0.018f) * JujutsuEase.OutQuint(along);
                    var sway = Mathf.Sin(age * 4.5f + seed + along * 8f) * drawRadius * 0.018f * along;
                    line.SetPosition(p, root + Vector3.up * height + side * sway);
                }
                var coverage = ground.CoverageAt(angle, distance);
                line.startColor = Color.white;
                line.endColor = new Color(1f, 1f, 1f, 0f);
                line.widthMultiplier = (0.18f + i % 4 * 0.035f) * alpha * coverage
                    * JujutsuEase.FlickerScaled(age + seed, 0.85f, 6f);
            }
        }

        /// <summary>
        /// Valid only after Seal, because ground is null before that.
        /// </summary>
        private Vector3 Floor(float angle, float distance, float lift)
        {
            return ground.PointAt(angle, distance, lift);
        }

        /// <summary>
        /// Releases the vignette handle and destroys the materials, the ring object and the mesh.
        /// Children such as the sigil and wisp hosts go with the GameObject itself.
        /// </summary>
        private void OnDestroy()
        {
            JujutsuFxScreen.ReleaseVignette(vignetteTicket);
            if (shrineMaterial)
            {
                Destroy(shrineMaterial);
            }
            foreach (var material in materials)
            {
                if (material)
                {
                    Destroy(material);
                }
            }
            materials.Clear();
            if (boundary)
            {
                Destroy(boundary);
            }
            if (boundaryMesh)
            {
                Destroy(boundaryMesh);
            }
            JujutsuMotes.Stop(shrineEmbers);
            JujutsuMotes.Stop(shrineSmoke);
        }

        /// <summary>
        /// Owned materials that OnDestroy destroys. shrineMaterial is handled separately.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();

        /// <summary>
        /// The default matches the fallback blocks, whose upper roof tops out near 5.5 m. A built
        /// model replaces it with its own height.
        /// </summary>
        private float shrineHeight = 5.5f;

        /// <summary>
        /// Per-shell state kept from BuildSphere for the per-frame scale and envelope updates.
        /// </summary>
        private sealed class Shell
        {
            internal Transform Item;
            internal Material Material;
            internal Color Tint;
            internal float Glow;
            internal float Size = 1f;
            internal float Rate = 0.4f;
        }
    }
}
