// Stand-in for UnityEngine's Material (host engine, not rebuilt): properties, keywords, tags and the
// render queue are stored; HasProperty asks the shader. color and mainTexture map to the shader's main
// colour and main texture properties (_Color / _MainTex when none is flagged).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Colours, floats, textures and texture scale/offset vectors all sit in one dictionary keyed
    /// by property id, with keywords and override tags beside it. A negative render queue means the
    /// shader's queue is used, or 2000 when there is no shader. AfterClone swaps in copies of all
    /// three collections.
    /// </summary>
    public class Material : Object
    {
        internal Dictionary<int, object> values = new Dictionary<int, object>();
        private HashSet<string> keywords = new HashSet<string>();
        private Dictionary<string, string> tags = new Dictionary<string, string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        internal override void AfterClone()
        {
            values = new Dictionary<int, object>(values);
            keywords = new HashSet<string>(keywords);
            tags = new Dictionary<string, string>(tags);
        }

        public Shader shader { get; set; }

        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : shader != null ? shader.renderQueue : 2000;
            set => m_RenderQueue = value;
        }

        private string MainColor => shader != null ? shader.Flagged(Rendering.ShaderPropertyFlags.MainColor, "_Color") : "_Color";
        private string MainTexture => shader != null ? shader.Flagged(Rendering.ShaderPropertyFlags.MainTexture, "_MainTex") : "_MainTex";

        public Color color
        {
            get => GetColor(MainColor);
            set => SetColor(MainColor, value);
        }

        public Texture mainTexture
        {
            get => GetTexture(MainTexture);
            set => SetTexture(MainTexture, value);
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            values.Clear();
            foreach (var pair in mat.values) values[pair.Key] = pair.Value;
            keywords.Clear();
            keywords.UnionWith(mat.keywords);
            tags.Clear();
            foreach (var pair in mat.tags) tags[pair.Key] = pair.Value;
            m_RenderQueue = mat.m_RenderQueue;
        }

        public bool HasProperty(string name) => shader != null && shader.FindPropertyIndex(name) >= 0;

        public bool HasProperty(int nameID) => HasProperty(Shader.IdToName(nameID));

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public void SetOverrideTag(string tag, string val) => tags[tag] = val;

        /// <summary>
        /// searchFallbacks is ignored and only tags set by SetOverrideTag are found. Unity also
        /// reads the shader's own tags, so a tag that only the shader declares gives defaultValue
        /// here.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => tags.TryGetValue(tag, out string value) ? value : defaultValue;

        private T Get<T>(int id, T fallback) => values.TryGetValue(id, out object value) && value is T typed ? typed : fallback;

        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out object value) && value is Vector4 v ? new Color(v.x, v.y, v.z, v.w) : Get(nameID, Color.white);

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => values.TryGetValue(nameID, out object value) && value is int i ? i : Get(nameID, 0f);

        public int GetInt(string name) => (int)GetFloat(name);

        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);

        private static int StId(string name) => Shader.PropertyToID(name + "_ST");
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int nameID, Vector2 value)
        {
            Vector4 st = ScaleOffset(nameID);
            values[StId(Shader.IdToName(nameID))] = new Vector4(st.x, st.y, value.x, value.y);
        }
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int nameID)
        {
            Vector4 st = ScaleOffset(nameID);
            return new Vector2(st.z, st.w);
        }
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value)
        {
            Vector4 st = ScaleOffset(nameID);
            values[StId(Shader.IdToName(nameID))] = new Vector4(value.x, value.y, st.z, st.w);
        }
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID)
        {
            Vector4 st = ScaleOffset(nameID);
            return new Vector2(st.x, st.y);
        }
        private Vector4 ScaleOffset(int nameID) => Get(StId(Shader.IdToName(nameID)), new Vector4(1, 1, 0, 0));
    }
}
