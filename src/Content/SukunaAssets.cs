/*
 * Supplies the visual and audio resources for the Sukuna content and decides when its voice lines
 * may play. Initialize fills every sprite property and the portrait, each built procedurally by
 * CreateIcon or CreatePortrait when paired with the GojoAssets loaders; LoadAttackSounds fills the
 * sound properties one per frame. The Play methods read those sounds and share the static
 * timestamps below. Any ability playing a sound raises nextVoiceAllowedTime, so TryPlayVoice stays
 * quiet while that clip runs. Sound properties stay null until their coroutine step has run, and
 * the play paths tolerate that.
 */
using System.Collections;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    internal static class SukunaAssets
    {
        /// <summary>
        /// Each sprite below is assigned once in Initialize and has a private setter, so other code
        /// only reads them.
        /// </summary>
        internal static Sprite PassiveIcon { get; private set; }
        internal static Sprite FistIcon { get; private set; }
        internal static Sprite DismantleIcon { get; private set; }
        internal static Sprite CleaveIcon { get; private set; }
        internal static Sprite WorldCutIcon { get; private set; }
        internal static Sprite WaterBeamIcon { get; private set; }
        internal static Sprite ReverseCursedIcon { get; private set; }
        internal static Sprite BladeWallIcon { get; private set; }
        internal static Sprite FugaIcon { get; private set; }
        internal static Sprite ShrineIcon { get; private set; }
        internal static Texture2D Portrait { get; private set; }

        /// <summary>
        /// Sound properties are null until LoadAttackSounds reaches their step, so readers must
        /// accept null.
        /// </summary>
        internal static GojoAssets.DecodedAttackSound DomainTheme { get; private set; }

        internal static GojoAssets.DecodedAttackSound DomainSound { get; private set; }

        internal static GojoAssets.DecodedAttackSound FugaSound { get; private set; }

        internal static GojoAssets.DecodedAttackSound Fuga2Sound { get; private set; }
        internal static GojoAssets.DecodedAttackSound DismantleSound { get; private set; }
        internal static GojoAssets.DecodedAttackSound CleaveSound { get; private set; }
        /// <summary>
        /// One entry per line of SukunaCleaveChantState.Lines, as handed to LoadChant.
        /// </summary>
        internal static GojoAssets.DecodedAttackSound[] CleaveChant { get; private set; }
        internal static GojoAssets.DecodedAttackSound WaterJetSound { get; private set; }
        internal static GojoAssets.DecodedAttackSound LaughSound { get; private set; }
        internal static GojoAssets.DecodedAttackSound Laugh2Sound { get; private set; }
        internal static GojoAssets.DecodedAttackSound SpawnVoice { get; private set; }
        internal static GojoAssets.DecodedAttackSound IdiotSound { get; private set; }
        internal static GojoAssets.DecodedAttackSound HappySound { get; private set; }
        internal static GojoAssets.DecodedAttackSound Voice3Sound { get; private set; }
        internal static GojoAssets.DecodedAttackSound Voice7Sound { get; private set; }
        internal static GojoAssets.DecodedAttackSound Voice8Sound { get; private set; }
        internal static GojoAssets.DecodedAttackSound KnowYourPlaceSound { get; private set; }
        internal static Sprite StepIcon { get; private set; }
        internal static Sprite StanceSkateIcon { get; private set; }
        internal static Sprite StanceRunIcon { get; private set; }
        internal static Sprite TenShadowsIcon { get; private set; }

        /// <summary>
        /// Shared palette used as background and foreground colours for the procedural icons;
        /// internal, so other code can reuse them.
        /// </summary>
        internal static readonly Color Crimson = new Color(0.86f, 0.035f, 0.08f, 1f);
        internal static readonly Color Slash = new Color(1f, 0.12f, 0.18f, 1f);
        internal static readonly Color Fire = new Color(1f, 0.28f, 0.025f, 1f);
        internal static readonly Color Water = new Color(0.42f, 0.78f, 1f, 1f);
        internal static readonly Color WaterEdge = new Color(0.16f, 0.44f, 0.86f, 1f);
        internal static readonly Color Curse = new Color(0.18f, 0.005f, 0.025f, 1f);

        /// <summary>
        /// Compared against Random.value in PlayFuga, so about three Fuga casts in ten swap the
        /// Fuga line for a laugh, when a laugh clip exists.
        /// </summary>
        private const float FugaLaughChance = 0.3f;
        /// <summary>
        /// Seconds of silence between Dismantle blades that mark the start of a new volley.
        /// </summary>
        internal const float DismantleVolleyGap = 1.5f;
        /// <summary>
        /// Minimum seconds between two spoken Dismantle calls, counted from the last call that
        /// actually played.
        /// </summary>
        internal const float DismantleCallInterval = 6f;
        /// <summary>
        /// Extra seconds after a call or laugh ends before TryPlayVoice may speak again.
        /// </summary>
        private const float CallTail = 0.5f;
        /// <summary>
        /// Starting at -1000 puts these far in the past, so the first blade, call and voice always
        /// pass their time checks, since realtimeSinceStartup is never negative.
        /// </summary>
        private static float lastDismantleBladeTime = -1000f;
        private static float lastDismantleCallTime = -1000f;
        private static float callEndTime = -1000f;

        // Rate-limits the Sukuna voice callouts below.
        private static float nextVoiceAllowedTime = -1000f;

        /// <summary>
        /// Must run before any of the sprite properties or Portrait are read. Each lambda draws a
        /// procedural icon with CreateIcon and is passed to LoadIcon alongside its key.
        /// </summary>
        internal static void Initialize()
        {
            PassiveIcon = GojoAssets.LoadIcon("sukuna-passive", () => CreateIcon("texSukunaPassive", Curse, Crimson, IconPattern.Eyes));
            FistIcon = GojoAssets.LoadIcon("sukuna-fist", () => CreateIcon("texSukunaFist", Curse, new Color(1f, 0.54f, 0.58f), IconPattern.Fist));
            StepIcon = GojoAssets.LoadIcon("sukuna-step", () => CreateIcon("texSukunaStep", Curse, Slash, IconPattern.Slash));
            DismantleIcon = GojoAssets.LoadIcon("sukuna-dismantle", () => CreateIcon("texSukunaDismantle", Curse, Slash, IconPattern.Slash));
            WorldCutIcon = GojoAssets.LoadIcon("sukuna-worldcut", () => CreateIcon("texSukunaWorldCut", Curse, Slash, IconPattern.Slash));
            CleaveIcon = GojoAssets.LoadIcon("sukuna-cleave", () => CreateIcon("texSukunaCleave", new Color(0.04f, 0.005f, 0.01f), new Color(1f, 0.34f, 0.22f), IconPattern.Cross));
            WaterBeamIcon = GojoAssets.LoadIcon("sukuna-waterbeam", () => CreateIcon("texSukunaWaterBeam", new Color(0.01f, 0.03f, 0.06f), Water, IconPattern.Slash));
            BladeWallIcon = GojoAssets.LoadIcon("sukuna-bladewall", () => CreateIcon("texSukunaBladeWall", new Color(0.05f, 0.005f, 0.01f), Slash, IconPattern.Cross));
            ReverseCursedIcon = GojoAssets.LoadIcon("sukuna-reverse", () => CreateIcon("texSukunaReverseCursed", new Color(0.05f, 0.01f, 0.01f), new Color(1f, 0.72f, 0.45f), IconPattern.Eyes));
            FugaIcon = GojoAssets.LoadIcon("sukuna-fuga", () => CreateIcon("texSukunaFuga", new Color(0.20f, 0.005f, 0f), Fire, IconPattern.Flame));
            ShrineIcon = GojoAssets.LoadIcon("sukuna-shrine", () => CreateIcon("texSukunaShrine", Color.black, Crimson, IconPattern.Shrine));
            StanceSkateIcon = GojoAssets.LoadIcon("sukuna-stance-skate", () => CreateIcon("texSukunaStanceSkate", Curse, Slash, IconPattern.Slash));
            StanceRunIcon = GojoAssets.LoadIcon("sukuna-stance-run", () => CreateIcon("texSukunaStanceRun", Curse, Crimson, IconPattern.Kick));
            TenShadowsIcon = GojoAssets.LoadIcon("sukuna-ten-shadows", () => CreateIcon("texSukunaTenShadows", Curse, Crimson, IconPattern.TenShadows));
            // When LoadPersistentTexture returns null, a portrait is drawn in code instead, so
            // Portrait is never null after this line.
            Portrait = GojoAssets.LoadPersistentTexture("ui/sukuna-portrait.png", "texSukunaPortrait") ?? CreatePortrait();
            GojoAssets.PreparePersistentTexture(Portrait);
        }

        /// <summary>
        /// Coroutine meant to be stepped by Unity; each yield return null spreads the loads across
        /// frames so decoding does not all land in one frame. The domain theme gets a 90 second
        /// timeout and the water jet 2 seconds; the others use LoadSound's default.
        /// </summary>
        internal static IEnumerator LoadAttackSounds()
        {
            DomainSound = GojoAssets.LoadSound("sukuna-domain-open.mp3", 0.65f, "Sukuna");
            yield return null;
            DomainTheme = GojoAssets.LoadSound("sukuna-domain-theme.mp3", 1f, "Sukuna", timeoutSeconds: 90f);
            yield return null;
            FugaSound = GojoAssets.LoadSound("sukuna-huga.mp3", 0.1f, "Sukuna");
            yield return null;
            Fuga2Sound = GojoAssets.LoadSound("sukuna-huga2.wav", 0.1f, "Sukuna");
            yield return null;
            DismantleSound = GojoAssets.LoadSound("sukuna-dismantle.wav", 0.55f, "Sukuna");
            yield return null;
            CleaveSound = GojoAssets.LoadSound("sukuna-cleave.wav", 0.55f, "Sukuna");
            yield return null;
            CleaveChant = GojoAssets.LoadChant("sukuna-chant", GojoSatoruMod.States.SukunaCleaveChantState.Lines, "Sukuna");
            yield return null;
            // The water jet clip is wrapped by MakeLoopable so it can be held for a beam of any
            // length.
            WaterJetSound = GojoAssets.MakeLoopable(GojoAssets.LoadSound("sfx/water-jet.mp3", 1f, "Sukuna", timeoutSeconds: 2f), 0.55f, 1.1f, 0.14f);
            yield return null;
            LaughSound = GojoAssets.LoadSound("sukuna-laugh.mp3", 0.25f, "Sukuna");
            yield return null;
            Laugh2Sound = GojoAssets.LoadSound("sukuna-laugh2.mp3", 0.25f, "Sukuna");
            yield return null;
            SpawnVoice = GojoAssets.LoadSound("ganbare-ganbare.mp3", 0.7f, "Sukuna");
            yield return null;
            IdiotSound = GojoAssets.LoadSound("idiot.mp3", 0.55f, "Sukuna");
            yield return null;
            HappySound = GojoAssets.LoadSound("you-look-happy.mp3", 0.55f, "Sukuna");
            yield return null;
            KnowYourPlaceSound = GojoAssets.LoadSound("know-your-place-fool.mp3", 0.55f, "Sukuna");
            yield return null;
            Voice3Sound = GojoAssets.LoadSound("sukuna-voice3.mp3", 0.55f, "Sukuna");
            yield return null;
            Voice7Sound = GojoAssets.LoadSound("sukuna-voice7.mp3", 0.55f, "Sukuna");
            yield return null;
            Voice8Sound = GojoAssets.LoadSound("sukuna-voice8.mp3", 0.55f, "Sukuna");
        }


        // ── Voice callouts ───────────────────────────────────────────────────

        internal static void PlayFuga(Vector3 position)
        {
            // PickVoice chooses between the two Fuga clips; clip may still be null if neither
            // loaded.
            var clip = GojoAssets.PickVoice(new[] { FugaSound, Fuga2Sound });
            if (UnityEngine.Random.value < FugaLaughChance)
            {
                var laugh = GojoAssets.PickVoice(new[] { LaughSound, Laugh2Sound });
                if (laugh != null) clip = laugh;
            }

            // Played even when clip is null; the cooldown below then falls back to 3 seconds.
            GojoAssets.PlayAttackSound(clip, position, 1f, 0f, "Sukuna", true, false, null);
            // Blocks TryPlayVoice until one second after the clip ends; this assigns rather than
            // takes the max, so it replaces any longer block.
            nextVoiceAllowedTime = Time.realtimeSinceStartup + (clip != null ? clip.Duration + 1f : 3f);
        }

        /// <summary>
        /// Called for every Dismantle blade, but speaks at most once per volley and at most once
        /// every DismantleCallInterval seconds. Example: blades at 10, 10.5 and 11 seconds form one
        /// volley, and only 10 can speak. A blade at 13 (2 seconds after 11) starts a volley, but
        /// 13 - 10 is under 6, so it stays silent. A blade at 17 starts a volley and, 7 seconds
        /// after the last call, speaks.
        /// </summary>
        internal static void PlayDismantleCall(Vector3 position)
        {
            float now = Time.realtimeSinceStartup;
            bool newVolley = now - lastDismantleBladeTime >= DismantleVolleyGap;
            // Stamped before the gate below: a blade that is turned away here still means
            // the volley it belongs to is underway.
            lastDismantleBladeTime = now;
            if (!newVolley || now - lastDismantleCallTime < DismantleCallInterval) return;
            // lastDismantleCallTime moves only when PlayCall succeeds, so a call refused because
            // another is still playing lets the next volley try again.
            if (PlayCall(DismantleSound, position)) lastDismantleCallTime = now;
        }

        /// <summary>
        /// Cleave has no volley or interval gate, only the overlap check inside PlayCall.
        /// </summary>
        internal static void PlayCleaveCall(Vector3 position) => PlayCall(CleaveSound, position);

        /// <summary>
        /// Returns whether the sound actually started. It refuses a missing sound, a call while the
        /// previous call is still running, or a null result from PlayAttackSound. On success it
        /// records when this call ends and pushes the shared voice cooldown to at least CallTail
        /// after that, without shortening a longer existing block. Example: a 1.2 second clip at 20
        /// seconds sets callEndTime to 21.2 and nextVoiceAllowedTime to at least 21.7.
        /// </summary>
        private static bool PlayCall(GojoAssets.DecodedAttackSound sound, Vector3 position)
        {
            float now = Time.realtimeSinceStartup;
            // Only callEndTime is checked here, not nextVoiceAllowedTime, so a call can play
            // during a TryPlayVoice cooldown.
            if (sound == null || now < callEndTime) return false;
            if (GojoAssets.PlayAttackSound(sound, position, 1f, 0f, "Sukuna", true, false, null) == null) return false;
            callEndTime = now + sound.Duration;
            nextVoiceAllowedTime = Mathf.Max(nextVoiceAllowedTime, callEndTime + CallTail);
            return true;
        }

        /// <summary>
        /// Skips entirely when neither laugh clip loaded; otherwise blocks TryPlayVoice until
        /// CallTail after the laugh ends.
        /// </summary>
        internal static void PlayLaugh(Vector3 position)
        {
            var clip = GojoAssets.PickVoice(new[] { LaughSound, Laugh2Sound });
            if (clip == null) return;

            GojoAssets.PlayAttackSound(clip, position, 1f, 0f, "Sukuna", true, false, null);
            nextVoiceAllowedTime = Time.realtimeSinceStartup + clip.Duration + CallTail;
        }

        internal static void PlayDomain(Vector3 position)
        {
            // Passes different flag arguments to PlayAttackSound than the other callouts, and
            // plays even when DomainSound is null.
            GojoAssets.PlayAttackSound(DomainSound, position, 1f, 0f, "Sukuna", false, false, true);
            // Same cooldown rule as PlayFuga: clip length plus one second, or 3 seconds without a
            // clip.
            nextVoiceAllowedTime = Time.realtimeSinceStartup + (DomainSound != null ? DomainSound.Duration + 1f : 3f);
        }

        /// <summary>
        /// Ambient chatter: bails out on no candidates, during any cooldown, or when the roll
        /// fails. chance is clamped to 0..1, and a roll above it aborts, so a chance of 1 always
        /// passes. A chance of 0.25 passes on rolls up to 0.25.
        /// </summary>
        internal static void TryPlayVoice(Vector3 position, float chance, params GojoAssets.DecodedAttackSound[] candidates)
        {
            if (candidates == null || candidates.Length == 0 || Time.realtimeSinceStartup < nextVoiceAllowedTime || UnityEngine.Random.value > Mathf.Clamp01(chance)) return;
            var clip = GojoAssets.PickVoice(candidates);
            if (clip == null) return;

            GojoAssets.PlayAttackSound(clip, position, 1f, 0f, "Sukuna", true, false, null);
            // A successful chatter line silences further chatter for a fixed 25 seconds,
            // regardless of clip length.
            nextVoiceAllowedTime = Time.realtimeSinceStartup + 25f;
        }

        /// <summary>
        /// Builds a new sprite on every call, greyed in the off state and crimson otherwise.
        /// </summary>
        internal static Sprite DrawIncarnationTile(bool off) => CreateIcon(off ? "texSukunaIncarnationOff" : "texSukunaIncarnation", Curse, off ? new Color(0.5f, 0.5f, 0.5f, 1f) : Crimson, IconPattern.Eyes);

        /// <summary>
        /// Selects the shape drawn by CreateIcon; Eyes has no case of its own and is drawn by the
        /// default branch.
        /// </summary>
        private enum IconPattern
        {
            Eyes,
            Fist,
            Kick,
            Slash,
            Cross,
            Flame,
            Shrine,
            TenShadows
        }

        /// <summary>
        /// Draws a 128 by 128 round icon. For each pixel, the chosen pattern yields a coverage
        /// value shape from 0 to 1 that blends background to foreground, followed by an edge
        /// vignette that dims and fades alpha. Ellipse terms use 1 minus the scaled distance from
        /// an ellipse centre, which is positive only inside that ellipse. Multiplying by 7 or 8 and
        /// clamping turns that into a hard edge with a thin soft rim.
        /// </summary>
        private static Sprite CreateIcon(string name, Color background, Color foreground, IconPattern pattern)
        {
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[128 * 128];
            var center = new Vector2(63.5f, 63.5f);
            // x walks rows and y walks columns; pixels are stored at x * 128 + y, the row-by-row
            // order SetPixels reads.
            for (var x = 0; x < 128; x++) for (var y = 0; y < 128; y++)
            {
                // Built from (y, x), so point.x is horizontal and point.y vertical. The centre
                // 63.5 and the divide by 64 map pixel centres to about -1..1; column 127 gives
                // (127 - 63.5) / 64 = 0.992.
                var point = (new Vector2(y, x) - center) / 64f;
                var radius = point.magnitude;
                var angle = Mathf.Atan2(point.y, point.x);
                var shape = 0f;
                var shadowDarken = 0f;
                switch (pattern)
                {
                    case IconPattern.Fist:
                    {
                        var palm = 1f - new Vector2(point.x / 0.42f, (point.y + 0.19f) / 0.36f).magnitude;
                        var knuckles = 0f;
                        // Four knuckle ellipses at x = -0.34, -0.12, 0.10 and 0.32, spaced 0.22
                        // apart, sitting above the palm.
                        for (var i = 0; i < 4; i++)
                        {
                            var kx = -0.34f + i * 0.22f;
                            knuckles = Mathf.Max(knuckles, 1f - new Vector2((point.x - kx) / 0.14f, (point.y - 0.22f) / 0.24f).magnitude);
                        }
                        var thumb = 1f - new Vector2((point.x + 0.42f) / 0.2f, (point.y + 0.03f) / 0.25f).magnitude;
                        shape = Mathf.Clamp01(Mathf.Max(palm, Mathf.Max(knuckles, thumb)) * 7f);
                        break;
                    }
                    case IconPattern.Kick:
                    {
                        // Rotates the point by roughly 44 degrees, since 0.72 and 0.69 are near
                        // its cosine and sine, so shin and foot can be drawn as axis-aligned
                        // ellipses in that tilted frame.
                        var leg = new Vector2(point.x * 0.72f + point.y * 0.69f, -point.x * 0.69f + point.y * 0.72f);
                        var shin = 1f - new Vector2((leg.x + 0.08f) / 0.20f, (leg.y - 0.05f) / 0.62f).magnitude;
                        var foot = 1f - new Vector2((leg.x - 0.22f) / 0.4f, (leg.y + 0.48f) / 0.18f).magnitude;
                        shape = Mathf.Clamp01(Mathf.Max(shin, foot) * 7f);
                        break;
                    }
                    case IconPattern.Slash:
                        shape = Stripe(point, 0.78f, 0.13f);
                        // A thinner parallel stripe 0.28 below the main one, drawn at 65 percent
                        // strength.
                        shape = Mathf.Max(shape, Stripe(new Vector2(point.x, point.y + 0.28f), 0.78f, 0.045f) * 0.65f);
                        break;
                    case IconPattern.Cross:
                        // Mirroring x turns the second stripe into the opposite diagonal, forming
                        // an X.
                        shape = Mathf.Max(Stripe(point, 0.72f, 0.10f), Stripe(new Vector2(-point.x, point.y), 0.72f, 0.10f));
                        break;
                    case IconPattern.Flame:
                        // The horizontal radius grows with height, widening the body toward the
                        // top. The sine term adds ±0.10 ripples that spiral with angle and radius
                        // before the hard-edge step.
                        var body = 1f - new Vector2(point.x / (0.42f + (point.y + 0.6f) * 0.12f), (point.y + 0.05f) / 0.72f).magnitude;
                        var licks = Mathf.Sin(angle * 5f - radius * 9f) * 0.10f;
                        shape = Mathf.Clamp01((body + licks) * 7f);
                        break;
                    case IconPattern.Shrine:
                        // A thin ring at radius 0.61. The sine raised to the 16th power narrows
                        // eight spokes that fade toward the rim. The horizontal bar sits at y =
                        // -0.18 and is limited to |x| below 0.72.
                        var rings = Mathf.Clamp01(1f - Mathf.Abs(radius - 0.61f) * 18f);
                        var spokes = Mathf.Pow(Mathf.Abs(Mathf.Sin(angle * 4f)), 16f) * Mathf.Clamp01(1f - radius);
                        var centerRing = Mathf.Clamp01(1f - Mathf.Abs(point.y + 0.18f) * 18f) * Mathf.Clamp01(0.72f - Mathf.Abs(point.x));
                        shape = Mathf.Max(rings, Mathf.Max(spokes, centerRing));
                        break;
                    case IconPattern.TenShadows:
                    {
                        // Everything here is centred 0.12 above the icon centre.
                        var p = new Vector2(point.x, point.y - 0.12f);
                        var pa = Mathf.Atan2(p.y, p.x);
                        var stepA = Mathf.PI / 4f;
                        // Rounds the angle to the nearest multiple of 45 degrees, so sp is the
                        // closest of eight points on radius 0.70 where the round knobs are drawn.
                        var snapA = Mathf.Round(pa / stepA) * stepA;
                        var sp = new Vector2(Mathf.Cos(snapA), Mathf.Sin(snapA)) * 0.70f;
                        var spokesFull = Mathf.Max(Mathf.Clamp01(1f - Mathf.Abs(p.magnitude - 0.48f) * 16f), Mathf.Max(Mathf.Pow(Mathf.Abs(Mathf.Cos(pa * 4f)), 24f) * Mathf.Clamp01((0.72f - p.magnitude) * 12f), Mathf.Clamp01((0.12f - (p - sp).magnitude) * 16f)));
                        // band is the normalised distance to an ellipse centred at y = -0.40:
                        // under 1 inside it, where shadowDarken reaches full strength. Near 1 on
                        // its outline, outerBand draws an outline at 80 percent.
                        var band = new Vector2(point.x / 0.92f, (point.y + 0.40f) / 0.28f).magnitude;
                        shadowDarken = Mathf.Clamp01((1f - band) * 12f);
                        var outerBand = Mathf.Clamp01(1f - Mathf.Abs(band - 1f) * 14f) * 0.8f;
                        // The wheel is cut off below y = -0.40, so it seems to sink into the dark
                        // band.
                        shape = Mathf.Max(point.y > -0.40f ? spokesFull : 0f, outerBand);
                        break;
                    }
                    default:
                    {
                        var left = 1f - new Vector2((point.x + 0.32f) / 0.25f, (point.y - 0.08f) / 0.11f).magnitude;
                        var right = 1f - new Vector2((point.x - 0.32f) / 0.25f, (point.y - 0.08f) / 0.11f).magnitude;
                        var brows = Mathf.Max(1f - new Vector2((point.x + 0.23f) / 0.18f, (point.y + 0.27f) / 0.08f).magnitude,
                            1f - new Vector2((point.x - 0.23f) / 0.18f, (point.y + 0.27f) / 0.08f).magnitude);
                        shape = Mathf.Clamp01(Mathf.Max(Mathf.Max(left, right), brows) * 8f);
                        break;
                    }
                }
                // 1 for radius up to about 0.91, falling to 0 at 1.08, so corners are fully
                // transparent and the edge dims to 45 percent brightness.
                var vignette = Mathf.Clamp01((1.08f - radius) * 6f);
                var value = Color.Lerp(background, foreground, shape);
                // Shadow only darkens where the pattern is absent, so spokes drawn over the band
                // keep their colour.
                value = Color.Lerp(value, Color.black, shadowDarken * (1f - shape));
                value *= Mathf.Lerp(0.45f, 1f, vignette);
                // Alpha is set after the multiply, so the vignette scaling never leaves a
                // half-dimmed alpha.
                value.a = vignette;
                pixels[x * 128 + y] = value;
            }
            // No mipmaps. The second argument true drops the CPU-side pixel copy, so the texture
            // can no longer be read or edited from script afterwards.
            texture.SetPixels(pixels); texture.Apply(false, true);
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f);
            GojoAssets.PreparePersistentSprite(sprite);
            return sprite;
        }

        /// <summary>
        /// Coverage of a band around the line y = slope × x, fading linearly to 0 at width away
        /// from it. It also tapers toward the sides, reaching 0 at |x| of about 1.11. Example:
        /// slope 0.78, width 0.13, point (0.5, 0.39) lies on the line, so distance is 0 and the
        /// result equals the taper, 1 - 0.45 = 0.55.
        /// </summary>
        private static float Stripe(Vector2 point, float slope, float width)
        {
            var distance = Mathf.Abs(point.y - point.x * slope);
            var edge = Mathf.Clamp01(1f - Mathf.Abs(point.x) * 0.9f);
            return Mathf.Clamp01(1f - distance / width) * edge;
        }

        /// <summary>
        /// Draws an opaque 256 by 256 figure over a dark red radial background. The figure centre
        /// is offset 7.68 pixels along the row axis, and coordinates are scaled by 256, so the face
        /// ellipse spans 0.19 by 0.28 of the image.
        /// </summary>
        private static Texture2D CreatePortrait()
        {
            var texture = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "texSukunaPortrait" };
            var pixels = new Color[256 * 256];
            var center = new Vector2(128f, 135.68f);
            for (var x = 0; x < 256; x++) for (var y = 0; y < 256; y++)
            {
                var p = (new Vector2(y, x) - center) / 256f;
                var radius = p.magnitude;
                // Full brightness at the centre, reaching 0 once radius passes about 0.54.
                var vignette = Mathf.Clamp01(1.10f - radius * 2.05f);
                var face = Mathf.Clamp01(1f - new Vector2(p.x / 0.190f, p.y / 0.280f).magnitude);
                // Nonzero only inside the face where p.y is above -0.08, growing stronger along
                // +y.
                var collar = Mathf.Clamp01(face * (p.y + 0.08f) * 10f);
                // Two thin lines of slope ±0.5 crossing just off centre, restricted to the face;
                // the factor 75 keeps them about a pixel or two wide.
                var seam = face * Mathf.Clamp01(1f - Mathf.Min(Mathf.Abs(p.y - p.x * 0.5f - 0.01f), Mathf.Abs(p.y + p.x * 0.5f - 0.01f)) * 75f);
                var belt = face * Mathf.Clamp01(1f - Mathf.Abs(p.y - 0.015f) * 48f);
                var colour = Color.Lerp(new Color(0.025f, 0.001f, 0.006f), new Color(0.27f, 0.008f, 0.025f), vignette);
                colour = Color.Lerp(colour, new Color(0.95f, 0.42f, 0.48f), face * 0.88f);
                colour = Color.Lerp(colour, new Color(0.82f, 0.16f, 0.22f), collar);
                // The seam and a 65 percent strength horizontal belt at y = 0.015 are darkened
                // toward black last, so they sit on top of face and collar.
                colour = Color.Lerp(colour, Color.black, Mathf.Max(seam, belt * 0.65f));
                colour.a = 1f;
                pixels[x * 256 + y] = colour;
            }
            texture.SetPixels(pixels); texture.Apply(false, true);
            // Prepared here as well as by Initialize after assignment.
            GojoAssets.PreparePersistentTexture(texture);
            return texture;
        }
    }
}
