// Stand-in for RoR2's model side: ModelLocator, CharacterModel, ModelSkinController, SkinDef / SkinDefParams (applied by child paths).
using System.Collections;
using System.Collections.Generic;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public partial class CharacterModel : MonoBehaviour
    {
        public partial struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public partial struct LightInfo { }

        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public SkinnedMeshRenderer mainSkinnedMeshRenderer;
        public bool materialsDirty, forceUpdate;

        public CharacterBody body => GetComponentInParent<CharacterBody>();
    }

    public partial class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;
        public CharacterModel characterModel;
        public Animator animator;

        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }

        /// <summary>
        /// Applies the skin at once and ignores unloadType; the game loads the skin's assets over
        /// frames before applying it.
        /// </summary>
        public IEnumerator ApplySkinAsync(int skinIndex, AsyncReferenceHandleUnloadType unloadType)
        {
            ApplySkin(skinIndex);
            yield break;
        }
    }

    public partial class UnlockableDef : ScriptableObject
    {
    }

    public partial class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public SkinDefParams skinDefParams;
        List<(int[] path, CharacterModel.RendererInfo info)> bakedRenderers;
        List<(int[] path, bool active)> bakedActivations;

        public void Bake()
        {
            bakedRenderers = new List<(int[], CharacterModel.RendererInfo)>();
            bakedActivations = new List<(int[], bool)>();
            if (!rootObject || !skinDefParams) return;
            foreach (CharacterModel.RendererInfo info in skinDefParams.rendererInfos ?? new CharacterModel.RendererInfo[0])
                if (info.renderer) bakedRenderers.Add((PathOf(info.renderer.transform), info));
            foreach (SkinDefParams.GameObjectActivation activation in skinDefParams.gameObjectActivations ?? new SkinDefParams.GameObjectActivation[0])
                if (activation.gameObject) bakedActivations.Add((PathOf(activation.gameObject.transform), activation.shouldActivate));
        }

        /// <summary>
        /// Only game object activations and renderer infos are applied; mesh, light, ghost and
        /// minion replacements in the params are ignored, though the game applies them too.
        /// </summary>
        public void Apply(GameObject modelObject)
        {
            if (bakedRenderers == null) Bake();
            foreach (var (path, active) in bakedActivations)
                At(modelObject.transform, path)?.gameObject.SetActive(active);
            if (bakedRenderers.Count == 0) return;
            CharacterModel model = modelObject.GetComponent<CharacterModel>();
            if (!model) return;
            var infos = new List<CharacterModel.RendererInfo>();
            foreach (var (path, info) in bakedRenderers)
            {
                CharacterModel.RendererInfo copy = info;
                Transform found = At(modelObject.transform, path);
                copy.renderer = found ? found.GetComponent<Renderer>() : null;
                if (copy.renderer) infos.Add(copy);
            }
            model.baseRendererInfos = infos.ToArray();
            model.materialsDirty = true;
        }

        int[] PathOf(Transform t)
        {
            var path = new List<int>();
            for (; t && t != rootObject.transform && t.parent; t = t.parent)
            {
                int index = 0;
                while (t.parent.GetChild(index) != t) index++;
                path.Insert(0, index);
            }
            return path.ToArray();
        }

        static Transform At(Transform root, int[] path)
        {
            foreach (int index in path)
            {
                if (!root || index >= root.childCount) return null;
                root = root.GetChild(index);
            }
            return root;
        }
    }

    public partial class SkinDefParams : ScriptableObject
    {
        public partial struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public partial struct MeshReplacement { }
        public partial struct ProjectileGhostReplacement { }
        public partial struct MinionSkinReplacement { }

        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObjectActivation[] gameObjectActivations;
        public MeshReplacement[] meshReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public CharacterModel.LightInfo[] lightReplacements;
    }
}

namespace RoR2.ContentManagement
{
    public enum AsyncReferenceHandleUnloadType { AtNextSceneLoad }
}
