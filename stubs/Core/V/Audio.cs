// Stand-in for the shared core's audio and asset loader: icons/textures from files with fallbacks, silent PCM sounds, domain music slot.
using System;
using GojoSatoruMod.Components;
using GojoSatoruMod.Visuals;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    public static partial class GojoAssets
    {
        public partial class DecodedAttackSound
        {
            public float Duration { get; }
        }

        public static Sprite LoadIcon(string key, Func<Sprite> fallback)
        {
            Texture2D texture = LoadPersistentTexture("icons/" + key + ".png", "tex" + key);
            if (!texture) return fallback();
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            PreparePersistentSprite(sprite);
            return sprite;
        }

        public static Texture2D LoadPersistentTexture(string relativePath, string textureName)
        {
            string path = JujutsuAssetPaths.Find("assets", relativePath);
            if (path == null) return null;
            Texture2D texture = JujutsuTextures.Load(path, textureName, TextureWrapMode.Clamp);
            PreparePersistentTexture(texture);
            return texture;
        }

        public static void PreparePersistentTexture(Texture2D texture)
        {
            if (texture) texture.hideFlags = HideFlags.HideAndDontSave;
        }

        public static void PreparePersistentSprite(Sprite sprite)
        {
            if (sprite) sprite.hideFlags = HideFlags.HideAndDontSave;
        }

        public static DecodedAttackSound LoadSound(string fileName, float volume, string characterKey, float timeoutSeconds = 10f) => null;

        public static DecodedAttackSound[] LoadChant(string filePrefix, int lines, string characterKey)
        {
            var clips = new DecodedAttackSound[lines];
            for (int i = 0; i < lines; i++) clips[i] = LoadSound(filePrefix + (i + 1) + ".mp3", 1f, characterKey);
            return clips;
        }

        public static DecodedAttackSound MakeLoopable(DecodedAttackSound clip, float loopStart, float loopEnd, float crossfade) => clip;

        public static DecodedAttackSound PickVoice(params DecodedAttackSound[] candidates)
        {
            var loaded = Array.FindAll(candidates ?? new DecodedAttackSound[0], c => c != null);
            return loaded.Length == 0 ? null : loaded[UnityEngine.Random.Range(0, loaded.Length)];
        }

        public static NativePcmPlayer.PlaybackHandle PlayAttackSound(DecodedAttackSound clip, Vector3 position, float volume = 1f,
            float repeatInterval = 0f, string attackerKey = null, bool announce = false, bool spatial = false, bool? domain = null) => null;
    }

    public static partial class NativePcmPlayer
    {
        public partial class PlaybackHandle
        {
            public void RequestStop() { }
        }
    }

    public static partial class JujutsuSfxAssets
    {
        public static void PlayHeavyWhoosh(Vector3 position, float volume) { }
        public static void PlayLightWhoosh(Vector3 position, float volume) { }
        public static void PlaySlash(Vector3 position, float volume) { }
        public static void PlaySlashVariant(int variant, Vector3 position, float volume) { }
        public static void PlayLowThud(Vector3 position, float volume = 1f, bool deep = false) { }
        public static void PlayMeleeLight(Vector3 position) { }
        public static void PlayMeleeHeavy(Vector3 position) { }
    }

    public static partial class DomainMusic
    {
        public const float ThemeVolume = 0.6f;
        private static IDomainClosable holder;

        public static bool Open(IDomainClosable owner, Vector3 centre, float radius)
        {
            if (holder is UnityEngine.Object gone && !gone) holder = null;
            if (holder != null && holder != owner) return false;
            holder = owner;
            return true;
        }

        public static void PlayTheme(GojoAssets.DecodedAttackSound theme, float volume) { }

        public static void KeepTheme(GojoAssets.DecodedAttackSound theme, float volume) { }

        public static void Stop(IDomainClosable owner)
        {
            if (holder == owner) holder = null;
        }
    }
}
