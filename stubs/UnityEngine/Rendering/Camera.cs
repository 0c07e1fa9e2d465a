// Stand-in for UnityEngine's Camera (host engine, not rebuilt): a perspective camera whose projections
// use its transform and the stand-in Screen size; enabled cameras of active objects are listed.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float depth { get; set; }
        public int pixelWidth => Mathf.Max(1, Screen.width);
        public int pixelHeight => Mathf.Max(1, Screen.height);
        public float aspect => pixelWidth / (float)pixelHeight;

        private static IEnumerable<Camera> Live
        {
            get
            {
                return FindAll<Camera>(false).Where(camera => camera.isActiveAndEnabled).OrderBy(camera => camera.depth);
            }
        }

        public static Camera main => Live.FirstOrDefault(camera => camera.CompareTag("MainCamera"));
    }
}
