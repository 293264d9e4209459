// Stand-in for the shared core's one-shot FX presets: motes, impacts, debris, lights, scorch, screen, shake, hit-stop, scale (nothing drawn).
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    public enum JujutsuMoteKind
    {
        Spark, Heat, Shatter, Haze, Blue, Crimson, Gather, Recoil, Magical, Fire, Ember, Curse, Ground,
        Trail, Speed, Rush, Rise, Decay, Microburst, Dust, Smoke, Float
    }

    public static partial class JujutsuMotes
    {
        public static void Burst(Vector3 position, Vector3 direction, Color colour, float size, JujutsuMoteKind kind = default, int trailCount = 0) { }

        public static ParticleSystem Attach(Transform parent, Color colour, float size, JujutsuMoteKind kind = default)
        {
            var motes = new GameObject("JujutsuMotes");
            motes.transform.SetParent(parent, false);
            return motes.AddComponent<ParticleSystem>();
        }

        public static void Stop(ParticleSystem system)
        {
            if (system) Object.Destroy(system.gameObject);
        }
    }

    public static partial class JujutsuImpact
    {
        public static void Strike(Vector3 position, Vector3 direction, Color colour, float radius, float weight, bool cut = true, bool blastRing = true) { }
        public static void Cut(Vector3 position, Vector3 direction, Color colour, float length, float weight) { }
        public static void Detonate(Vector3 position, Color colour, float radius, float weight, bool cut, bool blastRing) { }
        public static void Surface(Vector3 position, Vector3 normal, float size, bool cracks = false) { }
    }

    public static partial class JujutsuFxDebris
    {
        public static void Throw(Vector3 position, Vector3 direction, Color colour, float size, int count, float gravity, float glow) { }
    }

    public static partial class JujutsuFxHitStop
    {
        public static void Hold(CharacterBody body, float seconds, bool freezeCamera = true) { }
    }

    public static partial class JujutsuFxLights
    {
        public static void Borrow(Vector3 position, Color colour, float intensity, float range, float seconds) { }

        public static Light TryAdd(GameObject host, Color colour, float intensity, float range, bool blast = false)
        {
            var light = host.AddComponent<Light>();
            light.intensity = intensity;
            light.range = range;
            return light;
        }
    }

    public static partial class JujutsuFxScorch
    {
        public static void Mark(Vector3 position, Color colour, float radius, float seconds, bool lasting = false) { }
    }

    public static partial class JujutsuFxScreen
    {
        private static int tickets;

        public static void Flash(Color colour, float seconds) { }
        public static int Vignette(Color colour, float seconds, float strength) => ++tickets;
        public static void RefreshVignette(int ticket, float seconds) { }
        public static void ReleaseVignette(int ticket) { }
    }

    public static partial class JujutsuFxShake
    {
        public static void Detonation(Vector3 position, float radius) { }
        public static void Domain(Vector3 position, float radius) { }
        public static void Directional(Vector3 position, Vector3 direction, float weight) { }
        public static void Tier(Vector3 position, float weight) { }
    }

    public static partial class JujutsuFxScale
    {
        public static float Of(CharacterBody body, float baseSize) => baseSize;
        public static float Weight(float damageCoefficient) => Mathf.Clamp(damageCoefficient * 0.2f, 0.1f, 2f);
        public static Vector3 Core(CharacterBody body) => body.corePosition;
    }
}
