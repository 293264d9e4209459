// Stand-in for the MonoMod On.RoR2.CharacterBody hooks: handlers chain around the body's own RecalculateStats.
using System.Collections.Generic;

namespace On.RoR2
{
    public static partial class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);

        static readonly List<hook_RecalculateStats> hooks = new List<hook_RecalculateStats>();

        public static event hook_RecalculateStats RecalculateStats
        {
            add => hooks.Add(value);
            remove => hooks.Remove(value);
        }

        internal static void Run(global::RoR2.CharacterBody self, orig_RecalculateStats orig)
        {
            foreach (hook_RecalculateStats hook in hooks.ToArray())
            {
                orig_RecalculateStats inner = orig;
                orig = s => hook(inner, s);
            }
            orig(self);
        }
    }
}
