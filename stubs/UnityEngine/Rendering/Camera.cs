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
        public float orthographicSize { get; set; } = 5f;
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
        public static Camera[] allCameras => Live.ToArray();
        public static int allCamerasCount => Live.Count();

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            Vector3 scale = transform.lossyScale;
            local = new Vector3(local.x * scale.x, local.y * scale.y, local.z * scale.z);
            if (orthographic) return new Vector3(0.5f + local.x / (orthographicSize * aspect) * 0.5f, 0.5f + local.y / orthographicSize * 0.5f, local.z);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = local.z;
            if (Mathf.Abs(z) < 1e-6f) z = 1e-6f;
            return new Vector3(0.5f + local.x / (z * tan * aspect) * 0.5f, 0.5f + local.y / (z * tan) * 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * pixelWidth, viewport.y * pixelHeight, viewport.z);
        }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            if (orthographic)
                return new Ray(transform.position + transform.rotation * new Vector3((pos.x * 2f - 1f) * orthographicSize * aspect, (pos.y * 2f - 1f) * orthographicSize, nearClipPlane), transform.forward);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 local = new Vector3((pos.x * 2f - 1f) * tan * aspect, (pos.y * 2f - 1f) * tan, 1f);
            Vector3 direction = (transform.rotation * local).normalized;
            return new Ray(transform.position + direction * (nearClipPlane / Vector3.Dot(direction, transform.forward)), direction);
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(new Vector3(pos.x / pixelWidth, pos.y / pixelHeight, pos.z));

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            if (orthographic)
                return transform.position + transform.rotation * new Vector3((position.x * 2f - 1f) * orthographicSize * aspect, (position.y * 2f - 1f) * orthographicSize, position.z);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 local = new Vector3((position.x * 2f - 1f) * tan * aspect * position.z, (position.y * 2f - 1f) * tan * position.z, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
    }
}
