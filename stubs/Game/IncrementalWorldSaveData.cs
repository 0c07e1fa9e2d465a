// Stand-in for the game's IncrementalWorldSaveData (host program, not rebuilt): the world save of the
// incremental (endless) mode: the egg reached, with its terrain header, plus the items lying in the
// lab with their own save tables, the players' coats, each pipe's table, the delivery orders and the
// players' tank contents.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class IncrementalWorldSaveData : WorldSaveData
{
    public IncrementalEggSaveData egg = new IncrementalEggSaveData();
    public List<SavedItem> items = new List<SavedItem>();
    public CoatSaveData coats = new CoatSaveData();
    public List<SavedPipe> pipes = new List<SavedPipe>();
    public ShopDelivery.SaveData[] deliveries = new ShopDelivery.SaveData[0];
    public List<SavedTank> tanks = new List<SavedTank>();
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

[Serializable]
public class SavedPipe
{
    public string id;
    public List<string> keys = new List<string>();
    public List<string> values = new List<string>();
}

[Serializable]
public class SavedTank
{
    public ulong player;
    public List<int> keys = new List<int>();
    public List<float> units = new List<float>();
    public float total;
    public float cents;
}
