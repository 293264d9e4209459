// While the stance charges a streak hangs behind each foot, and the thickness of that wake is the
// charge: a skate is a hair wide, a held stance is a glowing ribbon.
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace GojoSatoruMod.Sukuna.Visuals
{
    internal sealed class SukunaBladeTrail : MonoBehaviour
    {
        private sealed class Blade
        {
            internal Transform Toe;
            internal TrailRenderer Core;
            internal TrailRenderer Body;
            internal TrailRenderer Haze;
            internal ParticleSystem Embers;

            internal float Width = FullWidth;
        }

        private const float TrailSeconds = 0.42f;

        private const float TrailStep = 0.06f;

        private const float FullWidth = 0.075f;

        private const float FullAlpha = 0.85f;

        // A skate is a hair: the trail holds off until there is a held stance behind it.
        private const float MinimumCharge = 0.12f;

        private const float EmberOn = 0.55f;

        private const float EmberOff = 0.34f;

        private SukunaBladeSkating skating;

        private CharacterBody body;

        private Blade left;

        private Blade right;

        private Material coreMaterial;

        private Material bodyMaterial;

        private Material hazeMaterial;

        private bool embersLit;

        private bool built;

        private bool reported;

        private void LateUpdate()
        {
            // built only turns true after both blades exist, so a failed pass repeats the whole
            // scan on the next frame.
            if (!built && !Build())
            {
                return; // not dressed yet: rescan each frame until the model has bones
            }

            float charge = skating ? skating.Charge : 0f;
            bool lit = charge >= MinimumCharge;
            // Rescales the lit range to 0..1, so a charge of 0.56 gives a strength of (0.56 -
            // 0.12) / 0.88 = 0.5. Below the 0.12 floor the strength is forced to 0.
            float strength = lit ? Mathf.InverseLerp(MinimumCharge, 1f, charge) : 0f;

            // Computed once per frame and shared by both feet, so the two wakes pulse together.
            float flicker = JujutsuEase.FlickerScaled(Time.time, 0.82f, 13f);
            Tint(strength);
            Apply(left, lit, strength, flicker);
            Apply(right, lit, strength, flicker);
            Embers(charge, strength);
        }

        // Colour by authored constants: crimson at a flick, the slash colour once the stance is loaded.
        private void Tint(float strength)
        {
            Color hot = Color.Lerp(
                SukunaAssets.Crimson,
                SukunaAssets.Slash,
                JujutsuEase.InOut(strength));
            // The alpha runs from 0.34 up to 0.85, so a strength of 0.5 gives 0.595.
            hot.a = Mathf.Lerp(EmberOff, FullAlpha, strength);

            // The core is whitened; the haze is darker and fainter than the body.
            Color core = Color.Lerp(hot, Color.white, 0.78f);
            // Keeps the core's alpha equal to the body's, since lerping toward opaque white would
            // otherwise raise it.
            core.a = hot.a;
            JujutsuFxMaterials.SetTint(coreMaterial, core, 4.4f);
            JujutsuFxMaterials.SetTint(bodyMaterial, hot, 1.6f);

            Color haze = Color.Lerp(hot, Color.black, 0.15f);
            haze.a = hot.a * 0.45f;
            JujutsuFxMaterials.SetTint(hazeMaterial, haze, EmberOn);
        }

        private static void Apply(Blade blade, bool lit, float strength, float flicker)
        {
            if (blade == null)
            {
                return;
            }

            // Three strokes: a thin core, the body, and a wide haze.
            Stroke(blade.Core, blade.Width, lit, strength, 0.3f, flicker);
            Stroke(blade.Body, blade.Width, lit, strength, 1f, flicker);

            // The haze is 230% of the body's width and does not flicker.
            Stroke(blade.Haze, blade.Width, lit, strength, 2.3f, 1f);
        }

        private static void Stroke(
            TrailRenderer trail,
            float full,
            bool lit,
            float strength,
            float share,
            float flicker)
        {
            if (!trail)
            {
                return;
            }

            // Switching emitting off leaves the existing points to expire over trail.time rather
            // than clearing them, which is why the early return below leaves the width untouched.
            trail.emitting = lit; // dies out, it does not snap off: the ribbon drains itself
            if (!lit)
            {
                return;
            }

            // Even at strength 0 a lit stroke is 35% of full width, and it reaches full at
            // strength 1. With width 0.075, a body share of 1 and flicker 1, that runs from about
            // 0.026 to 0.075.
            float width = full
                * Mathf.Lerp(0.35f, 1f, JujutsuEase.OutCubic(strength))
                * share
                * flicker;

            // The width is meant in world units, which is how a trail already draws it: the
            // scale of the rig above the toe does not change it.
            trail.widthMultiplier = width;

            // White, fading along the tail: the material's tint carries the colour.
            trail.startColor = Color.white;
            trail.endColor = new Color(1f, 1f, 1f, 0f);
        }

        // A spark kindles at each toe once the stance is loaded. The onset is hysteretic — 0.55 up,
        // 0.34 down — so a charge hovering near the threshold cannot chatter the emitters on and off.
        private void Embers(float charge, float strength)
        {
            // Hysteresis: once lit, the embers stay until the charge falls to 0.34 or below; once
            // out, they need 0.55 or more. A charge wobbling between 0.4 and 0.5 therefore keeps
            // whatever state it already had.
            bool want = embersLit ? charge > EmberOff : charge >= EmberOn;
            if (want == embersLit)
            {
                return;
            }

            embersLit = want;
            if (!want)
            {
                Douse(left);
                Douse(right);
                return;
            }

            Color colour = Color.Lerp(
                SukunaAssets.Crimson,
                SukunaAssets.Slash,
                strength);

            // The size is fixed at ignition; later changes in strength do not recolour or resize
            // embers that are already burning.
            float size = JujutsuFxScale.Of(body, 0.35f);
            Ignite(left, colour, size);
            Ignite(right, colour, size);
        }

        private static void Ignite(Blade blade, Color colour, float size)
        {
            // Once aflame it stays aflame.
            if (blade == null || blade.Embers || !blade.Toe)
            {
                return;
            }

            blade.Embers = JujutsuMotes.Attach(blade.Toe, colour, size);

            // A flare marks the moment the fire catches.
            SukunaVisuals.Flare(blade.Toe.position, colour, size * 1.4f, 0.24f, 120f);
        }

        private static void Douse(Blade blade)
        {
            if (blade == null || !blade.Embers)
            {
                return;
            }

            JujutsuMotes.Stop(blade.Embers);
            // Clearing the reference lets Ignite attach a fresh emitter the next time the
            // threshold is crossed.
            blade.Embers = null;
        }

        private bool Build()
        {
            skating = GetComponentInParent<SukunaBladeSkating>();
            // The true argument includes inactive parents. model may still be null here, and every
            // later use checks it.
            CharacterModel model = GetComponentInParent<CharacterModel>(true);
            if (!skating)
            {
                skating = model && model.body
                    ? model.body.GetComponent<SukunaBladeSkating>()
                    : null;
            }

            if (!skating)
            {
                return false;
            }

            // In the form it sits inside, so the wake follows what is actually standing there.
            body = model
                ? model.body
                : skating.GetComponent<CharacterBody>();

            Transform footLeft = Find("mixamorig:LeftToeBase");
            Transform footRight = Find("mixamorig:RightToeBase");
            if (!footLeft || !footRight)
            {
                // reported is shared with the success log below, so this component writes at most
                // one of the two lines.
                if (!reported)
                {
                    reported = true;
                    Plugin.Log.LogWarning("blade trail: no toe bones obj=" + name);
                }

                return false;
            }

            Color hot = SukunaAssets.Crimson;
            hot.a = FullAlpha;

            // Three stacked materials per toe: a wide pale haze behind everything, the red body,
            // and a whitened hot core.
            coreMaterial = Dress(
                "matSukunaBladeTrailCore",
                Color.Lerp(hot, Color.white, 0.78f),
                4.4f);
            bodyMaterial = Dress("matSukunaBladeTrailBody", hot, 1.6f);
            hazeMaterial = Dress(
                "matSukunaBladeTrailHaze",
                Color.Lerp(hot, Color.black, 0.15f),
                EmberOn);
            if (!coreMaterial || !bodyMaterial || !hazeMaterial)
            {
                return false;
            }

            // The width is scaled to the body, with a floor.
            float width = Mathf.Max(0.02f, JujutsuFxScale.Of(body, FullWidth));
            left = MakeBlade(footLeft, width);
            right = MakeBlade(footRight, width);
            built = left != null && right != null;
            if (!built)
            {
                return false;
            }

            // The materials above were built here: claim them on one of the trails.
            GameObject onBlade = left.Body.gameObject;
            JujutsuFxMaterials.Claim(onBlade, coreMaterial);
            JujutsuFxMaterials.Claim(onBlade, bodyMaterial);
            JujutsuFxMaterials.Claim(onBlade, hazeMaterial);
            if (!reported)
            {
                reported = true;
                Plugin.Log.LogInfo(
                    "blade trail: built obj=" + name
                    + " strokesPerToe=3 "
                    + $"width={width:0.###}m litAbove={MinimumCharge:P0} "
                    + $"embersAbove={EmberOn:P0}");
            }

            return true;
        }

        private static Material Dress(string name, Color tint, float glow)
        {
            return JujutsuFxMaterials.CreateLineMaterial(name, tint, glow, JujutsuFxTextures.Streak);
        }

        private Blade MakeBlade(Transform toe, float width)
        {
            var blade = new Blade { Toe = toe, Width = width };

            // Longest trail first: the pale haze lingers longest, the core fades first.
            blade.Haze = MakeTrail(toe, hazeMaterial, width, 1.25f);
            blade.Body = MakeTrail(toe, bodyMaterial, width, 1f);
            blade.Core = MakeTrail(toe, coreMaterial, width, 0.8f);
            if (!blade.Haze || !blade.Body || !blade.Core)
            {
                // Trails that were already made stay attached to the toe, and built remains false.
                return null; // half a wake is a bug: rebuild whole on the next pass
            }

            return blade;
        }

        private Transform Find(string bone)
        {
            // Live bones, no substitution.
            foreach (Transform transform in GetComponentsInChildren<Transform>(true))
            {
                if (transform.name == bone)
                {
                    return transform;
                }
            }

            return null;
        }

        private static TrailRenderer MakeTrail(
            Transform toe,
            Material material,
            float width,
            float persistence)
        {
            var root = new GameObject("SukunaBladeTrail");
            root.transform.SetParent(toe, false);

            var trail = root.AddComponent<TrailRenderer>();
            JujutsuFxMaterials.PrepareRenderer(trail);
            trail.material = material;
            // persistence scales the shared lifetime and gives each stroke its own fade length.
            trail.time = TrailSeconds * persistence;
            // A new point is added only after the toe moves 0.06 units, which bounds the vertex
            // count on slow drift.
            trail.minVertexDistance = TrailStep;

            // A cheap round wake: the mesh is rebuilt every frame while the blade moves.
            trail.numCornerVertices = 3;
            trail.numCapVertices = 3;
            trail.autodestruct = false;
            // Trails start idle; LateUpdate turns them on only above the minimum charge.
            trail.emitting = false;

            // The width holds near full and tapers off towards the tail.
            AnimationCurve width4 = JujutsuEase.Curve(t => 1f - JujutsuEase.InQuad(t), 8);

            trail.widthCurve = width4;

            trail.widthMultiplier = width;
            trail.textureMode = LineTextureMode.Stretch;
            // View alignment keeps the ribbon facing the camera whichever way the foot turns.
            trail.alignment = LineAlignment.View;

            return trail;
        }
    }
}
