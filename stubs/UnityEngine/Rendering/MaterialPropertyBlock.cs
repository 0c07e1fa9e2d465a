// Stand-in for UnityEngine's MaterialPropertyBlock (host engine, not rebuilt): per-renderer overrides
// stored by property id.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public bool isEmpty => values.Count == 0;

        public void Clear() => values.Clear();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            if (other != null)
                foreach (var pair in other.values) values[pair.Key] = pair.Value;
        }

        private T Get<T>(int id, T fallback) => values.TryGetValue(id, out object value) && value is T typed ? typed : fallback;

        public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => values.ContainsKey(nameID);
        public bool HasColor(string name) => values.TryGetValue(Shader.PropertyToID(name), out object value) && value is Color;
        public bool HasColor(int nameID) => values.TryGetValue(nameID, out object value) && value is Color;
        public bool HasFloat(string name) => values.TryGetValue(Shader.PropertyToID(name), out object value) && value is float;
        public bool HasFloat(int nameID) => values.TryGetValue(nameID, out object value) && value is float;
        public bool HasTexture(string name) => values.TryGetValue(Shader.PropertyToID(name), out object value) && value is Texture;
        public bool HasTexture(int nameID) => values.TryGetValue(nameID, out object value) && value is Texture;

        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), default(Color));
        public Color GetColor(int nameID) => Get(nameID, default(Color));

        public void SetVector(string name, Vector4 value) => values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public Vector4 GetVector(string name) => Get(Shader.PropertyToID(name), Vector4.zero);
        public Vector4 GetVector(int nameID) => Get(nameID, Vector4.zero);

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public float GetFloat(string name) => Get(Shader.PropertyToID(name), 0f);
        public float GetFloat(int nameID) => Get(nameID, 0f);

        public void SetInt(string name, int value) => values[Shader.PropertyToID(name)] = (float)value;
        public void SetInt(int nameID, int value) => values[nameID] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);

        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name), null);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);
    }
}
