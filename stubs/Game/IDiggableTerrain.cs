// Stand-in for the game's IDiggableTerrain (host program, not rebuilt): anything a digging tool can
// carve (the egg terrain and the plug-in's tendrils).
using UnityEngine;

public interface IDiggableTerrain
{
    TerrainType TypeAt(Vector3 worldPoint);
    void RequestDig(Vector3 worldPoint, float strength, float radius, Vector3 hitNormal, TerrainType[] breakable);
}
