// Stand-in for the game's EggTerrainChunk (host program, not rebuilt): one block of the egg's
// voxel terrain with its mesh; raises MeshBuilt when its mesh is rebuilt.
using System;
using UnityEngine;

public class EggTerrainChunk
{
    public static event Action<EggTerrainChunk> MeshBuilt;

    public Transform Transform;
    public Vector3 centre;
    public Vector3 size;
    public Mesh mesh;

    public bool HasVertices => mesh != null && mesh.vertexCount > 0;

    public EggTerrainChunk(Transform transform, Vector3 centre, Vector3 size)
    {
        Transform = transform;
        this.centre = centre;
        this.size = size;
        mesh = new Mesh();
    }

    public void SetMesh(Mesh built)
    {
        mesh = built;
        MeshBuilt?.Invoke(this);
    }
}
