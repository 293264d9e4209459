// Stand-in for UnityEngine's renderers, meshes and skinning: they only hold the values set on them; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        /// <summary>
        /// Reading material gives the shared material itself, unlike Unity, which makes a copy for
        /// the renderer on first access, so a change made through it here reaches every renderer
        /// using that material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public SkinQuality quality;
        public bool updateWhenOffscreen;
        public Bounds localBounds;
    }

    public enum SkinQuality { Bone4 = 4 }

    public partial struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public partial class Mesh : Object
    {
        public IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals;
        public Vector2[] uv;
        public int[] triangles;
        public BoneWeight[] boneWeights;
        public Matrix4x4[] bindposes;
        public Bounds bounds;
        public int vertexCount => vertices.Length;

        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in vertices) bounds.Encapsulate(v);
        }
    }

    public enum LineTextureMode { Stretch }

    public enum LineAlignment { View }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public bool useWorldSpace = true;
        public int numCornerVertices, numCapVertices;
        public AnimationCurve widthCurve;
        public float widthMultiplier = 1f;
        public LineTextureMode textureMode;
        public Color startColor = Color.white, endColor = Color.white;

        public int positionCount
        {
            get => positions.Length;
            set => System.Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public partial class TrailRenderer : Renderer
    {
        public float time = 5f, minVertexDistance = 0.1f;
        public int numCornerVertices, numCapVertices;
        public bool autodestruct, emitting = true;
        public AnimationCurve widthCurve;
        public float widthMultiplier = 1f;
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public Color startColor = Color.white, endColor = Color.white;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }

    public enum IndexFormat { UInt16, UInt32 }
}
