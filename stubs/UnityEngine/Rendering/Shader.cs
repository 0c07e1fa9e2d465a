// Stand-in for UnityEngine's Shader (host engine, not rebuilt): Find returns one shared Shader per name;
// common library shaders come with their usual property list, and the host's part may declare more
// with AddProperty. PropertyToID gives stable ids.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> idNames = new List<string>();
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private readonly List<(string name, ShaderPropertyType type, ShaderPropertyFlags flags)> properties = new List<(string, ShaderPropertyType, ShaderPropertyFlags)>();

        private Shader(string shaderName)
        {
            name = shaderName;
        }

        /// <summary>
        /// Always true in this stub, while Unity reports whether the shader can run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// Settable in this stub, while Unity's Shader.renderQueue is read-only and comes from the
        /// shader itself.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                // Ids are handed out as 1, 2, 3 in order of first request, so the first name asked
                // for gets 1. Unity's ids are assigned by the engine instead.
                id = idNames.Count + 1;
                ids[name] = id;
                idNames.Add(name);
            }
            return id;
        }

        internal static string IdToName(int id) => id >= 1 && id <= idNames.Count ? idNames[id - 1] : null;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (found.TryGetValue(name, out Shader shader) && shader != null) return shader;
            // Any non-empty name yields a shader, with no properties if it matches none of the
            // names below. Unity's Shader.Find returns null for a shader it cannot find.
            shader = new Shader(name);
            const ShaderPropertyType T = ShaderPropertyType.Texture, C = ShaderPropertyType.Color, F = ShaderPropertyType.Float, R = ShaderPropertyType.Range;
            if (name.StartsWith("Universal Render Pipeline/"))
            {
                shader.AddProperty("_BaseMap", T, ShaderPropertyFlags.MainTexture);
                shader.AddProperty("_BaseColor", C, ShaderPropertyFlags.MainColor);
                shader.AddProperty("_Cutoff", R);
                shader.AddProperty("_Surface", F);
                shader.AddProperty("_Blend", F);
                shader.AddProperty("_AlphaClip", F);
                shader.AddProperty("_SrcBlend", F);
                shader.AddProperty("_DstBlend", F);
                shader.AddProperty("_ZWrite", F);
                shader.AddProperty("_Cull", F);
                shader.AddProperty("_QueueOffset", F);
                if (name.EndsWith("/Lit"))
                {
                    shader.AddProperty("_Smoothness", R);
                    shader.AddProperty("_Metallic", R);
                    shader.AddProperty("_SpecColor", C);
                    shader.AddProperty("_BumpMap", T);
                    shader.AddProperty("_EmissionColor", C);
                    shader.AddProperty("_EmissionMap", T);
                }
                shader.AddProperty("_MainTex", T, ShaderPropertyFlags.HideInInspector);
                shader.AddProperty("_Color", C, ShaderPropertyFlags.HideInInspector);
            }
            else if (name == "Standard")
            {
                shader.AddProperty("_Color", C);
                shader.AddProperty("_MainTex", T);
                shader.AddProperty("_Cutoff", R);
                shader.AddProperty("_Glossiness", R);
                shader.AddProperty("_Metallic", R);
                shader.AddProperty("_BumpMap", T);
                shader.AddProperty("_EmissionColor", C);
                shader.AddProperty("_Mode", F);
                shader.AddProperty("_SrcBlend", F);
                shader.AddProperty("_DstBlend", F);
                shader.AddProperty("_ZWrite", F);
            }
            else if (name == "Sprites/Default")
            {
                shader.AddProperty("_MainTex", T);
                shader.AddProperty("_Color", C);
                shader.renderQueue = 3000;
            }
            else if (name == "Unlit/Transparent")
            {
                shader.AddProperty("_MainTex", T);
                shader.renderQueue = 3000;
            }
            else if (name == "Unlit/Color")
            {
                shader.AddProperty("_Color", C);
            }
            else if (name == "Unlit/Texture")
            {
                shader.AddProperty("_MainTex", T);
            }
            found[name] = shader;
            return shader;
        }

        public void AddProperty(string propertyName, ShaderPropertyType type, ShaderPropertyFlags flags = ShaderPropertyFlags.None)
        {
            if (FindPropertyIndex(propertyName) < 0) properties.Add((propertyName, type, flags));
        }

        public int GetPropertyCount() => properties.Count;

        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;

        public int GetPropertyNameId(int propertyIndex) => PropertyToID(properties[propertyIndex].name);

        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;

        public ShaderPropertyFlags GetPropertyFlags(int propertyIndex) => properties[propertyIndex].flags;

        public int FindPropertyIndex(string propertyName) => properties.FindIndex(p => p.name == propertyName);

        internal string Flagged(ShaderPropertyFlags flag, string fallback)
        {
            foreach (var property in properties)
                if ((property.flags & flag) != 0) return property.name;
            return fallback;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Float = 2,
        Range = 3,
        Texture = 4
    }

    [System.Flags]
    public enum ShaderPropertyFlags
    {
        None = 0,
        HideInInspector = 1,
        MainTexture = 128,
        MainColor = 256
    }

    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum RenderQueue
    {
        Transparent = 3000
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public class RenderPipelineAsset : ScriptableObject
    {
        public virtual Material defaultMaterial => null;
    }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }
}
