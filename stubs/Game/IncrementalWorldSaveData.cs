// Stand-in for the game's IncrementalWorldSaveData (host program, not rebuilt): the world save of the
// incremental (endless) mode: the egg reached, with its terrain header, plus the items lying in the
// lab with their own save tables, and the players' coats.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class IncrementalWorldSaveData : WorldSaveData
{
    public IncrementalEggSaveData egg = new IncrementalEggSaveData();
    public List<SavedItem> items = new List<SavedItem>();
    public CoatSaveData coats = new CoatSaveData();
}

[Serializable]
public class IncrementalEggSaveData
{
    public int number;
    public EggTerrainSaveData terrain = new EggTerrainSaveData();
}

[Serializable]
public class EggTerrainSaveData
{
    public int formatVersion = 1;
    public TerrainSnapshotHeader snapshot = new TerrainSnapshotHeader();
}

[Serializable]
public class TerrainSnapshotHeader
{
    public Vector3Int numChunks;
    public int pointsPerChunk;
}

[Serializable]
public class SavedItem
{
    public uint assetId;
    public Vector3 position;
    public Quaternion rotation;
    public List<string> keys = new List<string>();
    public List<string> values = new List<string>();
}
