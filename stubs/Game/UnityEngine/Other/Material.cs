// Stand-in for UnityEngine's Material and Shader: a material keeps its properties in a dictionary; keywords are not kept.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };

        public int GetPropertyCount() => 0;

        public string GetPropertyName(int index) => null;
    }

    public partial class Material : Object
    {
        // Object.Instantiate copies member-wise: a copy sees another owner and takes its own store before writing.
        private Dictionary<string, object> values = new Dictionary<string, object>();
        private Material owner;
        public Shader shader;
        public int renderQueue = -1;

        public Material(Shader shader) { this.shader = shader; owner = this; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string name) => true;
        public void SetColor(string name, Color value) => Set(name, value);
        public void SetFloat(string name, float value) => Set(name, value);
        public void SetTexture(string name, Texture value) => Set(name, value);
        public Color GetColor(string name) => values.TryGetValue(name, out object v) ? (Color)v : Color.white;
        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }

        private void Set(string name, object value) { Own(); values[name] = value; }

        private void Own()
        {
            if (owner == this) return;
            values = new Dictionary<string, object>(values);
            owner = this;
        }
    }
}
