// Stand-in for the shared core's plug-in: its BepInEx entry point, the add-on contract and the guarded start-up runner.
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using RoR2.ContentManagement;

namespace GojoSatoruMod
{
    [BepInPlugin(Guid, "Satoru Gojo", Version)]
    public partial class Plugin : BaseUnityPlugin
    {
        public const string Guid = "dev.draralix.satorugojo";
        public const string Version = "1.4.4";

        public static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;
            JujutsuConfig.Bind(Config);
            JujutsuContentPack.Expansions.Add(JujutsuExpansion.Def);
            ContentManager.collectContentPackProviders += add => add(new JujutsuContentPack.Provider());
            JujutsuStartup.Survivor("Yuji", YujiSurvivor.Initialize);
            // An ammo pack also refills what the characters keep outside their skill stocks.
            On.RoR2.SkillLocator.ApplyAmmoPack += (orig, self) =>
            {
                orig(self);
                foreach (IJujutsuAmmoPackRefill refill in self.GetComponents<IJujutsuAmmoPackRefill>()) refill.RefillFromAmmoPack();
            };
        }
    }

    public static partial class JujutsuCoreContract
    {
        public const int Contract = 1;

        public static bool Accepts(int contract, string addonVersion, string addonName, string builtVersion, ManualLogSource log)
        {
            if (contract != Contract)
            {
                log.LogError($"core: refused {addonName} {addonVersion} (built {builtVersion}): contract {contract}, core {Plugin.Version} speaks {Contract}");
                return false;
            }
            log.LogInfo($"core: accepted {addonName} {addonVersion} contract={contract} core={Plugin.Version}");
            return true;
        }
    }

    public static partial class JujutsuStartup
    {
        private static readonly List<string> failures = new List<string>();
        private static BaseUnityPlugin host;

        public static int FailureMark() => failures.Count;

        public static void UseHost(BaseUnityPlugin plugin) => host = plugin;

        public static void Step(string label, Action step)
        {
            try { step(); Plugin.Log?.LogInfo($"start-up: {label} loaded"); }
            catch (Exception e) { Fail(label, e); }
        }

        public static void Step(string label, Func<IEnumerator> coroutine)
        {
            IEnumerator guarded = Guard(label, coroutine);
            if (host) host.StartCoroutine(guarded);
            else while (guarded.MoveNext()) { }
        }

        public static void Survivor(string name, Action init) => Step("survivor " + name, init);

        public static void Loaded(string pluginName, string version, int failuresBefore, ManualLogSource log)
        {
            int failed = failures.Count - failuresBefore;
            if (failed == 0) log.LogInfo($"{pluginName} {version} loaded");
            else log.LogWarning($"{pluginName} {version} loaded with {failed} failed step(s): {string.Join(", ", failures.GetRange(failuresBefore, failed))}");
        }

        private static IEnumerator Guard(string label, Func<IEnumerator> coroutine)
        {
            IEnumerator inner;
            try { inner = coroutine(); }
            catch (Exception e) { Fail(label, e); yield break; }
            while (true)
            {
                try { if (!inner.MoveNext()) { Plugin.Log?.LogInfo($"start-up: {label} loaded"); yield break; } }
                catch (Exception e) { Fail(label, e); yield break; }
                yield return inner.Current;
            }
        }

        private static void Fail(string label, Exception e)
        {
            failures.Add(label);
            Plugin.Log?.LogError($"start-up: step '{label}' failed: {e}");
        }
    }
}
