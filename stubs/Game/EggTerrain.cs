// Stand-in for the game's EggTerrain (host program, not rebuilt): the egg's voxel terrain. The
// density, carve and heal passes bind and dispatch the edit compute shader (recorded by the engine
// stand-in); solid voxels, depth and material bands are answered on the CPU from the egg's shape.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EggTerrain : MonoBehaviour
{
    [SerializeField] private ComputeShader editCompute;
    [SerializeField] private TerrainTypeRegistry typeRegistry;
    [SerializeField] private EggMeshGenerator eggMesh;
    [SerializeField] private Vector3Int numChunks = new Vector3Int(4, 4, 4);
    [SerializeField] private int pointsPerChunk = 16;
    private Vector3Int authoredChunks = new Vector3Int(4, 4, 4);
    private ComputeBuffer removedCountBuffer;
    private CarvePrimitive[] _carveShape;
    private float _thickness;
    private readonly List<EggTerrainChunk> _chunks = new List<EggTerrainChunk>();
    private long _solidVoxels;
    private int _healing;

    public TerrainTypeRegistry TypeRegistry
    {
        get { return typeRegistry; }
        set { typeRegistry = value; }
    }

    public EggMeshGenerator EggMesh
    {
        get { return eggMesh; }
        set { eggMesh = value; }
    }

    public ComputeShader EditCompute
    {
        get { return editCompute; }
        set { editCompute = value; }
    }

    public List<EggTerrainChunk> Chunks => _chunks;
    public MeshRenderer BatchedRenderer { get; private set; }
    public bool IsInitialized { get; private set; }
    public bool MeshesSettling { get; private set; }
    public int BatchVersion { get; private set; }
    public float Thickness => _thickness;
    public Vector3Int NumChunks => numChunks;
    public Vector3Int AuthoredChunks => authoredChunks;
    public int PointsPerChunk => pointsPerChunk;
    public Vector3Int TextureSize => numChunks * pointsPerChunk;
    public long SolidVoxels => _solidVoxels;

    // Half the side of the cube the voxels fill, in terrain-local units.
    public float Extent => eggMesh != null ? Mathf.Max(eggMesh.Radius, eggMesh.Height) + 0.25f : 1f;
    public float VoxelSize => 2f * Extent / Mathf.Max(1, TextureSize.x);
    public float VoxelVolume => VoxelSize * VoxelSize * VoxelSize;

    // The authored grid; an egg's recipe may make it finer (ApplyRecipeGrid).
    public void SetGrid(Vector3Int chunks, int points)
    {
        numChunks = authoredChunks = chunks;
        pointsPerChunk = points;
    }

    public void ApplyRecipeGrid(Vector3Int chunks)
    {
        numChunks = chunks;
    }

    // Builds the chunks and runs the density pass once.
    public void Initialize()
    {
        if (editCompute == null) editCompute = new ComputeShader();
        if (removedCountBuffer == null) removedCountBuffer = new ComputeBuffer(17, sizeof(int));
        foreach (EggTerrainChunk chunk in _chunks)
            if (chunk.Transform != null) Destroy(chunk.Transform.gameObject);
        _chunks.Clear();
        if (BatchedRenderer == null) BatchedRenderer = gameObject.AddComponent<MeshRenderer>();
        float side = 2f * Extent;
        Vector3 chunkSize = new Vector3(side / numChunks.x, side / numChunks.y, side / numChunks.z);
        for (int x = 0; x < numChunks.x; x++)
            for (int y = 0; y < numChunks.y; y++)
                for (int z = 0; z < numChunks.z; z++)
                {
                    var go = new GameObject("Chunk " + x + "," + y + "," + z);
                    go.transform.SetParent(transform, false);
                    go.AddComponent<MeshFilter>();
                    go.AddComponent<MeshRenderer>();
                    go.AddComponent<MeshCollider>();
                    Vector3 centre = new Vector3((x + 0.5f) * chunkSize.x, (y + 0.5f) * chunkSize.y,
                        (z + 0.5f) * chunkSize.z) - Vector3.one * Extent;
                    _chunks.Add(new EggTerrainChunk(go.transform, centre, chunkSize));
                }
        ComputeDensity();
        IsInitialized = true;
        BuildChunkMeshes();
        RebuildBatch();
    }

    // Each chunk's mesh is the part of the egg's surface whose triangles centre in that chunk.
    public void BuildChunkMeshes()
    {
        if (eggMesh == null || _chunks.Count == 0) return;
        Mesh surface = eggMesh.Generate();
        Vector3[] vertices = surface.vertices;
        int[] triangles = surface.triangles;
        var perChunk = new List<int>[_chunks.Count];
        for (int t = 0; t + 2 < triangles.Length; t += 3)
        {
            Vector3 centroid = (vertices[triangles[t]] + vertices[triangles[t + 1]] + vertices[triangles[t + 2]]) / 3f;
            for (int c = 0; c < _chunks.Count; c++)
            {
                if (!new Bounds(_chunks[c].centre, _chunks[c].size).Contains(centroid)) continue;
                (perChunk[c] ?? (perChunk[c] = new List<int>())).Add(t);
                break;
            }
        }
        MeshesSettling = true;
        for (int c = 0; c < _chunks.Count; c++)
        {
            var chunkVertices = new List<Vector3>();
            var chunkTriangles = new List<int>();
            if (perChunk[c] != null)
                foreach (int t in perChunk[c])
                    for (int k = 0; k < 3; k++)
                    {
                        chunkTriangles.Add(chunkVertices.Count);
                        chunkVertices.Add(vertices[triangles[t + k]]);
                    }
            var mesh = new Mesh { name = "Chunk " + c };
            mesh.SetVertices(chunkVertices);
            mesh.SetTriangles(chunkTriangles, 0);
            mesh.RecalculateNormals();
            if (_chunks[c].Transform != null && _chunks[c].Transform.TryGetComponent(out MeshFilter filter))
                filter.sharedMesh = mesh;
            if (_chunks[c].Transform != null && _chunks[c].Transform.TryGetComponent(out MeshCollider solid))
                solid.sharedMesh = mesh;
            _chunks[c].SetMesh(mesh);
        }
        MeshesSettling = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ComputeDensity()
    {
        _solidVoxels = CountSolid();
        if (editCompute == null) return;
        BindVirginUniforms(editCompute);
        Vector3Int size = TextureSize;
        editCompute.GetKernelThreadGroupSizes(0, out uint gx, out uint gy, out uint gz);
        editCompute.Dispatch(0, (size.x + (int)gx - 1) / (int)gx, (size.y + (int)gy - 1) / (int)gy,
            (size.z + (int)gz - 1) / (int)gz);
    }

    private long CountSolid()
    {
        if (eggMesh == null) return 0;
        Vector3Int size = TextureSize;
        long count = 0;
        for (int x = 0; x < size.x; x++)
            for (int y = 0; y < size.y; y++)
                for (int z = 0; z < size.z; z++)
                    if (DistanceOutsideEgg(VoxelToLocal(new Vector3Int(x, y, z))) < 0f) count++;
        return count;
    }

    private void BindVirginUniforms(ComputeShader compute)
    {
        Vector3Int size = TextureSize;
        compute.SetInts("textureSize", size.x, size.y, size.z);
        compute.SetFloat("voxelSize", VoxelSize);
        compute.SetFloat("eggRadius", eggMesh != null ? eggMesh.Radius : 0f);
        compute.SetFloat("eggHeight", eggMesh != null ? eggMesh.Height : 0f);
        compute.SetFloat("thickness", _thickness);
    }

    private void BindCarveUniforms()
    {
        if (editCompute == null) return;
        editCompute.SetBuffer(0, "removedCount", removedCountBuffer);
        editCompute.SetInt("typeCount", typeRegistry != null ? typeRegistry.Types.Length : 0);
    }

    private void BindCarveShape(CarvePrimitive[] shape)
    {
        _carveShape = shape;
        if (editCompute == null) return;
        editCompute.SetInt("shapeCount", shape != null ? shape.Length : 0);
    }

    // Pockets are kept carved while the rest heals back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator HealRoutine(CarvePrimitive[] localPockets)
    {
        _healing++;
        try
        {
            LastHealPockets = localPockets ?? Array.Empty<CarvePrimitive>();
            yield return null;
            ComputeDensity();
            RebuildBatch();
        }
        finally
        {
            _healing--;
        }
    }

    public CarvePrimitive[] LastHealPockets { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string BaselineHash()
    {
        float radius = eggMesh != null ? eggMesh.Radius : 0f;
        float height = eggMesh != null ? eggMesh.Height : 0f;
        int hash = 17;
        hash = hash * 31 + radius.GetHashCode();
        hash = hash * 31 + height.GetHashCode();
        hash = hash * 31 + TextureSize.GetHashCode();
        hash = hash * 31 + _thickness.GetHashCode();
        return hash.ToString("X8");
    }

    public void ApplyRecipeThickness(float thickness)
    {
        _thickness = thickness;
    }

    public Vector3Int LocalToVoxel(Vector3 local)
    {
        float size = VoxelSize;
        Vector3 v = (local + Vector3.one * Extent) / size;
        return new Vector3Int(Mathf.FloorToInt(v.x), Mathf.FloorToInt(v.y), Mathf.FloorToInt(v.z));
    }

    public Vector3 VoxelToLocal(Vector3Int voxel)
    {
        return ((Vector3)voxel + Vector3.one * 0.5f) * VoxelSize - Vector3.one * Extent;
    }

    // Signed distance from the egg's ellipsoid surface (negative inside), in local units.
    public float DistanceOutsideEgg(Vector3 local)
    {
        if (eggMesh == null) return float.PositiveInfinity;
        float r = Mathf.Max(1e-4f, eggMesh.Radius), h = Mathf.Max(1e-4f, eggMesh.Height);
        Vector3 scaled = new Vector3(local.x / r, local.y / h, local.z / r);
        return (scaled.magnitude - 1f) * Mathf.Min(r, h);
    }

    // 0 at the surface, 1 at the centre.
    public float ComputeNormalizedDepth(Vector3 local)
    {
        if (eggMesh == null) return 0f;
        float r = Mathf.Max(1e-4f, eggMesh.Radius), h = Mathf.Max(1e-4f, eggMesh.Height);
        Vector3 scaled = new Vector3(local.x / r, local.y / h, local.z / r);
        return Mathf.Clamp01(1f - scaled.magnitude);
    }

    public int GetTerrainTypeAt(Vector3 worldPoint)
    {
        if (typeRegistry == null) return -1;
        Vector3 local = transform.InverseTransformPoint(worldPoint);
        return typeRegistry.CPUBandType(ComputeNormalizedDepth(local), local);
    }

    // Removes a sphere of terrain (only types in the mask) and reports the removed volume and
    // the type id at the point to onMined. Returns the removed volume.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float ApplyTerraform(Vector3 localPoint, float weight, float radius, byte typeMask,
        CarvePrimitive[] shape, Action<float, int> onMined)
    {
        if (radius <= 0f || weight <= 0f || DistanceOutsideEgg(localPoint) >= radius) return 0f;
        int type = typeRegistry != null
            ? typeRegistry.CPUBandType(ComputeNormalizedDepth(localPoint), localPoint) : -1;
        if (type >= 0 && type < 8 && (typeMask & (1 << type)) == 0) return 0f;
        float volume = 4f / 3f * Mathf.PI * radius * radius * radius * Mathf.Clamp01(weight);
        long voxels = Math.Min(_solidVoxels, (long)Mathf.Round(volume / Mathf.Max(1e-9f, VoxelVolume)));
        _solidVoxels -= voxels;
        volume = voxels * VoxelVolume;
        BindCarveShape(shape);
        if (voxels > 0) onMined?.Invoke(volume, type);
        BindCarveShape(null);
        return volume;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildBatch()
    {
        BatchVersion++;
    }
}
