// Stand-in for the game's TerrainLayerSet (host program, not rebuilt): a set of terrain layers a hit
// effect applies to.
using System;

[Serializable]
public struct TerrainLayerSet
{
    public TerrainType[] layers;

    public TerrainLayerSet(params TerrainType[] layers)
    {
        this.layers = layers;
    }

    public TerrainType[] Layers => layers;

    public bool Contains(TerrainType layer)
    {
        return layers != null && layer != null && Array.IndexOf(layers, layer) >= 0;
    }
}
