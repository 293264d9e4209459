// Stand-in for the shared core's imported-model helpers: cloth chains, foot planting, ragdoll, texture loading and audits (plain objects).
using System;
using System.IO;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    public partial class JujutsuClothChains : MonoBehaviour
    {
        public partial class Lattice
        {
            public string Pattern, HungSides;
            public float Stiffness;
            public bool Always;
            public Capsule[] Capsules;
        }

        public partial class Capsule
        {
            public Capsule(string fromBone, string toBone, float radius) { }
        }

        public static JujutsuClothChains Attach(GameObject root, Transform[] skeleton, Lattice lattice, string label)
        {
            var pattern = new Regex(lattice.Pattern);
            if (!Array.Exists(skeleton, bone => bone && pattern.IsMatch(bone.name))) return null;
            return root.AddComponent<JujutsuClothChains>();
        }

        public void WornWith(GameObject outfitGroup) { }
    }

    public partial class JujutsuFootPlanting : MonoBehaviour { }

    public partial class JujutsuRagdoll : MonoBehaviour { }

    public static partial class JujutsuImportedMaterials
    {
        public static void Remember(CharacterModel model, CharacterModel.RendererInfo[] rendererInfos) { }
    }

    public static partial class TextureAudit
    {
        public static void Record(string directory, string textureName, bool exists) { }
    }

    public static partial class JujutsuTextures
    {
        public static Texture2D Load(string path, string textureName, TextureWrapMode wrap, bool generateMipMaps = false, Action<Texture2D> onLoaded = null)
        {
            if (!File.Exists(path)) return null;
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, generateMipMaps) { name = textureName, wrapMode = wrap };
            if (!texture.LoadImage(File.ReadAllBytes(path))) return null;
            onLoaded?.Invoke(texture);
            return texture;
        }

        public static void EnsureLoaded(Texture2D texture) { }

        public static float MaskedShare(Texture2D texture) => 0f;
    }

    public static partial class RuntimeShrineModel
    {
        public static bool TryBuild(Transform stand, out float modelHeight)
        {
            modelHeight = 0f;
            return false;
        }

        public static void ReportPlacement(Transform stand, Transform root, Vector3 centre, float drop)
        {
            Plugin.Log?.LogInfo($"shrine model: placed stand={stand.position} root={root.position} centre={centre} drop={drop:0.00}");
        }
    }
}
