// Stand-in for the game's EggShellManager (host program, not rebuilt): owns the shell chunks,
// applies damage to them and queues chunks that come loose (and take no more hits) for release; a new
// egg gets them back on, whole, on its surface.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EggShellManager : MonoBehaviour
{
    private readonly List<EggShellChunk> _chunks = new List<EggShellChunk>();
    private readonly List<(GameObject go, List<int> ids)> _pendingRelease = new List<(GameObject go, List<int> ids)>();

    public List<EggShellChunk> Chunks => _chunks;
    public int RenderRebuilds { get; private set; }

    public EggShellChunk AddChunk(int id, Vector3 localPosition, float area)
    {
        var go = new GameObject("Shell chunk " + id);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = localPosition;
        go.AddComponent<SphereCollider>().radius = 0.25f;
        EggShellChunk chunk = go.AddComponent<EggShellChunk>();
        chunk.ChunkId = id;
        chunk.ApproximateArea = area;
        _chunks.Add(chunk);
        return chunk;
    }

    public EggShellChunk Get(int id)
    {
        foreach (EggShellChunk chunk in _chunks)
            if (chunk != null && chunk.ChunkId == id) return chunk;
        return null;
    }

    public EggShellChunk Nearest(Vector3 worldPoint, float within)
    {
        EggShellChunk best = null;
        float bestDistance = within * within;
        foreach (EggShellChunk chunk in _chunks)
        {
            if (chunk == null || chunk.loose) continue;
            float d = (chunk.WorldCenter - worldPoint).sqrMagnitude;
            if (d <= bestDistance) { bestDistance = d; best = chunk; }
        }
        return best;
    }

    // Puts every chunk back on, whole, where its direction meets the surface of the egg generated.
    public void Regrow(EggMeshGenerator egg)
    {
        foreach (EggShellChunk chunk in _chunks)
        {
            Vector3 local = egg.transform.InverseTransformPoint(chunk.transform.position);
            chunk.transform.position = egg.transform.TransformPoint(egg.GetOuterPoint(egg.SphereDirOf(local)));
            chunk.health = 1f;
            chunk.loose = false;
            chunk.GetComponent<Collider>().enabled = true;
        }
        RebuildRenderMesh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsUnbreakable(EggShellChunk chunk)
    {
        return chunk == null || chunk.loose;
    }

    // Damages a chunk; true when it came loose and was queued for release.
    public bool ApplyHit(int chunkId, float damage)
    {
        EggShellChunk chunk = Get(chunkId);
        if (chunk == null || IsUnbreakable(chunk)) return false;
        chunk.health -= damage;
        if (chunk.health > 0f) return false;
        chunk.loose = true;
        chunk.GetComponent<Collider>().enabled = false;
        _pendingRelease.Add((chunk.gameObject, new List<int> { chunkId }));
        RebuildRenderMesh();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildRenderMesh()
    {
        RenderRebuilds++;
    }
}
