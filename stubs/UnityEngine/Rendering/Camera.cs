// Stand-in for UnityEngine's Camera (host engine, not rebuilt): a perspective camera whose pixel size is the
// stand-in Screen size.
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public int pixelWidth => Mathf.Max(1, Screen.width);
        public int pixelHeight => Mathf.Max(1, Screen.height);
        public float aspect => pixelWidth / (float)pixelHeight;
    }
}
