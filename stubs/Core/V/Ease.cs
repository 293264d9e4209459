// Stand-in for the shared core's easing maths and per-frame tween runner (real curves; the runner ticks once a frame).
using System;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    public static partial class JujutsuEase
    {
        public static float InQuad(float t) => t * t;
        public static float InCubic(float t) => t * t * t;
        public static float OutCubic(float t) => 1f - Mathf.Pow(1f - t, 3f);
        public static float OutQuint(float t) => 1f - Mathf.Pow(1f - t, 5f);
        public static float OutExpo(float t) => t >= 1f ? 1f : 1f - Mathf.Pow(2f, -10f * t);
        public static float InOut(float t) => t < 0.5f ? 2f * t * t : 1f - Mathf.Pow(-2f * t + 2f, 2f) / 2f;

        public static float OutBack(float t, float overshoot)
        {
            float u = t - 1f;
            return 1f + (overshoot + 1f) * u * u * u + overshoot * u * u;
        }

        public static float Window(float t, float start, float end) => Mathf.Clamp01((t - start) / (end - start));

        public static float Snap(float t, float hold) => t <= hold ? 1f : 1f - Mathf.Clamp01((t - hold) / (1f - hold));

        public static float FlickerScaled(float time, float floor, float rate)
        {
            float noise = 0.5f + 0.25f * (Mathf.Sin(time * rate) + Mathf.Sin(time * rate * 1.73f + 1.3f));
            return Mathf.Lerp(floor, 1f, noise);
        }

        public static AnimationCurve Curve(Func<float, float> f, int samples)
        {
            var keys = new Keyframe[samples + 1];
            for (int i = 0; i <= samples; i++) keys[i] = new Keyframe(i / (float)samples, f(i / (float)samples));
            return new AnimationCurve(keys);
        }
    }

    public static partial class JujutsuFxSequence
    {
        public partial class Sequence : MonoBehaviour
        {
            internal float seconds;
            private float age;
            private Action<float> tick;

            public void While(Action<float> onTick) => tick = onTick;

            private void Update()
            {
                age += Time.deltaTime;
                float t = seconds > 0f ? Mathf.Clamp01(age / seconds) : 1f;
                tick?.Invoke(t);
                if (t >= 1f) Destroy(gameObject);
            }
        }

        public static Sequence Run(float seconds)
        {
            var sequence = new GameObject("JujutsuFxSequence").AddComponent<Sequence>();
            sequence.seconds = seconds;
            return sequence;
        }
    }
}
