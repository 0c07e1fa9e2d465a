// Stand-in for Unity's SRP volume framework and URP data (host engine, not rebuilt): volumes, profiles
// with their components and overridable parameters, the volume stack, URP camera and light data and
// the Light extension. Values are stored; nothing is rendered.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        public bool overrideState { get; set; }
        public T value { get; set; }

        public VolumeParameter(T value = default, bool overrideState = false)
        {
            this.value = value;
            this.overrideState = overrideState;
        }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class VolumeComponent : ScriptableObject
    {
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// This stub ignores overrides and adds a second component of the same type without
        /// complaint. Unity's Add sets every parameter's override flag when overrides is true, and
        /// throws when the profile already holds that type.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            T component = (T)CreateInstance(typeof(T));
            components.Add(component);
            return component;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }

    public sealed class VolumeStack
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();

        public T GetComponent<T>() where T : VolumeComponent => components.OfType<T>().FirstOrDefault();
    }

    public sealed class VolumeManager
    {
        public static VolumeManager instance { get; } = new VolumeManager();
        public VolumeStack stack { get; set; } = new VolumeStack();
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
    }

    public class UniversalAdditionalLightData : MonoBehaviour
    {
        public uint renderingLayers { get; set; } = 1u;
    }

    public static class LightExtensions
    {
        public static UniversalAdditionalLightData GetUniversalAdditionalLightData(this Light light)
        {
            UniversalAdditionalLightData data = light.GetComponent<UniversalAdditionalLightData>();
            return data != null ? data : light.gameObject.AddComponent<UniversalAdditionalLightData>();
        }
    }
}
