// Stand-in for the shared core's HUD helpers: caption line, skill strip, domain clock and HUD anchor (values only, nothing drawn).
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Components
{
    public partial class GojoChantCaption : MonoBehaviour
    {
        public string Text;
        private float until;

        public bool Drawn => Time.time < until;

        public static GojoChantCaption For(HUD hud)
        {
            if (!hud) return null;
            var caption = hud.GetComponent<GojoChantCaption>();
            return caption ? caption : hud.gameObject.AddComponent<GojoChantCaption>();
        }

        public static void Show(CharacterBody body, string text, Color colour, float holdSeconds)
        {
            var caption = Following(body);
            if (!caption) return;
            caption.Text = text;
            caption.until = Time.time + holdSeconds;
        }

        public static void Dismiss(CharacterBody body)
        {
            var caption = Following(body);
            if (caption) caption.until = 0f;
        }

        private static GojoChantCaption Following(CharacterBody body)
        {
            foreach (var hud in HUD.readOnlyInstanceList)
                if (hud && body && hud.targetBodyObject == body.gameObject) return For(hud);
            return null;
        }
    }

    public static partial class DomainKeyHold
    {
        public static float ProgressFor(GameObject body) => 0f;
    }

    public interface IJujutsuSkillStrip
    {
        int StripSlotCount { get; }
        JujutsuStripSlot GetStripSlot(int index);
    }

    public partial struct JujutsuDomainClock
    {
        public float RemainingSeconds, FullSeconds, CloseProgress;
        public bool Casting;

        public static JujutsuDomainClock Of(float remainingSeconds, float fullSeconds, bool casting, bool extended, float rentPerSecond)
        {
            return new JujutsuDomainClock { RemainingSeconds = remainingSeconds, FullSeconds = fullSeconds, Casting = casting };
        }
    }

    public partial class JujutsuStripSlot
    {
        public Sprite Icon;
        public string Bind, ShortName, OverlayText, StockText;
        public Color Accent;
        public bool Available;
        public float ChargeFraction, GaugeFraction;
        public JujutsuDomainClock Domain;
    }

    public static partial class JujutsuHudAnchor
    {
        public static Transform Container(HUD hud, ref bool reported)
        {
            if (hud && hud.mainContainer) return hud.mainContainer.transform;
            if (!reported) Plugin.Log?.LogWarning("hud anchor: no main container");
            reported = true;
            return null;
        }

        public static void Shown(Image image, bool shown) => image.enabled = shown;

        public static void Width(RectTransform rect, float width) => rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);

        public static void Tint(Image image, Color colour, float alpha)
        {
            colour.a = alpha;
            image.color = colour;
        }
    }
}
