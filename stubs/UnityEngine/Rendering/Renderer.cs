// Stand-in for UnityEngine's Renderer and MeshRenderer (host engine, not rebuilt): materials, property
// blocks per material slot, shadow and layer settings are stored; bounds come from the mesh bounds through
// the transform. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode
    {
        Object = 1,
        ForceNoMotion = 2
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];
        private Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        private Bounds? m_LocalBounds;

        internal override void AfterClone()
        {
            m_Materials = (Material[])m_Materials.Clone();
            blocks = blocks.ToDictionary(pair => pair.Key, pair =>
            {
                MaterialPropertyBlock copy = new MaterialPropertyBlock();
                copy.CopyFrom(pair.Value);
                return copy;
            });
        }

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1u;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) sharedMaterials = new[] { value };
                else m_Materials[0] = value;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            properties.CopyFrom(blocks.TryGetValue(materialIndex, out MaterialPropertyBlock block) ? block : null);

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null)
            {
                blocks.Remove(materialIndex);
                return;
            }
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            blocks[materialIndex] = copy;
        }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        internal virtual Mesh BoundsMesh => TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;

        public Bounds localBounds
        {
            get => m_LocalBounds ?? (BoundsMesh != null ? BoundsMesh.bounds : default);
            set => m_LocalBounds = value;
        }

        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Matrix4x4 map = transform.localToWorldMatrix;
                Vector3 min = local.min, max = local.max;
                Bounds result = new Bounds(map.MultiplyPoint3x4(min), Vector3.zero);
                for (int corner = 1; corner < 8; corner++)
                    result.Encapsulate(map.MultiplyPoint3x4(new Vector3((corner & 1) != 0 ? max.x : min.x, (corner & 2) != 0 ? max.y : min.y, (corner & 4) != 0 ? max.z : min.z)));
                return result;
            }
            // The world centre is mapped back to local space, but the world size is kept as the
            // local size. Under scale or rotation, reading bounds back then differs from the value
            // set: with a uniform scale of 2, a set size of 1 reads back as 2. Unity keeps world
            // bounds that are set as given.
            set => localBounds = new Bounds(transform.InverseTransformPoint(value.center), value.size);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }
    }
}
