// Stand-in for the game's EggSweep (host program, not rebuilt): clears the last crumbs of flesh once
// only a sliver of the egg is left, so it can finish.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EggSweep : MonoBehaviour
{
    [SerializeField] private EggProgress _progress;
    [SerializeField] private float sweepBelow = 0.02f;

    public int Sweeps { get; private set; }

    private void Update()
    {
        if (_progress != null && _progress.HasFlesh && _progress.Flesh01 >= 1f - sweepBelow
            && _progress.FleshVoxelsLeft > 0) SweepFlesh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SweepFlesh()
    {
        Sweeps++;
        EggTerrain terrain = _progress.Terrain;
        if (terrain == null) return;
        terrain.ApplyTerraform(Vector3.zero, 1f, terrain.Extent * 2f, byte.MaxValue, null, null);
    }
}
