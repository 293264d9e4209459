/*
 * Builds a skinned replacement character model from a custom binary file and installs it under a
 * RoR2 CharacterModel, rolling the scene back if any step throws. Apply loads and validates the
 * file once through LoadModel (cached, and mirrored when the basis asks), finds a material to
 * clone, then builds a bone hierarchy, six outfit group objects and one SkinnedMeshRenderer per
 * mesh part under its outfit group. The new renderer list replaces the model's base list, helper
 * components go on the new root, and one SkinDef per outfit with geometry switches the groups on
 * and off. Textures and skin icons are cached statically, and a texture's alpha verdict, delivered
 * by a load callback, switches cutout on for materials made before or after it arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Sukuna.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// All state here is static, so model data, the template material, textures, icons and cutout
    /// verdicts outlive a single Apply and are shared by every prefab it runs on; only materials
    /// and scene objects are made fresh per call.
    /// </summary>
    internal static class SukunaImportedModel
    {
        const string ModelFileName = "sukuna.model";
        const string TextureDirectoryName = "sukuna";
        /// <summary>
        /// Outfit indices 0 to 4 each get a group and may get a skin; a mesh's outfit field may
        /// also be 5, which puts it in the shared group.
        /// </summary>
        const int OutfitCount = 5;
        /// <summary>
        /// The shared group sits one past the last outfit (5), so it never collides with a
        /// selectable outfit index.
        /// </summary>
        const int SharedOutfitIndex = OutfitCount;
        /// <summary>
        /// Six groups: five outfits plus shared. LoadModel rejects any mesh whose outfit index is
        /// outside 0..5, so indexing outfitGroups by it always stays in range.
        /// </summary>
        const int OutfitGroupCount = OutfitCount + 1;
        /// <summary>
        /// Index of the group handed to SukunaHeianArms and SukunaHeianStature; it matches the
        /// "SukunaOutfitKimono" slot in BuildOutfitGroups, so the names there and these indices
        /// must be reordered together.
        /// </summary>
        const int HeianOutfitIndex = 2;
        /// <summary>
        /// Group index 4, "SukunaOutfitSendai", which the haori chain cloth is tied to through
        /// WornWith.
        /// </summary>
        const int SendaiOutfitIndex = 4;
        /// <summary>
        /// Scale passed to SukunaModelBasis.ContainerScale only when the config entry is absent; a
        /// configured value replaces it entirely.
        /// </summary>
        const float NativeModelScale = 1.27f;

        /// <summary>
        /// Only outfit 0 is missing from this list, so in ConfigureSkins the shared group is
        /// switched on by the default skin alone; e.g. picking outfit 3 shows group 3 only, picking
        /// 0 shows groups 0 and 5.
        /// </summary>
        static readonly int[] SelfContainedOutfits = { 1, 2, 3, 4 };  // outfits that hide the shared group
        /// <summary>
        /// Cloth setup handed to JujutsuClothChains.Attach with the built skeleton. Each capsule
        /// pairs two mixamorig bone names with a radius; the arm capsules (0.07 and 0.055) are
        /// thinner than the torso and leg ones (0.155 to 0.18).
        /// </summary>
        static readonly JujutsuClothChains.Lattice HaoriLattice = new JujutsuClothChains.Lattice
        {
            Pattern = "^Haori_(\\d+)_(\\d+)_([HLR])$",
            Stiffness = 28f,
            Always = true,
            HungSides = "H",
            Capsules = new JujutsuClothChains.Capsule[]
            {
                new JujutsuClothChains.Capsule("mixamorig:Hips", "mixamorig:Spine2", 0.17f),
                new JujutsuClothChains.Capsule("mixamorig:Spine2", "mixamorig:Neck", 0.155f),
                new JujutsuClothChains.Capsule("mixamorig:LeftUpLeg", "mixamorig:LeftLeg", 0.18f),
                new JujutsuClothChains.Capsule("mixamorig:RightUpLeg", "mixamorig:RightLeg", 0.18f),
                new JujutsuClothChains.Capsule("mixamorig:LeftArm", "mixamorig:LeftForeArm", 0.07f),
                new JujutsuClothChains.Capsule("mixamorig:LeftForeArm", "mixamorig:LeftHand", 0.055f),
                new JujutsuClothChains.Capsule("mixamorig:RightArm", "mixamorig:RightForeArm", 0.07f),
                new JujutsuClothChains.Capsule("mixamorig:RightForeArm", "mixamorig:RightHand", 0.055f),
            },
        };
        /// <summary>
        /// Decoded textures keyed by file name with ordinal comparison, skin icon textures
        /// included. Missing files are never stored, so each later request checks the disk again.
        /// </summary>
        static readonly Dictionary<string, Texture2D> textureCache = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        /// <summary>
        /// Sprites per icon file name; a destroyed sprite fails the Unity truth test in
        /// LoadSkinIcon and is rebuilt.
        /// </summary>
        static readonly Dictionary<string, Sprite> iconCache = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        // A texture counts as masked when at least 5 % of its pixels are
        // transparent enough. The cutout goes into each waiting material only
        // once the real pixels have decoded.
        static readonly Dictionary<string, List<Material>> cutoutWaiting =
            new Dictionary<string, List<Material>>(StringComparer.Ordinal);
        /// <summary>
        /// Per texture name, the masked verdict once SettleCutout has run; materials created later
        /// for the same texture read it here instead of queuing in cutoutWaiting.
        /// </summary>
        static readonly Dictionary<string, bool> cutoutDecided =
            new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Shader names whose property lists were already logged, so each shader is dumped at most
        /// once while this class is loaded.
        /// </summary>
        static readonly HashSet<string> loggedShaders = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Parsed, validated and possibly mirrored file contents; set only after a complete
        /// successful read, so a missing file or a parse error is tried again on the next Apply.
        /// </summary>
        static ModelData cachedModel;
        /// <summary>
        /// Last template chosen by FindTemplateMaterial; used when a later CharacterModel has no
        /// material on any renderer.
        /// </summary>
        static Material cachedTemplateMaterial;

        /// <summary>
        /// Returns true only when the imported rig, renderers, helpers and skins are all in place.
        /// The early false returns leave the CharacterModel untouched; once importedRoot exists a
        /// thrown exception destroys it, and once the stock renderer list has been captured the
        /// catch puts it back.
        /// </summary>
        internal static bool Apply(GameObject prefab)
        {
            // Declared outside try so the catch can tell how far the build got: a null
            // stockRendererInfos means the CharacterModel's lists were not touched yet.
            GameObject importedRoot = null;
            CharacterModel characterModel = null;
            CharacterModel.RendererInfo[] stockRendererInfos = null;
            SkinnedMeshRenderer stockMainRenderer = null;
            try
            {
                Plugin.Log.LogInfo("model: preparing rig prefab=" + prefab.name);
                // Searched with includeInactive true, so a CharacterModel on an inactive child
                // still counts.
                characterModel = prefab.GetComponentInChildren<CharacterModel>(true);
                if (!characterModel)
                {
                    Plugin.Log.LogWarning("model: CharacterModel missing prefab=" + prefab.name);
                    return false;
                }

                // Both lookups run before either is checked, so FindTemplateMaterial may create
                // and cache a fallback material even when the model data turns out to be missing.
                ModelData modelData = LoadModel();
                Material template = FindTemplateMaterial(characterModel);
                if (modelData == null)
                {
                    Plugin.Log.LogError("model: data load failed prefab=" + prefab.name +
                        " fallback=Mercenary");
                    return false;
                }
                if (!template)
                {
                    Plugin.Log.LogError("model: no safe material template prefab=" + prefab.name +
                        " fallback=Mercenary");
                    return false;
                }
                Plugin.Log.LogInfo("model: data loaded prefab=" + prefab.name +
                    " bones=" + modelData.BoneNames.Length +
                    " meshParts=" + modelData.Meshes.Length);

                // Captured before the imported root exists, so these arrays hold only the stock
                // renderers and lights, which are later handed to GojoModelVisibilityController
                // alongside the imported renderers.
                Renderer[] originalRenderers = characterModel.GetComponentsInChildren<Renderer>(true);
                Light[] originalLights = characterModel.GetComponentsInChildren<Light>(true);
                // Prefers an Animator on the CharacterModel itself, then searches children;
                // ConfigureSkins assigns it to the skin controller only if one was found.
                Animator originalAnimator = characterModel.GetComponent<Animator>()
                    ?? characterModel.GetComponentInChildren<Animator>(true);
                importedRoot = new GameObject("SukunaImportedModel");
                // Same layer as the CharacterModel; BuildSkeleton and BuildOutfitGroups copy it
                // down to every bone and group.
                importedRoot.layer = characterModel.gameObject.layer;

                Transform imported = importedRoot.transform;
                imported.SetParent(characterModel.transform, false);
                imported.localPosition = Vector3.zero;
                // Rotates the container -90 degrees about X relative to the CharacterModel; bones
                // and meshes are all placed in this rotated space.
                imported.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                // Scale is the config value when the entry exists, otherwise 1.27, passed through
                // SukunaModelBasis.ContainerScale together with the transform itself.
                imported.localScale = SukunaModelBasis.ContainerScale(imported,
                    JujutsuConfig.SukunaModelScale != null ? JujutsuConfig.SukunaModelScale.Value : NativeModelScale);

                // Order matters: BuildMeshes takes bind poses from the bones' current world
                // matrices, so the skeleton must already sit in its file rest pose under the
                // rotated, scaled container before meshes are built, and before any animation
                // helper is added.
                Transform[] skeleton = BuildSkeleton(modelData, imported);
                GameObject[] outfitGroups = BuildOutfitGroups(imported);
                List<CharacterModel.RendererInfo> rendererInfos = BuildMeshes(modelData, skeleton,
                    outfitGroups, template, characterModel.gameObject.layer);
                // Nothing on the CharacterModel has been swapped yet, so destroying the new root
                // alone returns the prefab to its stock state.
                if (rendererInfos.Count == 0)
                {
                    UnityEngine.Object.DestroyImmediate(importedRoot);
                    Plugin.Log.LogError("model: no usable renderers prefab=" + prefab.name);
                    return false;
                }

                // Saved before the stock renderers are hidden; from here on the catch block can
                // undo the swap.
                stockRendererInfos = characterModel.baseRendererInfos;
                stockMainRenderer = characterModel.mainSkinnedMeshRenderer;
                // Stock renderers are hidden rather than destroyed, so the rollback can simply
                // re-enable them.
                foreach (CharacterModel.RendererInfo original in characterModel.baseRendererInfos)
                {
                    if (original.renderer)
                    {
                        original.renderer.enabled = false;
                    }
                }

                CharacterModel.RendererInfo[] modelRendererInfos = rendererInfos.ToArray();
                // The same array goes to the CharacterModel, JujutsuImportedMaterials and every
                // SkinDefParams, so all of them list the imported renderers in the same order.
                characterModel.baseRendererInfos = modelRendererInfos;
                JujutsuImportedMaterials.Remember(characterModel, modelRendererInfos);
                // Picks a renderer whose object name contains "body", else the first one.
                characterModel.mainSkinnedMeshRenderer = FindMainRenderer(modelRendererInfos);
                // Both flags are raised after every swap of the renderer list, here and in the
                // rollback.
                characterModel.materialsDirty = true;
                characterModel.forceUpdate = true;

                // Plain renderer array for the visibility controller, in the same order as
                // modelRendererInfos.
                Renderer[] importedRenderers = new Renderer[modelRendererInfos.Length];
                for (int i = 0; i < modelRendererInfos.Length; i++)
                {
                    importedRenderers[i] = modelRendererInfos[i].renderer;
                }

                importedRoot.AddComponent<GojoModelVisibilityController>()
                    .Configure(originalRenderers, importedRenderers, originalLights);
                importedRoot.AddComponent<SukunaMixamoAnimationDriver>()
                    .Configure(modelData.BoneNames, skeleton);
                // True when the file's bone names include the mixamo hips bone; here it only picks
                // the "anim=" word in the success log.
                bool nativeMixamo = Array.IndexOf(modelData.BoneNames, "mixamorig:Hips") >= 0;
                importedRoot.AddComponent<GojoModelAnimator>().Configure(characterModel, modelData.BoneNames, skeleton);
                SukunaHeianArms heianArms = importedRoot.AddComponent<SukunaHeianArms>();
                // With six groups this is always the Kimono group; the length test keeps the index
                // in range if OutfitGroupCount shrinks.
                GameObject heianGroup = outfitGroups.Length > HeianOutfitIndex ? outfitGroups[HeianOutfitIndex] : null;
                heianArms.Configure(modelData.BoneNames, skeleton, heianGroup);
                // Mathf.Abs drops any sign carried by the container's X scale before it reaches
                // the stature helper.
                importedRoot.AddComponent<SukunaHeianStature>()
                    .Configure(heianGroup, Mathf.Abs(imported.localScale.x));
                // Only the Sendai outfit wears the haori as chain cloth.
                JujutsuClothChains chainCloth = JujutsuClothChains.Attach(importedRoot, skeleton,
                    HaoriLattice, "Sukuna/sendai");
                // Attach may return nothing; the Unity truth test then skips tying the cloth to
                // the Sendai group.
                if (chainCloth && outfitGroups.Length > SendaiOutfitIndex)
                {
                    chainCloth.WornWith(outfitGroups[SendaiOutfitIndex]);
                }
                importedRoot.AddComponent<JujutsuFootPlanting>();
                importedRoot.AddComponent<JujutsuRagdoll>();
                importedRoot.AddComponent<SukunaBladeTrail>();
                // Skins are built last, from the finished renderer array and groups; a skin is
                // made only for outfits that own at least one mesh.
                ConfigureSkins(characterModel, originalAnimator, modelRendererInfos, outfitGroups,
                    FindOutfitsWithGeometry(modelData));

                Plugin.Log.LogInfo("model: rig applied prefab=" + prefab.name +
                    " bones=" + modelData.BoneNames.Length +
                    " renderers=" + modelRendererInfos.Length +
                    " meshParts=" + modelData.Meshes.Length +
                    " anim=" + (nativeMixamo ? "native_mixamo" : "retarget"));
                return true;
            }
            catch (Exception exception)
            {
                // A failure after the root was created removes every bone, mesh and helper added
                // so far. Stock renderers already disabled get their list back and are shown again.
                if (importedRoot)
                {
                    // DestroyImmediate rather than Destroy, so the half-built rig is gone before
                    // the method returns.
                    UnityEngine.Object.DestroyImmediate(importedRoot);
                }
                if (stockRendererInfos != null)
                {
                    foreach (CharacterModel.RendererInfo original in stockRendererInfos)
                    {
                        if (original.renderer)
                        {
                            original.renderer.enabled = true;
                        }
                    }
                    // characterModel is set here, because stockRendererInfos is only assigned
                    // after the CharacterModel was found.
                    characterModel.baseRendererInfos = stockRendererInfos;
                    characterModel.mainSkinnedMeshRenderer = stockMainRenderer;
                    characterModel.materialsDirty = true;
                    characterModel.forceUpdate = true;
                }
                Plugin.Log.LogError("model: build failed ex=" + exception);
                return false;
            }
        }

        /// <summary>
        /// Reads the binary file once and caches it. Layout via BinaryReader: 8 magic bytes, Int32
        /// version 2, bone count, then per bone a length-prefixed name, Int32 parent, position (3
        /// floats), rotation (x, y, z, w) and scale (3 floats); then mesh count and per mesh a
        /// name, Int32 outfit, material and texture names, a bool decal flag, vertex records and
        /// Int32 indices. Inconsistent data throws InvalidDataException and a short file throws
        /// EndOfStreamException; both reach Apply's catch.
        /// </summary>
        static ModelData LoadModel()
        {
            if (cachedModel != null)
            {
                return cachedModel;
            }

            // A missing file returns null without caching, so Apply logs the fallback and a later
            // call tries again.
            string resolved = JujutsuAssetPaths.Find("assets", ModelFileName);
            if (!File.Exists(resolved))
            {
                Plugin.Log.LogWarning("model: data file missing path=" + resolved);
                return null;
            }

            using (FileStream stream = File.OpenRead(resolved))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                byte[] expectedMagic = { (byte)'S', (byte)'U', (byte)'K', (byte)'N', (byte)'M', (byte)'D', (byte)'L', (byte)'1' };
                byte[] magic = reader.ReadBytes(expectedMagic.Length);
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing,
                // hence the explicit length test.
                if (magic.Length != expectedMagic.Length)
                {
                    throw new InvalidDataException("Sukuna model header is incomplete.");
                }
                for (int i = 0; i < expectedMagic.Length; i++)
                {
                    if (magic[i] != expectedMagic[i])
                    {
                        throw new InvalidDataException("Sukuna model header is invalid.");
                    }
                }
                // Only version 2 is accepted; any other number fails before counts are read.
                int version = reader.ReadInt32();
                if (version != 2)
                {
                    throw new InvalidDataException("Unsupported Sukuna model version " + version + ".");
                }

                // At least one bone, because BuildMeshes roots every renderer at bone 0 and
                // BuildCompactSkinningData always includes it.
                int boneCount = ReadSafeCount(reader, 1, 1024, "bone");
                ModelData data = new ModelData
                {
                    BoneNames = new string[boneCount],
                    ParentIndices = new int[boneCount],
                    BonePositions = new Vector3[boneCount],
                    BoneRotations = new Quaternion[boneCount],
                    BoneScales = new Vector3[boneCount],
                };
                for (int i = 0; i < boneCount; i++)
                {
                    data.BoneNames[i] = reader.ReadString();
                    data.ParentIndices[i] = reader.ReadInt32();
                    data.BonePositions[i] = ReadVector3(reader);
                    data.BoneRotations[i] = ReadQuaternion(reader);
                    data.BoneScales[i] = ReadVector3(reader);
                    // Parents must come strictly earlier, or be -1 for the container, so bones are
                    // ordered parent-first: BuildSkeleton can parent each bone in one forward pass
                    // and cycles cannot occur. Bone 0 can only have parent -1, since 0 >= 0 fails.
                    if (data.ParentIndices[i] >= i || data.ParentIndices[i] < -1)
                    {
                        throw new InvalidDataException("Sukuna bone " + i + " has an invalid parent.");
                    }
                }

                // One to 128 meshes; each becomes one renderer.
                int meshCount = ReadSafeCount(reader, 1, 128, "mesh");
                data.Meshes = new MeshData[meshCount];
                for (int meshIndex = 0; meshIndex < meshCount; meshIndex++)
                {
                    MeshData meshData = new MeshData
                    {
                        Name = reader.ReadString(),
                        OutfitIndex = reader.ReadInt32(),
                        MaterialName = reader.ReadString(),
                        TextureName = reader.ReadString(),
                        IsDecal = reader.ReadBoolean(),
                    };
                    // The unsigned cast rejects negatives and values above 5 in one comparison: -1
                    // becomes a huge uint and fails.
                    if ((uint)meshData.OutfitIndex >= (uint)OutfitGroupCount)
                    {
                        throw new InvalidDataException("Sukuna mesh " + meshData.Name + " has an invalid outfit.");
                    }

                    // Each vertex record is 64 bytes: position and normal (6 floats), UV (2
                    // floats), four Int32 bone indices and four float weights. The 100000 cap is
                    // above 65535, which is why BuildMeshes may switch to 32-bit indices.
                    int vertexCount = ReadSafeCount(reader, 3, 100000, "vertex");
                    meshData.Vertices = new Vector3[vertexCount];
                    meshData.Normals = new Vector3[vertexCount];
                    meshData.Uvs = new Vector2[vertexCount];
                    meshData.BoneWeights = new BoneWeight[vertexCount];
                    for (int vertexIndex = 0; vertexIndex < vertexCount; vertexIndex++)
                    {
                        Vector3 vertex = ReadVector3(reader);
                        Vector3 normal = ReadVector3(reader);
                        Vector2 uv = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                        BoneWeight boneWeight = new BoneWeight
                        {
                            boneIndex0 = reader.ReadInt32(),
                            boneIndex1 = reader.ReadInt32(),
                            boneIndex2 = reader.ReadInt32(),
                            boneIndex3 = reader.ReadInt32(),
                            weight0 = reader.ReadSingle(),
                            weight1 = reader.ReadSingle(),
                            weight2 = reader.ReadSingle(),
                            weight3 = reader.ReadSingle(),
                        };
                        // Checks position, normal and bone-index ranges; the four weights are
                        // stored as read.
                        ValidateVertex(meshData.Name, vertexIndex, vertex, normal, boneWeight, boneCount);
                        meshData.Vertices[vertexIndex] = vertex;
                        meshData.Normals[vertexIndex] = normal;
                        meshData.Uvs[vertexIndex] = uv;
                        meshData.BoneWeights[vertexIndex] = boneWeight;
                    }

                    // Index count must be a multiple of 3 and every index below vertexCount, so
                    // each triangle refers to existing vertices.
                    int indexCount = ReadSafeCount(reader, 3, 1000000, "index");
                    if (indexCount % 3 != 0)
                    {
                        throw new InvalidDataException("Sukuna mesh " + meshData.Name + " has incomplete triangles.");
                    }
                    meshData.Triangles = new int[indexCount];
                    for (int i = 0; i < indexCount; i++)
                    {
                        int index = reader.ReadInt32();
                        if ((uint)index >= (uint)vertexCount)
                        {
                            throw new InvalidDataException("Sukuna mesh " + meshData.Name + " references a missing vertex.");
                        }
                        meshData.Triangles[i] = index;
                    }

                    data.Meshes[meshIndex] = meshData;
                }

                // Extra bytes after the last mesh only produce a warning; the data read so far is
                // still used.
                if (stream.Position != stream.Length)
                {
                    Plugin.Log.LogWarning("model: trailing bytes count=" + (stream.Length - stream.Position));
                }

                // Mirroring happens once, before caching, so later Apply calls reuse
                // already-mirrored data and never flip it twice.
                MirrorModelData(data);
                cachedModel = data;
                return cachedModel;
            }
        }

        // Flips the model's handedness when the basis asks for it: bones go
        // through the basis mirror, vertices and normals negate X.
        static void MirrorModelData(ModelData modelData)
        {
            // A disabled basis leaves the data untouched; bone scales are not altered either way.
            if (modelData == null || !SukunaModelBasis.Enabled)
            {
                return;
            }

            for (int bone = 0; bone < modelData.BonePositions.Length; bone++)
            {
                modelData.BonePositions[bone] = SukunaModelBasis.MirrorPosition(modelData.BonePositions[bone]);
                modelData.BoneRotations[bone] = SukunaModelBasis.MirrorRotation(modelData.BoneRotations[bone]);
            }

            // Counts vertices only for the log line.
            int vertices = 0;
            foreach (MeshData meshData in modelData.Meshes)
            {
                if (meshData == null)
                {
                    continue;
                }
                if (meshData.Vertices != null)
                {
                    for (int i = 0; i < meshData.Vertices.Length; i++)
                    {
                        // Negating X on both positions and normals keeps each normal pointing out
                        // of the mirrored surface.
                        meshData.Vertices[i].x = -meshData.Vertices[i].x;
                    }
                    vertices += meshData.Vertices.Length;
                }
                if (meshData.Normals != null)
                {
                    for (int i = 0; i < meshData.Normals.Length; i++)
                    {
                        meshData.Normals[i].x = -meshData.Normals[i].x;
                    }
                }
                // A reflection reverses winding, so every face would shade backwards and
                // hide from its front; two indices swap per triangle put it back.
                if (meshData.Triangles != null)
                {
                    // Swaps the second and third index of each triple, so triangle (0, 1, 2)
                    // becomes (0, 2, 1); the i + 2 bound stops before a partial triple.
                    for (int i = 0; i + 2 < meshData.Triangles.Length; i += 3)
                    {
                        int swap = meshData.Triangles[i + 1];
                        meshData.Triangles[i + 1] = meshData.Triangles[i + 2];
                        meshData.Triangles[i + 2] = swap;
                    }
                }
            }

            Plugin.Log.LogInfo("model: handedness fix bones=" + modelData.BoneNames.Length +
                " vertices=" + vertices + " meshParts=" + modelData.Meshes.Length +
                " chain=unreflected");
        }

        /// <summary>
        /// Reads one Int32 count and throws unless minimum &lt;= count &lt;= maximum, so every
        /// array sized from it is bounded before allocation; a negative or huge value from a
        /// corrupt file stops here.
        /// </summary>
        static int ReadSafeCount(BinaryReader reader, int minimum, int maximum, string label)
        {
            int count = reader.ReadInt32();
            if (count < minimum || count > maximum)
            {
                throw new InvalidDataException("Unsafe Sukuna " + label + " count " + count + ".");
            }
            return count;
        }

        static void ValidateVertex(string meshName, int vertexIndex, Vector3 vertex, Vector3 normal,
            BoneWeight weight, int boneCount)
        {
            // Positions must be finite and within 20 units of the origin on each axis; normals
            // only need to be finite, their length is not checked.
            if (!IsFinite(vertex.x) || !IsFinite(vertex.y) || !IsFinite(vertex.z) ||
                Mathf.Abs(vertex.x) > 20.0f || Mathf.Abs(vertex.y) > 20.0f || Mathf.Abs(vertex.z) > 20.0f ||
                !IsFinite(normal.x) || !IsFinite(normal.y) || !IsFinite(normal.z))
            {
                throw new InvalidDataException("Sukuna mesh " + meshName + " has an unsafe vertex " + vertexIndex + ".");
            }
            // All four slots must be valid bone indices even when their weight is zero, which
            // keeps every lookup into localIndexByGlobal in BuildCompactSkinningData in range.
            int[] indices = { weight.boneIndex0, weight.boneIndex1, weight.boneIndex2, weight.boneIndex3 };
            foreach (int index in indices)
            {
                if ((uint)index >= (uint)boneCount)
                {
                    throw new InvalidDataException("Sukuna mesh " + meshName + " references an invalid bone.");
                }
            }
        }

        static bool IsFinite(float value)
        {
            // Rejects NaN and both infinities.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Creates one GameObject per bone, named after it, in file order; since each parent index
        /// is earlier, bones[parent] already exists when a child is parented. worldPositionStays is
        /// false, so the file's values are taken as local to the parent, or to the container for
        /// -1.
        /// </summary>
        static Transform[] BuildSkeleton(ModelData modelData, Transform container)
        {
            Transform[] bones = new Transform[modelData.BoneNames.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                GameObject bone = new GameObject(modelData.BoneNames[i]);
                bone.layer = container.gameObject.layer;
                Transform transform = bone.transform;
                int parent = modelData.ParentIndices[i];
                transform.SetParent(parent >= 0 ? bones[parent] : container, false);
                transform.localPosition = modelData.BonePositions[i];
                transform.localRotation = modelData.BoneRotations[i];
                transform.localScale = modelData.BoneScales[i];
                bones[i] = transform;
            }
            return bones;
        }

        /// <summary>
        /// Group order must match the outfit indices stored in the file and the constants above: 2
        /// is Kimono (Heian), 4 Sendai, 5 Shared.
        /// </summary>
        static GameObject[] BuildOutfitGroups(Transform container)
        {
            string[] names =
            {
                "SukunaOutfitDefault",
                "SukunaOutfitShirtless",
                "SukunaOutfitKimono",
                "SukunaOutfitShinjuku",
                "SukunaOutfitSendai",
                "SukunaOutfitShared",
            };
            GameObject[] groups = new GameObject[OutfitGroupCount];
            for (int i = 0; i < groups.Length; i++)
            {
                groups[i] = new GameObject(names[i]);
                groups[i].layer = container.gameObject.layer;
                groups[i].transform.SetParent(container, false);
                // Starts with default (0) and shared (5) active, the same state the default skin's
                // activations produce.
                groups[i].SetActive(i == 0 || i == SharedOutfitIndex);
            }
            return groups;
        }

        /// <summary>
        /// One Mesh, GameObject and SkinnedMeshRenderer per file mesh, in file order, each parented
        /// under the group of its outfit index. Materials are shared only within this call: meshes
        /// with the same material name, texture name and decal flag reuse one instance, but each
        /// Apply makes new ones.
        /// </summary>
        static List<CharacterModel.RendererInfo> BuildMeshes(ModelData modelData, Transform[] skeleton,
            GameObject[] outfitGroups, Material template, int layer)
        {
            List<CharacterModel.RendererInfo> rendererInfos = new List<CharacterModel.RendererInfo>(modelData.Meshes.Length);
            Dictionary<string, Material> materials = new Dictionary<string, Material>(StringComparer.Ordinal);

            for (int meshIndex = 0; meshIndex < modelData.Meshes.Length; meshIndex++)
            {
                MeshData meshData = modelData.Meshes[meshIndex];
                // 16-bit indices address at most 65535 vertices, so a 70000-vertex mesh takes
                // UInt32. The initializer assigns indexFormat before triangles, which must hold
                // for indices above 65535 to be accepted.
                Mesh mesh = new Mesh
                {
                    name = "meshSukuna_" + meshData.Name,
                    indexFormat = meshData.Vertices.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16,
                    vertices = meshData.Vertices,
                    normals = meshData.Normals,
                    uv = meshData.Uvs,
                    triangles = meshData.Triangles,
                };

                GameObject rendererObject = new GameObject(meshData.Name);
                rendererObject.layer = layer;
                Transform rendererTransform = rendererObject.transform;
                rendererTransform.SetParent(outfitGroups[meshData.OutfitIndex].transform, false);

                BoneWeight[] compactWeights;
                Transform[] bones;
                Matrix4x4[] bindPoses;
                // Skinning data is reduced to the bones this mesh actually uses, so each
                // renderer's bones array stays short.
                BuildCompactSkinningData(meshData.BoneWeights, skeleton, out compactWeights,
                    out bones, out bindPoses);
                mesh.boneWeights = compactWeights;

                for (int boneIndex = 0; boneIndex < bones.Length; boneIndex++)
                {
                    // Bind pose is the bone's world-to-local times the renderer's local-to-world,
                    // taken now while the bones sit at their file rest pose, so vertices appear
                    // where the file put them until bones move.
                    bindPoses[boneIndex] = bones[boneIndex].worldToLocalMatrix * rendererTransform.localToWorldMatrix;
                }

                mesh.bindposes = bindPoses;
                // Bounds of the unskinned vertices; the renderer's localBounds are widened from
                // these below.
                mesh.RecalculateBounds();

                // Newline separators keep names from running together in the key, so ("a", "bc")
                // and ("ab", "c") stay distinct.
                string materialKey = meshData.MaterialName + "\n" + meshData.TextureName + "\n" +
                    meshData.IsDecal.ToString();
                Material material;
                if (!materials.TryGetValue(materialKey, out material))
                {
                    material = CreateMaterial(template, meshData.MaterialName, meshData.TextureName, meshData.IsDecal);
                    materials.Add(materialKey, material);
                }

                SkinnedMeshRenderer renderer = rendererObject.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = mesh;
                renderer.bones = bones;
                // Bone 0 is the root for every renderer; LoadModel guarantees it exists with
                // parent -1.
                renderer.rootBone = skeleton[0];
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.On;
                renderer.receiveShadows = true;
                renderer.quality = SkinQuality.Bone4;
                // With offscreen updates off, culling relies on localBounds; Expand(3) grows the
                // size by 3 on each axis (1.5 per side) so poses reaching past the rest-pose box
                // are not culled.
                renderer.updateWhenOffscreen = false;
                Bounds localBounds = mesh.bounds;
                localBounds.Expand(3.0f);
                renderer.localBounds = localBounds;
                renderer.enabled = true;

                // The RendererInfo records the same shared material and shadow mode the renderer
                // was given.
                rendererInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = material,
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                });
            }

            return rendererInfos;
        }

        /// <summary>
        /// Maps global bone indices to a compact local range. Example: weighted slots reference
        /// bones 7 and 12, plus the always-present 0, giving globalIndices [0, 7, 12]; a vertex
        /// (12, 7, 3, 0) with weights (0.6, 0.4, 0, 0) becomes (2, 1, 0, 0). bindPoses is only
        /// sized here; BuildMeshes fills it.
        /// </summary>
        static void BuildCompactSkinningData(BoneWeight[] sourceWeights, Transform[] skeleton,
            out BoneWeight[] compactWeights, out Transform[] compactBones, out Matrix4x4[] bindPoses)
        {
            // Bone 0 is seeded so the set is never empty and, as the smallest sorted value, always
            // lands at local index 0; RemapBone's fallback of 0 therefore points at the global
            // root.
            SortedSet<int> usedIndices = new SortedSet<int> { 0 };
            for (int i = 0; i < sourceWeights.Length; i++)
            {
                BoneWeight weight = sourceWeights[i];
                AddUsedBone(usedIndices, weight.boneIndex0, weight.weight0);
                AddUsedBone(usedIndices, weight.boneIndex1, weight.weight1);
                AddUsedBone(usedIndices, weight.boneIndex2, weight.weight2);
                AddUsedBone(usedIndices, weight.boneIndex3, weight.weight3);
            }

            int[] globalIndices = new int[usedIndices.Count];
            usedIndices.CopyTo(globalIndices);
            // -1 marks bones this mesh does not use.
            int[] localIndexByGlobal = new int[skeleton.Length];
            for (int i = 0; i < localIndexByGlobal.Length; i++)
            {
                localIndexByGlobal[i] = -1;
            }

            compactBones = new Transform[globalIndices.Length];
            bindPoses = new Matrix4x4[globalIndices.Length];
            for (int local = 0; local < globalIndices.Length; local++)
            {
                int global = globalIndices[local];
                localIndexByGlobal[global] = local;
                compactBones[local] = skeleton[global];
            }

            compactWeights = new BoneWeight[sourceWeights.Length];
            for (int vertex = 0; vertex < sourceWeights.Length; vertex++)
            {
                BoneWeight source = sourceWeights[vertex];
                compactWeights[vertex] = new BoneWeight
                {
                    boneIndex0 = RemapBone(localIndexByGlobal, source.boneIndex0, source.weight0),
                    boneIndex1 = RemapBone(localIndexByGlobal, source.boneIndex1, source.weight1),
                    boneIndex2 = RemapBone(localIndexByGlobal, source.boneIndex2, source.weight2),
                    boneIndex3 = RemapBone(localIndexByGlobal, source.boneIndex3, source.weight3),
                    weight0 = source.weight0,
                    weight1 = source.weight1,
                    weight2 = source.weight2,
                    weight3 = source.weight3,
                };
            }
        }

        /// <summary>
        /// Slots at or below 0.000001 weight are ignored; RemapBone uses the same threshold, so
        /// every slot it looks up was added here.
        /// </summary>
        static void AddUsedBone(SortedSet<int> indices, int index, float weight)
        {
            if (weight > 0.000001f)
            {
                indices.Add(index);
            }
        }

        /// <summary>
        /// Zero-weight slots map to local 0, where they contribute nothing; weighted slots find
        /// their index because AddUsedBone added them, and the -1 fallback only covers an index
        /// missing from the map.
        /// </summary>
        static int RemapBone(int[] localIndexByGlobal, int globalIndex, float weight)
        {
            if (weight <= 0.000001f)
            {
                return 0;
            }
            int localIndex = localIndexByGlobal[globalIndex];
            return localIndex >= 0 ? localIndex : 0;
        }

        /// <summary>
        /// Clones the template so the stock material stays unchanged, clears maps and colors the
        /// clone may carry, and writes the Sukuna texture into both common main-texture slots.
        /// Every write is guarded by HasProperty, so the same code serves whichever shader the
        /// template uses.
        /// </summary>
        static Material CreateMaterial(Material template, string materialName, string textureName, bool isDecal)
        {
            Material material = UnityEngine.Object.Instantiate(template);
            material.name = "matSukuna_" + materialName;
            Texture2D texture = LoadTexture(textureName);

            // Normal, emission and detail maps from the template are cleared so its textures do
            // not show on the imported meshes.
            SetTextureIfPresent(material, "_NormalTex", null);
            SetTextureIfPresent(material, "_BumpMap", null);
            SetTextureIfPresent(material, "_EmTex", null);
            SetTextureIfPresent(material, "_EmissionMap", null);
            SetTextureIfPresent(material, "_DetailAlbedoMap", null);
            SetTextureIfPresent(material, "_DetailNormalMap", null);
            SetTextureIfPresent(material, "_MainTex", texture);
            SetTextureIfPresent(material, "_BaseColorMap", texture);
            // White tint and black emission leave the texture colors as loaded.
            SetColorIfPresent(material, "_Color", Color.white);
            SetColorIfPresent(material, "_MainColor", Color.white);
            SetColorIfPresent(material, "_EmissionColor", Color.black);
            SetColorIfPresent(material, "_EmColor", Color.black);
            material.DisableKeyword("_EMISSION");
            material.DisableKeyword("_NORMALMAP");
            if (material.HasProperty("_EmPower"))
            {
                material.SetFloat("_EmPower", 0.0f);
            }
            if (material.HasProperty("_NormalStrength"))
            {
                material.SetFloat("_NormalStrength", 0.0f);
            }
            if (material.HasProperty("_SpecularStrength"))
            {
                // Material names containing "eye" or "pupil" in any case get specular 0.42, all
                // others 0.1; e.g. "Body_Skin" gets 0.1.
                bool eyePart = materialName.IndexOf("eye", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    materialName.IndexOf("pupil", StringComparison.OrdinalIgnoreCase) >= 0;
                material.SetFloat("_SpecularStrength", eyePart ? 0.42f : 0.1f);
            }
            if (material.HasProperty("_Cull"))
            {
                // Unity's CullMode enum maps 0 to Off, so where the shader reads _Cull that way
                // both faces are drawn.
                material.SetFloat("_Cull", 0.0f);
            }

            // Decals and hair layers carry cutout alpha.
            bool cutout = isDecal || materialName.IndexOf("hair", StringComparison.OrdinalIgnoreCase) >= 0;
            if (material.HasProperty("_Cutoff"))
            {
                // Threshold 0.18 for cutout parts, 0 otherwise.
                material.SetFloat("_Cutoff", cutout ? 0.18f : 0.0f);
            }
            if (cutout)
            {
                material.EnableKeyword("_ALPHATEST_ON");
                // 2450 is Unity's AlphaTest queue, drawn after opaque geometry.
                material.renderQueue = 2450;
            }
            else
            {
                material.DisableKeyword("_ALPHATEST_ON");
            }
            // A cutout part on a shader lacking _Cutoff has that shader's property names logged.
            if (cutout && !material.HasProperty("_Cutoff"))
            {
                LogShaderProperties(material);
            }
            // Every textured material is registered, not only cutout ones, so a texture found to
            // be masked turns on the second cutout path (CUTOUT keyword and _EnableCutout) for any
            // material using it.
            AwaitCutoutVerdict(material, textureName);
            return material;
        }

        /// <summary>
        /// LoadTexture runs before this in CreateMaterial, so a verdict may already exist if the
        /// texture's callback fired during loading or for an earlier material; otherwise the
        /// material waits in the list for SettleCutout. Materials with no texture name get no
        /// verdict.
        /// </summary>
        static void AwaitCutoutVerdict(Material material, string textureName)
        {
            if (!material || string.IsNullOrEmpty(textureName))
            {
                return;
            }
            bool verdict;
            if (cutoutDecided.TryGetValue(textureName, out verdict))
            {
                if (verdict)
                {
                    EnableCutout(material);
                }
                return;
            }
            List<Material> waiting;
            if (!cutoutWaiting.TryGetValue(textureName, out waiting))
            {
                waiting = new List<Material>();
                cutoutWaiting[textureName] = waiting;
            }
            waiting.Add(material);
        }

        /// <summary>
        /// Runs through LoadTexture's onLoaded callback. The verdict is stored even when nothing
        /// waits, and the waiting list is removed whatever the verdict, so each material is handled
        /// once. Example: a share of 0.073 is masked and logs "7.3%"; 0.032 is not, and waiting
        /// materials keep their state.
        /// </summary>
        static void SettleCutout(string textureName, Texture2D texture)
        {
            float share = JujutsuTextures.MaskedShare(texture);
            bool masked = share >= 0.05f;
            cutoutDecided[textureName] = masked;
            List<Material> waiting;
            if (!cutoutWaiting.TryGetValue(textureName, out waiting))
            {
                return;
            }
            cutoutWaiting.Remove(textureName);
            if (!masked)
            {
                return;
            }
            int set = 0;
            foreach (Material material in waiting)
            {
                // Skips materials Unity has destroyed since they were queued.
                if (material)
                {
                    EnableCutout(material);
                    set++;
                }
            }
            Plugin.Log.LogInfo("model: texture masked name=" + textureName +
                " share=" + (share * 100.0f).ToString("F1") + "% alphaTestMaterials=" + set);
        }

        /// <summary>
        /// Sets the flag only when the shader has it; the keyword is enabled either way.
        /// </summary>
        static void EnableCutout(Material material)
        {
            if (material.HasProperty("_EnableCutout"))
            {
                material.SetFloat("_EnableCutout", 1.0f);
            }
            material.EnableKeyword("CUTOUT");
        }

        /// <summary>
        /// Logs the shader's property names at most once per shader name; the result of HashSet.Add
        /// doubles as the already-logged test.
        /// </summary>
        static void LogShaderProperties(Material material)
        {
            Shader shader = material.shader;
            if (!shader || !loggedShaders.Add(shader.name))
            {
                return;
            }
            System.Text.StringBuilder names = new System.Text.StringBuilder();
            int propertyCount = shader.GetPropertyCount();
            for (int i = 0; i < propertyCount; i++)
            {
                if (names.Length > 0)
                {
                    names.Append(", ");
                }
                names.Append(shader.GetPropertyName(i));
            }
            Plugin.Log.LogInfo("model: shader has no _Cutoff shader='" + shader.name +
                "' masking=unavailable propertyCount=" + propertyCount + " properties=" + names);
        }

        /// <summary>
        /// Empty names and missing files both yield Unity's shared white texture, which is never
        /// cached. A decode failure throws, which inside Apply leads to the rollback. The callback
        /// captures textureName so SettleCutout files the verdict under the same key CreateMaterial
        /// registered.
        /// </summary>
        static Texture2D LoadTexture(string textureName)
        {
            if (string.IsNullOrEmpty(textureName))
            {
                return Texture2D.whiteTexture;
            }

            Texture2D cached;
            // The Unity truth test treats a destroyed texture as absent, so it is loaded again.
            if (textureCache.TryGetValue(textureName, out cached) && cached)
            {
                return cached;
            }

            string resolved = JujutsuAssetPaths.Find("assets", TextureDirectoryName, textureName);
            bool exists = File.Exists(resolved);
            // Every lookup that reaches the disk is recorded, found or not.
            TextureAudit.Record(TextureDirectoryName, textureName, exists);
            if (!exists)
            {
                Plugin.Log.LogWarning("model: texture missing path=" + resolved);
                return Texture2D.whiteTexture;
            }

            cached = JujutsuTextures.Load(resolved,
                "texSukuna_" + Path.GetFileNameWithoutExtension(textureName),
                TextureWrapMode.Repeat, generateMipMaps: true,
                onLoaded: (Texture2D arrived) => SettleCutout(textureName, arrived));
            if (!cached)
            {
                throw new InvalidDataException("Sukuna texture could not be decoded: " + textureName);
            }
            textureCache[textureName] = cached;
            return cached;
        }

        /// <summary>
        /// Falls through four sources in order: the first defaultMaterial in baseRendererInfos, any
        /// child renderer's sharedMaterial, the material cached by an earlier call, then a new
        /// material on a shader found by name. Each material found is cached for later calls; null
        /// comes back only when neither shader name resolves.
        /// </summary>
        static Material FindTemplateMaterial(CharacterModel characterModel)
        {
            foreach (CharacterModel.RendererInfo info in characterModel.baseRendererInfos)
            {
                if (info.defaultMaterial)
                {
                    cachedTemplateMaterial = info.defaultMaterial;
                    return cachedTemplateMaterial;
                }
            }
            foreach (Renderer renderer in characterModel.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer && renderer.sharedMaterial)
                {
                    cachedTemplateMaterial = renderer.sharedMaterial;
                    Plugin.Log.LogWarning("model: template recovered from live renderer model=" +
                        characterModel.name);
                    return cachedTemplateMaterial;
                }
            }
            if (cachedTemplateMaterial)
            {
                Plugin.Log.LogWarning("model: template recovered from previous instance model=" +
                    characterModel.name);
                return cachedTemplateMaterial;
            }
            // Tries two shader names in order, ending with Unity's built-in Standard.
            Shader fallbackShader = Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard");
            if (!fallbackShader)
            {
                return null;
            }
            cachedTemplateMaterial = new Material(fallbackShader) { name = "matSukunaRuntimeFallback" };
            Plugin.Log.LogWarning("model: template created from shader model=" + characterModel.name +
                " shader=" + fallbackShader.name);
            return cachedTemplateMaterial;
        }

        /// <summary>
        /// Returns the first renderer whose object name, the mesh name from the file, contains
        /// "body" ignoring case, else the first skinned renderer; BuildMeshes makes only
        /// SkinnedMeshRenderers, so the second loop returns entry 0. Null only for an empty array.
        /// </summary>
        static SkinnedMeshRenderer FindMainRenderer(CharacterModel.RendererInfo[] rendererInfos)
        {
            for (int i = 0; i < rendererInfos.Length; i++)
            {
                SkinnedMeshRenderer renderer = rendererInfos[i].renderer as SkinnedMeshRenderer;
                if (renderer != null && renderer.gameObject.name.IndexOf("body", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return renderer;
                }
            }
            for (int i = 0; i < rendererInfos.Length; i++)
            {
                SkinnedMeshRenderer renderer = rendererInfos[i].renderer as SkinnedMeshRenderer;
                if (renderer != null)
                {
                    return renderer;
                }
            }
            return null;
        }

        /// <summary>
        /// Marks outfits 0..4 that own at least one mesh; shared meshes (index 5) fail the unsigned
        /// bound and are not counted. E.g. meshes in outfits 0, 2 and 5 give [true, false, true,
        /// false, false].
        /// </summary>
        static bool[] FindOutfitsWithGeometry(ModelData modelData)
        {
            bool[] present = new bool[OutfitCount];
            foreach (MeshData meshData in modelData.Meshes)
            {
                if ((uint)meshData.OutfitIndex < (uint)OutfitCount)
                {
                    present[meshData.OutfitIndex] = true;
                }
            }
            return present;
        }

        /// <summary>
        /// Reuses or adds a ModelSkinController and replaces its skins with one SkinDef per outfit
        /// with geometry. Every skin shares the same renderer infos and differs only in which
        /// groups it activates; all six groups are listed so applying any skin sets each group
        /// explicitly. Skin positions shift when outfits are skipped: with outfit 1 missing, the
        /// Heian skin sits at index 1, not 2.
        /// </summary>
        static void ConfigureSkins(CharacterModel characterModel, Animator animator,
            CharacterModel.RendererInfo[] rendererInfos, GameObject[] outfitGroups, bool[] outfitsWithGeometry)
        {
            ModelSkinController skinController = characterModel.GetComponent<ModelSkinController>();
            if (!skinController)
            {
                skinController = characterModel.gameObject.AddComponent<ModelSkinController>();
            }
            skinController.characterModel = characterModel;
            if (animator)
            {
                skinController.animator = animator;
            }

            // Parallel arrays indexed by outfit number; both must stay in group order.
            string[] suffixes = { "DEFAULT", "SHIRTLESS", "HEIAN", "SHINJUKU", "SENDAI" };
            string[] icons = { "skin-default.png", "skin-shirtless.png", "skin-heian.png", "skin-shinjuku.png", "skin-sendai.png" };
            List<SkinDef> skins = new List<SkinDef>(OutfitCount);
            for (int outfit = 0; outfit < OutfitCount; outfit++)
            {
                if (outfitsWithGeometry != null && outfit < outfitsWithGeometry.Length && !outfitsWithGeometry[outfit])
                {
                    continue;
                }
                SkinDef skinDef = ScriptableObject.CreateInstance<SkinDef>();
                skinDef.name = "skinSukuna" + suffixes[outfit];
                skinDef.nameToken = "CODEX_SUKUNA_SKIN_" + suffixes[outfit] + "_NAME";
                // The icon is null when its file is missing.
                skinDef.icon = LoadSkinIcon(icons[outfit]);
                skinDef.rootObject = characterModel.gameObject;
                skinDef.baseSkins = Array.Empty<SkinDef>();
                skinDef.unlockableDef = null;

                SkinDefParams skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
                skinParams.name = "skinParamsSukuna" + suffixes[outfit];
                skinParams.rendererInfos = rendererInfos;
                skinParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[OutfitGroupCount];
                int selectedOutfit = outfit;
                // The shared group shows only for outfits not in SelfContainedOutfits, which here
                // means outfit 0.
                bool sharedVisible = Array.IndexOf(SelfContainedOutfits, selectedOutfit) < 0;
                for (int group = 0; group < OutfitGroupCount; group++)
                {
                    skinParams.gameObjectActivations[group] = new SkinDefParams.GameObjectActivation
                    {
                        gameObject = outfitGroups[group],
                        shouldActivate = group == SharedOutfitIndex ? sharedVisible : group == selectedOutfit,
                    };
                }
                skinParams.meshReplacements = Array.Empty<SkinDefParams.MeshReplacement>();
                skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
                skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
                skinParams.lightReplacements = Array.Empty<CharacterModel.LightInfo>();
                skinDef.skinDefParams = skinParams;
                // Bake runs after skinDefParams is assigned, so it sees the finished activation
                // list.
                skinDef.Bake();
                skins.Add(skinDef);
            }
            skinController.skins = skins.ToArray();

            Plugin.Log.LogInfo("model: skins registered count=" + skins.Count +
                " model=" + characterModel.name);
            for (int i = 0; i < outfitGroups.Length; i++)
            {
                GameObject group = outfitGroups[i];
                if (group)
                {
                    Plugin.Log.LogInfo("  outfit group=" + i + " name='" + group.name +
                        "' renderers=" + group.transform.childCount + " active=" + group.activeSelf +
                        (i == SharedOutfitIndex ? " shared=true" : string.Empty));
                }
            }
            for (int i = 0; i < skins.Count; i++)
            {
                Plugin.Log.LogInfo("  skin index=" + i + " token=" + skins[i].nameToken);
            }
        }

        /// <summary>
        /// Icons load through LoadTexture, so they come from the same texture directory, share its
        /// cache and also receive a cutout verdict. A missing file (white texture) gives no icon.
        /// The sprite covers the whole texture, pivots at its center and uses 100 pixels per unit.
        /// </summary>
        static Sprite LoadSkinIcon(string fileName)
        {
            Sprite cached;
            if (iconCache.TryGetValue(fileName, out cached) && cached)
            {
                return cached;
            }

            Texture2D texture = LoadTexture(fileName);
            if (!texture || texture == Texture2D.whiteTexture)
            {
                return null;
            }

            // Called before width and height are read for the sprite rectangle.
            JujutsuTextures.EnsureLoaded(texture);
            Sprite sprite = Sprite.Create(texture,
                new Rect(0.0f, 0.0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), 100.0f);
            sprite.name = "texSukunaSkin" + Path.GetFileNameWithoutExtension(fileName);
            GojoAssets.PreparePersistentSprite(sprite);
            iconCache[fileName] = sprite;
            return sprite;
        }

        /// <summary>
        /// Passing null clears a slot; properties the shader lacks are left alone.
        /// </summary>
        static void SetTextureIfPresent(Material material, string propertyName, Texture texture)
        {
            if (material.HasProperty(propertyName))
            {
                material.SetTexture(propertyName, texture);
            }
        }

        static void SetColorIfPresent(Material material, string propertyName, Color color)
        {
            if (material.HasProperty(propertyName))
            {
                material.SetColor(propertyName, color);
            }
        }

        static Vector3 ReadVector3(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        static Quaternion ReadQuaternion(BinaryReader reader)
        {
            // Component order in the file is x, y, z, w, matching Unity's Quaternion constructor.
            return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        /// <summary>
        /// Parallel bone arrays, all of length boneCount and indexed by file bone index;
        /// ParentIndices[i] is -1 or less than i.
        /// </summary>
        sealed class ModelData
        {
            internal string[] BoneNames;
            internal int[] ParentIndices;
            internal Vector3[] BonePositions;
            internal Quaternion[] BoneRotations;
            internal Vector3[] BoneScales;
            internal MeshData[] Meshes;
        }

        /// <summary>
        /// Per-vertex arrays share one length; Triangles holds indices into them in groups of
        /// three, and BoneWeights index into ModelData's bone arrays.
        /// </summary>
        sealed class MeshData
        {
            internal string Name;
            internal int OutfitIndex;
            internal string MaterialName;
            internal string TextureName;
            internal bool IsDecal;
            internal Vector3[] Vertices;
            internal Vector3[] Normals;
            internal Vector2[] Uvs;
            internal BoneWeight[] BoneWeights;
            internal int[] Triangles;
        }
    }
}
