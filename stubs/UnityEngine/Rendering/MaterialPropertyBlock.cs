// Stand-in for UnityEngine's MaterialPropertyBlock (host engine, not rebuilt): per-renderer overrides
// stored by property id.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Stores overrides by property id; reading an unset id, or one that holds another type, gives
    /// that type's default.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public bool isEmpty => values.Count == 0;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            if (other != null)
                foreach (var pair in other.values) values[pair.Key] = pair.Value;
        }

        private T Get<T>(int id, T fallback) => values.TryGetValue(id, out object value) && value is T typed ? typed : fallback;

        public bool HasColor(string name) => values.TryGetValue(Shader.PropertyToID(name), out object value) && value is Color;

        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), default(Color));

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public float GetFloat(string name) => Get(Shader.PropertyToID(name), 0f);

        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
    }
}
