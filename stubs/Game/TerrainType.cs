// Stand-in for the game's TerrainType (host program, not rebuilt): one terrain material asset
// (resource, hardness, render material, depth band and vein settings).
using UnityEngine;

public class TerrainType : ScriptableObject
{
    public enum VeinShape
    {
        Blob,
        Curve
    }

    public ResourceType resourceType;
    public Material material;
    public bool hard;
    public TerrainType paintAs;
    public bool isVein;
    public bool sealedFromVeins;
    public float depthThreshold;
    public float boundaryNoiseAmplitude;
    public float boundaryNoiseFrequency;
    public VeinShape veinShape;
    public float veinSeed;
    public float clusterSpacing;
    public float clusterChance;
    public int clusterPiecesMin;
    public int clusterPiecesMax;
    public float clusterRadiusMin;
    public float clusterRadiusMax;
    public float clusterLength;
    public float veinMinDepth;
    public float veinMaxDepth;
    public float veinMinHeight;
    public float vertexMotion = 0.5f;
}
