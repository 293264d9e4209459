// Stand-in for the shared core's incantations: the chant timeline, the vow lock after a broken chant, and technique ids.
using System.Collections.Generic;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    public enum GojoTechnique { Cleave }

    public partial class GojoChant
    {
        private const float CaptionSeconds = 1.6f;
        private const float BrokenLockSeconds = 10f;
        private readonly float[] lineTimes;
        private readonly GojoAssets.DecodedAttackSound[] lineClips;
        private readonly string[] lineText;
        private readonly Color colour;
        private readonly float bindAt, sealAt;
        private int lineCount, spoken;
        private bool stopped;

        public GojoChant(float[] lineTimes, GojoAssets.DecodedAttackSound[] lineClips, string[] lineText, Color colour, float bindAt, float sealAt)
        {
            this.lineTimes = lineTimes;
            this.lineClips = lineClips;
            this.lineText = lineText;
            this.colour = colour;
            this.bindAt = bindAt;
            this.sealAt = sealAt;
            lineCount = lineTimes.Length;
        }

        public void Advance(CharacterBody body, Vector3 position, float age)
        {
            for (int due = LinesDueBy(age); spoken < due; spoken++)
            {
                string text = lineText != null && spoken < lineText.Length ? lineText[spoken] : string.Empty;
                if (lineClips != null && spoken < lineClips.Length && lineClips[spoken] != null) GojoAssets.PlayAttackSound(lineClips[spoken], position);
                GojoChantCaption.Show(body, text, colour, CaptionSeconds);
                Plugin.Log?.LogInfo($"chant: line {spoken + 1}/{lineTimes.Length} \"{text}\" at {age:0.00}s");
            }
        }

        public int LinesDueBy(float age)
        {
            int due = 0;
            while (due < lineCount && lineTimes[due] <= age) due++;
            return due;
        }

        public void StopAfter(int lines)
        {
            lineCount = Mathf.Clamp(lines, 0, lineCount);
            stopped = true;
        }

        public bool IsBound(float age) => !stopped && age >= bindAt;

        public bool IsSealed(float age) => !stopped && age >= sealAt;

        public void Cut(CharacterBody body)
        {
            GojoChantCaption.Dismiss(body);
        }

        public static string Name(GojoTechnique technique) => technique.ToString().ToLowerInvariant();

        public static void ShowVowSealed(Vector3 position, Color colour, float seconds)
        {
            Plugin.Log?.LogInfo($"chant: vow sealed at {position}");
        }

        public static void Broke(CharacterBody body, GojoTechnique technique)
        {
            if (!body) return;
            GojoChantVow vow = GojoChantVow.Of(body);
            if (!vow) vow = body.gameObject.AddComponent<GojoChantVow>();
            vow.Lock(technique, BrokenLockSeconds);
            Plugin.Log?.LogInfo($"chant: {Name(technique)} broken, locked for {BrokenLockSeconds:0}s");
        }
    }

    public partial class GojoChantVow : MonoBehaviour
    {
        private readonly Dictionary<GojoTechnique, float> lockedUntil = new Dictionary<GojoTechnique, float>();

        public static GojoChantVow Of(CharacterBody body) => body ? body.GetComponent<GojoChantVow>() : null;

        public float LockedFor(GojoTechnique technique)
        {
            return lockedUntil.TryGetValue(technique, out float until) ? Mathf.Max(0f, until - Time.time) : 0f;
        }

        internal void Lock(GojoTechnique technique, float seconds)
        {
            lockedUntil[technique] = Time.time + seconds;
        }
    }
}
