// Stand-in for the game's IncrementalSave (host program, not rebuilt): fills an incremental world save
// from the running lab (egg number, terrain grid, items loose or carried but no live chickens, coats, pipes,
// delivery orders, tanks) and applies one back to it (server).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public static class IncrementalSave
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Collect(IncrementalWorldSaveData data)
    {
        data.mode = GameModeKind.Incremental;
        data.egg.number = IncrementalEgg.Number;
        EggTerrain[] terrains = Object.FindObjectsByType<EggTerrain>(FindObjectsSortMode.None);
        if (terrains.Length > 0 && terrains[0] != null)
        {
            data.egg.terrain.snapshot.numChunks = terrains[0].NumChunks;
            data.egg.terrain.snapshot.pointsPerChunk = terrains[0].PointsPerChunk;
        }
        data.items.Clear();
        foreach (NetworkIdentity identity in NetworkServer.spawned.Values)
        {
            if (identity == null || !identity.TryGetComponent(out HeldItem item) || item is Chicken) continue;
            SavedItem saved = new SavedItem { assetId = identity.assetId, position = item.transform.position, rotation = item.transform.rotation };
            Dictionary<string, string> table = item.GetItemSaveData();
            if (table != null)
                foreach (KeyValuePair<string, string> pair in table) { saved.keys.Add(pair.Key); saved.values.Add(pair.Value); }
            data.items.Add(saved);
        }
        if (CoatWardrobeManager.instance != null) data.coats = CoatWardrobeManager.instance.GetSaveData();
        foreach (BurstPipe pipe in BurstPipe.All)
        {
            if (pipe == null || string.IsNullOrEmpty(pipe.SaveId)) continue;
            SavedPipe saved = new SavedPipe { id = pipe.SaveId };
            foreach (KeyValuePair<string, string> pair in pipe.GetSaveData()) { saved.keys.Add(pair.Key); saved.values.Add(pair.Value); }
            data.pipes.Add(saved);
        }
        data.deliveries = ShopDelivery.Collect();
        if (IncrementalTank.Instance != null) data.tanks = IncrementalTank.Instance.GetSaveData();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Apply(IncrementalWorldSaveData data)
    {
        if (data == null) return;
        if (!NetworkServer.active) return;
        if (CoatWardrobeManager.instance != null) CoatWardrobeManager.instance.LoadSaveData(data.coats);
        foreach (SavedPipe saved in data.pipes)
        {
            BurstPipe pipe = saved == null ? null : BurstPipe.All.FirstOrDefault(p => p != null && p.SaveId == saved.id);
            if (pipe == null) continue;
            Dictionary<string, string> table = new Dictionary<string, string>();
            for (int i = 0; i < saved.keys.Count && i < saved.values.Count; i++) table[saved.keys[i]] = saved.values[i];
            pipe.ApplySaveData(table);
        }
        ShopDelivery.LoadSaveData(data.deliveries);
        if (IncrementalTank.Instance != null) IncrementalTank.Instance.LoadSaveData(data.tanks);
        foreach (SavedItem saved in data.items)
        {
            if (saved == null || !NetworkClient.prefabs.TryGetValue(saved.assetId, out GameObject prefab) || prefab == null) continue;
            GameObject spawned = Object.Instantiate(prefab, saved.position, saved.rotation);
            if (spawned.TryGetComponent(out HeldItem item))
            {
                Dictionary<string, string> table = new Dictionary<string, string>();
                for (int i = 0; i < saved.keys.Count && i < saved.values.Count; i++) table[saved.keys[i]] = saved.values[i];
                item.ApplyItemSaveData(table);
            }
            NetworkServer.Spawn(spawned);
        }
    }
}
