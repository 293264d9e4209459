/*
 * Registers a second playable character on top of a shared jujutsu core library, all from Awake.
 * It first asks JujutsuCoreContract whether this plugin's name and version are accepted and stops
 * without registering anything if not. It then takes a failure mark, hands itself to
 * JujutsuStartup as host and adds its own folder to the asset search paths. Next it runs a fixed
 * sequence of labelled steps: hit sync keys, text, assets, sounds, the survivor, the vow and the
 * forms. Finally it reports completion together with that mark.
 */
using BepInEx;
using R2API.Utils;
using GojoSatoruMod.Content;

namespace GojoSatoruMod.Sukuna
{
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("dev.draralix.satorugojo", "1.4.3")]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class SukunaPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "dev.draralix.ryomensukuna";
        public const string PluginVersion = "1.4.4";
        public const string PluginName = "Ryomen Sukuna";

        private void Awake()
        {
            // When Accepts returns false, Awake leaves before the host, the asset path or any step
            // is set up, so none of the content below exists in that session.
            if (!JujutsuCoreContract.Accepts(1, PluginVersion, PluginName, PluginVersion, Logger))
                return;
            // The mark is taken before the first step and passed to Loaded at the end, so that
            // call sees the state from before this plugin's steps ran.
            int failures = JujutsuStartup.FailureMark();
            JujutsuStartup.UseHost(this);
            JujutsuAssetPaths.AddPlugin(System.IO.Path.GetDirectoryName(Info.Location));
            // Each of these three lines registers a string key, a float and a landing callback
            // taken from a state class.
            JujutsuStartup.Step("Sukuna's parting blade", () => Components.JujutsuHitSync.Register("sukuna-step-cleave", 45f, States.SukunaReverseCursedTechniqueState.LandCleave));
            JujutsuStartup.Step("Sukuna's world cut", () => Components.JujutsuHitSync.Register("sukuna-world-cut", 12f, States.SukunaWorldCutState.LandCut));
            JujutsuStartup.Step("Sukuna's world split", () => Components.JujutsuHitSync.Register("sukuna-world-split", 12f, States.SukunaWorldSplitState.LandSplit));
            JujutsuStartup.Step("Sukuna's text", SukunaLanguage.Register);
            JujutsuStartup.Step("Sukuna's assets", SukunaAssets.Initialize);
            JujutsuStartup.Step("Sukuna's sounds", SukunaAssets.LoadAttackSounds);
            JujutsuStartup.Survivor("Sukuna", SukunaSurvivor.Initialize);
            JujutsuStartup.Step("Sukuna's vessel vow", Components.SukunaVesselVow.Initialize);
            JujutsuStartup.Step("Sukuna's two bodies", Components.SukunaForm.Initialize);
            JujutsuStartup.Loaded(PluginName, PluginVersion, failures, Logger);
        }
    }
}
