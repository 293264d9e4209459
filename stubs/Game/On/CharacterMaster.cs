// Stand-in for the MonoMod On.RoR2.CharacterMaster hooks: handlers chain around the master's own TryReviveOnBodyDeath; TrueKill handlers are dropped (nothing kills that way).
using System.Collections.Generic;
using UnityEngine;

namespace On.RoR2
{
    public static partial class CharacterMaster
    {
        public delegate bool orig_TryReviveOnBodyDeath(global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public delegate bool hook_TryReviveOnBodyDeath(orig_TryReviveOnBodyDeath orig, global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public delegate void orig_TrueKill_GameObject_GameObject_DamageTypeCombo(global::RoR2.CharacterMaster self, GameObject killerOverride, GameObject inflictorOverride, global::RoR2.DamageTypeCombo damageTypeOverride);
        public delegate void hook_TrueKill_GameObject_GameObject_DamageTypeCombo(orig_TrueKill_GameObject_GameObject_DamageTypeCombo orig, global::RoR2.CharacterMaster self, GameObject killerOverride, GameObject inflictorOverride, global::RoR2.DamageTypeCombo damageTypeOverride);

        static readonly List<hook_TryReviveOnBodyDeath> reviveHooks = new List<hook_TryReviveOnBodyDeath>();

        public static event hook_TryReviveOnBodyDeath TryReviveOnBodyDeath
        {
            add => reviveHooks.Add(value);
            remove => reviveHooks.Remove(value);
        }

        public static event hook_TrueKill_GameObject_GameObject_DamageTypeCombo TrueKill_GameObject_GameObject_DamageTypeCombo
        {
            // Handlers added to this event are discarded and never run in this stub, whereas the
            // MonoMod hook detours CharacterMaster.TrueKill.
            add { }
            remove { }
        }

        internal static bool RunTryRevive(global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body, orig_TryReviveOnBodyDeath orig)
        {
            foreach (hook_TryReviveOnBodyDeath hook in reviveHooks.ToArray())
            {
                orig_TryReviveOnBodyDeath inner = orig;
                orig = (s, b) => hook(inner, s, b);
            }
            return orig(self, body);
        }
    }
}
