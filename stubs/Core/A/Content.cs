// Stand-in for the shared core's content side: asset folders, the shared content pack, the character roster, the vessel character, the expansion and clone clean-up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    public static partial class JujutsuAssetPaths
    {
        private static readonly List<string> roots = new List<string>();

        public static void AddPlugin(string pluginDirectory)
        {
            if (!string.IsNullOrEmpty(pluginDirectory) && !roots.Contains(pluginDirectory)) roots.Add(pluginDirectory);
        }

        public static string Find(params string[] relativeParts)
        {
            string relative = Path.Combine(relativeParts);
            foreach (string root in roots)
            {
                string path = Path.Combine(root, relative);
                if (File.Exists(path)) return path;
            }
            return null;
        }
    }

    public static partial class JujutsuContentPack
    {
        public static readonly List<GameObject> BodyPrefabs = new List<GameObject>();
        public static readonly List<GameObject> MasterPrefabs = new List<GameObject>();
        public static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        public static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();
        public static readonly List<SurvivorDef> SurvivorDefs = new List<SurvivorDef>();
        public static readonly List<Type> EntityStates = new List<Type>();
        public static readonly List<ExpansionDef> Expansions = new List<ExpansionDef>();

        public partial class Provider : IContentPackProvider
        {
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                yield break;
            }

            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                ContentPack pack = args.output;
                pack.bodyPrefabs.Add(BodyPrefabs.ToArray());
                pack.masterPrefabs.Add(MasterPrefabs.ToArray());
                pack.skillDefs.Add(SkillDefs.ToArray());
                pack.skillFamilies.Add(SkillFamilies.ToArray());
                pack.survivorDefs.Add(SurvivorDefs.ToArray());
                pack.entityStateTypes.Add(EntityStates.ToArray());
                pack.expansionDefs.Add(Expansions.ToArray());
                yield break;
            }

            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            {
                yield break;
            }
        }
    }

    public partial class JujutsuCharacter
    {
        public string Key { get; set; }
        public string BodyPrefix { get; set; }
        public int MenuOrder { get; set; }
        public Func<string> Guide { get; set; }
        public SurvivorDef Survivor { get; set; }
        public Color EnergyColour { get; set; }
        public Func<GojoAssets.DecodedAttackSound> SpawnLine { get; set; }
        public bool ThrowsBlackFlash { get; set; }
    }

    public static partial class JujutsuCharacters
    {
        private static readonly List<JujutsuCharacter> roster = new List<JujutsuCharacter>();

        public static void Register(JujutsuCharacter character) => roster.Add(character);

        public static JujutsuCharacter For(string key) => roster.Find(c => c.Key == key);

        public static JujutsuCharacter ForBody(CharacterBody body) =>
            body ? roster.Find(c => !string.IsNullOrEmpty(c.BodyPrefix) && body.name.StartsWith(c.BodyPrefix, StringComparison.Ordinal)) : null;
    }

    /// <summary>The core's vessel character, plain: a survivor on the game's Merc body with no skills of its own.</summary>
    public static partial class YujiSurvivor
    {
        public static void Initialize()
        {
            GameObject body = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MercBody"), "YujiBody", true);
            body.GetComponent<CharacterBody>().baseNameToken = "Yuji";
            SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = survivor.cachedName = "Yuji";
            survivor.bodyPrefab = body;
            JujutsuContentPack.BodyPrefabs.Add(body);
            JujutsuContentPack.SurvivorDefs.Add(survivor);
            JujutsuCharacters.Register(new JujutsuCharacter { Key = "Yuji", BodyPrefix = "YujiBody", Survivor = survivor });
        }
    }

    public static partial class JujutsuExpansion
    {
        public static readonly ExpansionDef Def = Create();

        public static bool Enabled => Run.instance && Run.instance.IsExpansionEnabled(Def);

        private static ExpansionDef Create()
        {
            ExpansionDef def = ScriptableObject.CreateInstance<ExpansionDef>();
            def.name = "JujutsuExpansion";
            return def;
        }
    }

    public static partial class InheritedSkins
    {
        public static void DropForeignSkillSlots(GameObject bodyPrefab)
        {
            foreach (GenericSkill slot in bodyPrefab.GetComponents<GenericSkill>())
                UnityEngine.Object.DestroyImmediate(slot);
        }
    }
}
