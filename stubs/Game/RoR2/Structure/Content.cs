// Stand-in for RoR2.ContentManagement (content packs, providers, ContentManager.Load) and the catalogs it fills: bodies, survivors, expansions.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public partial class NamedAssetCollection<T> : List<T>
    {
        public void Add(T[] assets) => AddRange(assets);
    }

    public partial class ContentPack
    {
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public NamedAssetCollection<ExpansionDef> expansionDefs = new NamedAssetCollection<ExpansionDef>();
    }

    public partial class LoadStaticContentAsyncArgs { }
    public partial class GetContentPackAsyncArgs { public ContentPack output = new ContentPack(); }
    public partial class FinalizeAsyncArgs { }

    public interface IContentPackProvider
    {
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public static partial class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        public static void Load()
        {
            var providers = new List<IContentPackProvider>();
            BodyCatalog.bodyPrefabs.Clear();
            SurvivorCatalog.survivorDefs.Clear();
            collectContentPackProviders?.Invoke(providers.Add);
            // Each provider runs all three steps before the next provider starts, and each
            // coroutine is stepped to its end at once; the game runs each step for every provider
            // in turn, across frames.
            foreach (IContentPackProvider provider in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Step(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                Step(provider.GenerateContentPackAsync(args));
                Step(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                foreach (GameObject body in args.output.bodyPrefabs) BodyCatalog.Add(body);
                SurvivorCatalog.survivorDefs.AddRange(args.output.survivorDefs);
                // An expansion with no enabled choice gets a bare RuleChoiceDef here; the game
                // builds these choices in its rule catalog.
                foreach (ExpansionDef expansion in args.output.expansionDefs) expansion.enabledChoice ??= new RuleChoiceDef();
            }
        }

        static void Step(IEnumerator routine)
        {
            while (routine != null && routine.MoveNext())
                if (routine.Current is IEnumerator inner) Step(inner);
        }
    }
}

namespace RoR2.ExpansionManagement
{
    public partial class ExpansionDef : ScriptableObject
    {
        public string nameToken, descriptionToken;
        public Sprite iconSprite, disabledIconSprite;
        public RuleChoiceDef enabledChoice;
    }
}

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public partial class RuleChoiceDef { }

    public static partial class BodyCatalog
    {
        internal static readonly List<GameObject> bodyPrefabs = new List<GameObject>();

        public static int bodyCount => bodyPrefabs.Count;

        internal static void Add(GameObject prefab)
        {
            if (bodyPrefabs.Contains(prefab)) return;
            prefab.GetComponent<CharacterBody>().bodyIndex = (BodyIndex)bodyPrefabs.Count;
            bodyPrefabs.Add(prefab);
        }

        public static BodyIndex FindBodyIndex(GameObject bodyObject) =>
            bodyObject && bodyObject.GetComponent<CharacterBody>() ? bodyObject.GetComponent<CharacterBody>().bodyIndex : BodyIndex.None;

        public static BodyIndex FindBodyIndex(string bodyName) =>
            (BodyIndex)bodyPrefabs.FindIndex(prefab => prefab && prefab.name == bodyName);
    }

    public partial class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken, cachedName;
        public float desiredSortPosition;
    }

    public static partial class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();

        public static SurvivorDef FindSurvivorDef(string survivorName) => survivorDefs.Find(def => def.cachedName == survivorName);
    }

    public static partial class ViewablesCatalog
    {
        public partial class Node
        {
            public Node(string name, bool isFolder, Node parent = null) { }
        }
    }
}
