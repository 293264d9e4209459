// Stand-in for the MonoMod On.RoR2.SkillLocator hook: handlers chain around the locator's own ApplyAmmoPack.
using System.Collections.Generic;

namespace On.RoR2
{
    public static partial class SkillLocator
    {
        public delegate void orig_ApplyAmmoPack(global::RoR2.SkillLocator self);
        public delegate void hook_ApplyAmmoPack(orig_ApplyAmmoPack orig, global::RoR2.SkillLocator self);

        static readonly List<hook_ApplyAmmoPack> hooks = new List<hook_ApplyAmmoPack>();

        public static event hook_ApplyAmmoPack ApplyAmmoPack
        {
            add => hooks.Add(value);
            remove => hooks.Remove(value);
        }

        internal static void Run(global::RoR2.SkillLocator self, orig_ApplyAmmoPack orig)
        {
            foreach (hook_ApplyAmmoPack hook in hooks.ToArray())
            {
                orig_ApplyAmmoPack inner = orig;
                orig = s => hook(inner, s);
            }
            orig(self);
        }
    }
}
