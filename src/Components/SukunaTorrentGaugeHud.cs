/*
 * Draws a thin water meter over the secondary skill icon of the HUD's followed body whenever that
 * body has a torrent reservoir and its secondary skill is the water beam. Initialize hooks
 * HUD.Awake, and each new HUD gets a hidden gauge object holding a dark backing strip and a water
 * strip. Every frame, Update looks up the reservoir and the secondary skill icon, moves the gauge
 * onto that icon, and sizes the water strip by the reservoir's fraction. If either lookup fails,
 * the gauge goes transparent and both strips are hidden.
 */
using GojoSatoruMod.Content;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Components
{
    internal sealed class SukunaTorrentGaugeHud : MonoBehaviour
    {
        private const float Height = 4f;
        private const float Inset = 3f;
        private static readonly Color Low = new Color(0.3f, 0.42f, 0.55f, 0.9f);
        private static readonly Color Backing = new Color(0f, 0f, 0f, 0.65f);

        /// <summary>
        /// Guards Initialize, so repeated calls subscribe Attach to HUD.Awake only once.
        /// </summary>
        private static bool hooked;
        private static bool reportedAnchor;
        private HUD hud;
        private RectTransform rect;
        private CanvasGroup group;
        private Image backing;
        private Image water;
        /// <summary>
        /// Caches the secondary icon found by Slot; once that icon is destroyed, Unity's null check
        /// fails and Slot scans the HUD again.
        /// </summary>
        private SkillIcon icon;

        internal static void Initialize()
        {
            if (hooked) return;
            hooked = true;
            On.RoR2.UI.HUD.Awake += Attach;
        }

        private static void Attach(On.RoR2.UI.HUD.orig_Awake original, HUD hud)
        {
            // The original Awake runs first so the HUD is set up before the gauge attaches; any
            // exception from Build is logged and swallowed, leaving the rest of the HUD working.
            original(hud);
            try { Build(hud); }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError("torrent gauge: build failed ex=" + ex);
            }
        }

        private static void Build(HUD hud)
        {
            Transform container = JujutsuHudAnchor.Container(hud, ref reportedAnchor);
            // Without an anchor container this HUD gets no gauge at all.
            if (!container) return;

            GameObject root = new GameObject("SukunaTorrentGauge",
                typeof(RectTransform), typeof(CanvasGroup));
            RectTransform rt = (RectTransform)root.transform;
            rt.SetParent(container, false);
            Stretch(rt);

            SukunaTorrentGaugeHud gauge = root.AddComponent<SukunaTorrentGaugeHud>();
            gauge.hud = hud;
            gauge.rect = rt;
            gauge.group = root.GetComponent<CanvasGroup>();
            gauge.group.alpha = 0f; // hidden until a torrent slot is found
            gauge.group.blocksRaycasts = false;
            gauge.group.interactable = false;

            gauge.backing = Strip(rt, "Backing", Backing);
            gauge.water = Strip(rt, "Water", SukunaAssets.Water);
            // Both strips start disabled; only Draw turns them on.
            gauge.backing.enabled = false;
            gauge.water.enabled = false;
            Plugin.Log?.LogInfo("torrent gauge: built");
        }

        private static Image Strip(RectTransform parent, string name, Color colour)
        {
            GameObject strip = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)strip.transform;
            rect.SetParent(parent, false);
            // Both anchors sit at the bottom-left corner, so a strip's width comes only from
            // sizeDelta: it starts at zero and is set each frame by Draw, offset Inset units in
            // from the corner and Height units tall.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(0f, 0f);
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = new Vector2(Inset, Inset);
            rect.sizeDelta = new Vector2(0f, Height);

            Image image = strip.AddComponent<Image>();
            image.color = colour;
            image.raycastTarget = false;
            return image;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
        }

        private void Update()
        {
            // Once the group or HUD is destroyed, the component disables itself and stops polling.
            if (!group || !hud) { enabled = false; return; }

            SukunaTorrentReservoir reservoir = Following();
            if (!reservoir) { Quiet(); return; }

            SkillIcon slot = Slot();
            if (!slot) { Quiet(); return; }

            Follow(slot);
            group.alpha = 1f;
            Draw(reservoir);
        }

        private void Quiet()
        {
            // Alpha is written only when it is not already zero.
            if (group.alpha > 0f) group.alpha = 0f;
            JujutsuHudAnchor.Shown(backing, false);
            JujutsuHudAnchor.Shown(water, false);
        }

        private void Draw(SukunaTorrentReservoir reservoir)
        {
            // Usable width is the gauge width minus an Inset on each side, floored at zero so a
            // narrow icon cannot give a negative size.
            float width = Mathf.Max(0f, rect.rect.width - Inset * 2f);
            JujutsuHudAnchor.Shown(backing, true);
            JujutsuHudAnchor.Shown(water, true);
            JujutsuHudAnchor.Width(backing.rectTransform, width); // track always reads full
            // The water width is snapped to steps of 1/Height, i.e. quarter units: width 50 and
            // fraction 0.333 give round(66.6) = 67, then 67 / 4 = 16.75.
            JujutsuHudAnchor.Width(water.rectTransform,
                Mathf.Round(width * reservoir.Fraction * Height) / Height);
            // Full water colour while the reservoir reports it can open, otherwise the dimmer Low
            // colour.
            Color colour = reservoir.CanOpen ? SukunaAssets.Water : Low;
            JujutsuHudAnchor.Tint(water, colour, colour.a);
        }

        /// <summary>The reservoir on the followed body, but only while the
        /// torrent is what secondary holds.</summary>
        private SukunaTorrentReservoir Following()
        {
            GameObject followed = hud ? hud.targetBodyObject : null;
            if (!followed) return null;
            SukunaTorrentReservoir reservoir = followed.GetComponent<SukunaTorrentReservoir>();
            if (!reservoir) return null;
            // Any other skill in the secondary slot gets no water meter.
            SkillLocator locator = followed.GetComponent<SkillLocator>();
            GenericSkill secondary = locator ? locator.secondary : null;
            // Matching on the skill name hides the meter when any other skill sits in secondary,
            // even though the body still carries a reservoir.
            return secondary && secondary.skillDef &&
                secondary.skillDef.skillName == "SukunaWaterBeam"
                    ? reservoir : null;
        }

        private SkillIcon Slot()
        {
            if (icon) return icon;
            if (!hud || hud.skillIcons == null) return null;
            for (int i = 0; i < hud.skillIcons.Length; i++)
            {
                SkillIcon candidate = hud.skillIcons[i];
                // The first live icon bound to the secondary slot wins and is cached.
                if (candidate && candidate.targetSkillSlot == SkillSlot.Secondary)
                {
                    icon = candidate;
                    return icon;
                }
            }
            return null;
        }

        private void Follow(SkillIcon slot)
        {
            RectTransform target = slot.iconImage
                ? slot.iconImage.rectTransform
                : slot.transform as RectTransform;
            // Returns early once already parented to the icon, so reparenting and stretching
            // happen only when the target changes.
            if (!target || rect.parent == target) return;
            rect.SetParent(target, false);
            Stretch(rect);
            rect.SetAsLastSibling(); // drawn over the icon art
        }
    }
}
