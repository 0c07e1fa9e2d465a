// Stand-in for UnityEngine's Light (host engine, not rebuilt): settings are stored; nothing is lit.
namespace UnityEngine
{
    public enum LightType
    {
        Point = 2
    }

    public enum LightShadows
    {
        None = 0
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public int renderingLayerMask { get; set; } = 1;
    }

    // Unity 6 rendering layer mask; converts to the uint and int masks renderers and lights use.
    public struct RenderingLayerMask
    {
        private uint m_Bits;

        public static RenderingLayerMask everything => new RenderingLayerMask { m_Bits = uint.MaxValue };

        public static implicit operator uint(RenderingLayerMask mask) => mask.m_Bits;
        public static implicit operator int(RenderingLayerMask mask) => unchecked((int)mask.m_Bits);
    }
}
