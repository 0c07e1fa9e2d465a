// Stand-in for the game's IncrementalTank (host program, not rebuilt): each player's material tank
// in the endless mode. Digs credit their volume (as units under a resource/layer key) to the
// digger's pack up to the capacity; freed deposits are claimed whole; the cash-in machine sells
// the pack entry by entry. The packs are saved with the world and loaded back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class IncrementalTank : MonoBehaviour
{
    public class Pack
    {
        public Dictionary<int, float> units = new Dictionary<int, float>();
        public float total;
        public float cents;
        public bool dirty;
    }

    public static IncrementalTank Instance { get; private set; }
    public static float ServerCapacity = 100f;
    public static float UnitsPerVolume = 100f;

    private readonly Dictionary<ulong, Pack> _packs = new Dictionary<ulong, Pack>();
    private readonly Dictionary<FreedDeposit, ulong> _claims = new Dictionary<FreedDeposit, ulong>();

    private void Awake() { Instance = this; }
    private void OnDestroy() { if (Instance == this) Instance = null; }

    public static ulong ServerSteamId(NetworkConnectionToClient peer)
    {
        if (peer == null || peer.identity == null) return 0ul;
        return peer.identity.TryGetComponent(out PlayerController controller) ? controller.steamId : 0ul;
    }

    private Pack PackOf(ulong id)
    {
        if (!_packs.TryGetValue(id, out Pack pack)) _packs[id] = pack = new Pack();
        return pack;
    }

    public Pack Peek(ulong id) => _packs.TryGetValue(id, out Pack pack) ? pack : null;

    public static float PriceOf(ResourceType resource)
    {
        MaterialPriceList prices = Resources.Load<MaterialPriceList>("Incremental/MaterialPrices");
        MaterialPriceList.MaterialPrice entry = prices?.materials?.FirstOrDefault(m => m != null && m.resource == resource);
        return entry != null ? entry.centsPerUnit : 1f;
    }

    public static bool ServerIsFull(NetworkConnectionToClient peer)
    {
        ulong id = ServerSteamId(peer);
        Pack pack = Instance != null && id != 0 ? Instance.Peek(id) : null;
        return pack != null && pack.total >= ServerCapacity;
    }

    public static void ServerCreditDig(NetworkConnectionToClient peer, Vector3 at, float volume, int typeId)
    {
        ServerCredit(ServerSteamId(peer), volume, typeId);
    }

    public static void ServerCreditBlastDig(ulong steamId, Vector3 at, float volume, int typeId, float radius)
    {
        ServerCredit(steamId, volume, typeId);
    }

    // Adds what fits below the capacity; returns the units credited.
    private static float ServerCredit(ulong steamId, float volume, int typeId)
    {
        if (Instance == null || steamId == 0 || !(volume > 0f)) return 0f;
        Pack pack = Instance.PackOf(steamId);
        float room = Mathf.Min(volume * UnitsPerVolume, ServerCapacity - pack.total);
        if (!(room > 0f)) return 0f;
        ResourceType resource = ResourceOf(typeId);
        int key = TankKey.Of(resource, Mathf.Max(0, typeId));
        pack.units.TryGetValue(key, out float held);
        pack.units[key] = held + room;
        pack.total += room;
        pack.cents += room * PriceOf(resource);
        pack.dirty = true;
        return room;
    }

    private static ResourceType ResourceOf(int typeId)
    {
        foreach (EggTerrain terrain in UnityEngine.Object.FindObjectsByType<EggTerrain>(FindObjectsSortMode.None))
        {
            TerrainType type = terrain.TypeRegistry != null ? terrain.TypeRegistry.GetType(typeId) : null;
            if (type != null) return type.resourceType;
        }
        return ResourceType.Flesh;
    }

    public static bool GoesInTank(FreedDeposit item)
    {
        return item != null && item.Resource != ResourceType.None;
    }

    public static bool ServerHasDeposit(ulong steamId)
    {
        return Instance != null && Instance._claims.Any(c => c.Key != null && c.Value == steamId);
    }

    // The largest entry of the pack is sold next.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerNextToSell(ulong steamId, out int key, out float units)
    {
        key = 0;
        units = 0f;
        Pack pack = Peek(steamId);
        if (pack == null) return false;
        foreach (KeyValuePair<int, float> entry in pack.units)
            if (entry.Value > units)
            {
                key = entry.Key;
                units = entry.Value;
            }
        return units > 0.001f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerHasToSell(ulong steamId)
    {
        return ServerHasDeposit(steamId) || ServerNextToSell(steamId, out _, out _);
    }

    // Removes one entry and returns its value in cents.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int ServerSell(ulong steamId, int key)
    {
        Pack pack = Peek(steamId);
        if (pack == null || !pack.units.TryGetValue(key, out float units)) return 0;
        pack.units.Remove(key);
        pack.total = Mathf.Max(0f, pack.total - units);
        float value = units * PriceOf(TankKey.TypeOf(key));
        pack.cents = Mathf.Max(0f, pack.cents - value);
        pack.dirty = true;
        return Mathf.RoundToInt(value);
    }

    public List<SavedTank> GetSaveData()
    {
        return _packs.Select(p => new SavedTank { player = p.Key, keys = p.Value.units.Keys.ToList(), units = p.Value.units.Values.ToList(), total = p.Value.total, cents = p.Value.cents }).ToList();
    }

    public void LoadSaveData(List<SavedTank> data)
    {
        _packs.Clear();
        foreach (SavedTank saved in data ?? new List<SavedTank>())
        {
            if (saved == null || saved.player == 0) continue;
            Pack pack = PackOf(saved.player);
            for (int i = 0; i < saved.keys.Count && i < saved.units.Count; i++) pack.units[saved.keys[i]] = saved.units[i];
            pack.total = saved.total;
            pack.cents = saved.cents;
            pack.dirty = true;
        }
    }
}
