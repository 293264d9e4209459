// Stand-in for the MonoMod On.RoR2.UI.HUD hook: handlers chain around the HUD's own Awake.
using System.Collections.Generic;

namespace On.RoR2.UI
{
    public static partial class HUD
    {
        public delegate void orig_Awake(global::RoR2.UI.HUD self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.HUD self);

        static readonly List<hook_Awake> hooks = new List<hook_Awake>();

        public static event hook_Awake Awake
        {
            add => hooks.Add(value);
            remove => hooks.Remove(value);
        }

        internal static void Run(global::RoR2.UI.HUD self, orig_Awake orig)
        {
            foreach (hook_Awake hook in hooks.ToArray())
            {
                orig_Awake inner = orig;
                orig = s => hook(inner, s);
            }
            orig(self);
        }
    }
}
