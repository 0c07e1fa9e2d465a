// Stand-in for UnityEngine's Renderer and MeshRenderer (host engine, not rebuilt): materials (with
// per-renderer instances made on first .material access), property blocks per material slot, shadow and
// layer settings are stored; bounds come from the mesh bounds through the transform. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode
    {
        Camera = 0,
        Object = 1,
        ForceNoMotion = 2
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];
        private bool[] instanced = new bool[0];
        private Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        private Bounds? m_LocalBounds;

        internal override void AfterClone()
        {
            m_Materials = (Material[])m_Materials.Clone();
            instanced = (bool[])instanced.Clone();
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
        public int sortingOrder { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set
            {
                m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
                instanced = new bool[m_Materials.Length];
            }
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) sharedMaterials = new[] { value };
                else
                {
                    m_Materials[0] = value;
                    instanced[0] = false;
                }
            }
        }

        private Material Instance(int index)
        {
            Material source = m_Materials[index];
            if (source == null || instanced[index]) return source;
            Material copy = new Material(source) { name = source.name + " (Instance)" };
            m_Materials[index] = copy;
            instanced[index] = true;
            return copy;
        }

        public Material[] materials
        {
            get => Enumerable.Range(0, m_Materials.Length).Select(Instance).ToArray();
            set
            {
                sharedMaterials = value;
                for (int i = 0; i < instanced.Length; i++) instanced[i] = true;
            }
        }

        public Material material
        {
            get => m_Materials.Length > 0 ? Instance(0) : null;
            set
            {
                sharedMaterial = value;
                if (instanced.Length > 0) instanced[0] = true;
            }
        }

        public void GetMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(materials);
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
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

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
            set => localBounds = new Bounds(transform.InverseTransformPoint(value.center), value.size);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;
        private bool owned;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set
            {
                m_Mesh = value;
                owned = false;
            }
        }

        // Like the engine, the first read makes an instance this filter owns.
        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && !owned)
                {
                    string original = m_Mesh.name;
                    m_Mesh = Instantiate(m_Mesh);
                    m_Mesh.name = original + " Instance";
                    owned = true;
                }
                return m_Mesh;
            }
            set
            {
                m_Mesh = value;
                owned = true;
            }
        }
    }
}
