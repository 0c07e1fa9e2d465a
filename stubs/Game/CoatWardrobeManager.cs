// Stand-in for the game's CoatWardrobeManager (host program, not rebuilt): which coats each player owns
// and wears, synced to every peer; buying and equipping run on the server, and the coat save goes
// through GetSaveData and LoadSaveData.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class CoatWardrobeManager : NetworkBehaviour
{
    public static CoatWardrobeManager instance;
    public static Action<ulong> AnyCoatChanged;

    [SerializeField] private CoatCatalog _catalog;
    private readonly SyncList<CoatOwnership> _entries = new SyncList<CoatOwnership>();

    public CoatCatalog Catalog { get => _catalog; set => _catalog = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private int EntryIndex(ulong steamId)
    {
        for (int i = 0; i < _entries.Count; i++)
            if (_entries[i].steamId == steamId)
                return i;
        return -1;
    }

    // Tints an outfit with a coat's colour (white for a coat the catalog lacks).
    public static void Tint(Renderer outfit, int coatIndex)
    {
        CoatCatalogEntry entry = instance != null && instance._catalog != null ? instance._catalog.Get(coatIndex) : null;
        var block = new MaterialPropertyBlock();
        outfit.GetPropertyBlock(block);
        block.SetColor("_CoatColor", entry != null ? entry.color : Color.white);
        outfit.SetPropertyBlock(block);
    }

    public int ServerEnsureEntry(ulong steamId)
    {
        int index = EntryIndex(steamId);
        if (index >= 0)
            return index;
        _entries.Add(new CoatOwnership { steamId = steamId, ownedMask = 0, equipped = _catalog != null ? _catalog.DefaultEquippedIndex : 0 });
        return _entries.Count - 1;
    }

    public ulong GetStoredMask(ulong steamId)
    {
        int index = EntryIndex(steamId);
        return index >= 0 ? _entries[index].ownedMask : 0UL;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ulong GetOwnedMask(ulong steamId)
    {
        return GetStoredMask(steamId) | (_catalog != null ? _catalog.DefaultOwnedMask : 0UL);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOwned(ulong steamId, int coatIndex)
    {
        if (coatIndex < 0 || coatIndex >= 64 || _catalog == null || coatIndex >= _catalog.Count)
            return false;
        return (GetOwnedMask(steamId) & (1UL << coatIndex)) != 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<int> GetOwnedIndices(ulong steamId)
    {
        var result = new List<int>();
        ulong mask = GetOwnedMask(steamId);
        int count = _catalog != null ? Math.Min(64, _catalog.Count) : 0;
        for (int i = 0; i < count; i++)
            if ((mask & (1UL << i)) != 0)
                result.Add(i);
        return result;
    }

    public int GetEquipped(ulong steamId)
    {
        int index = EntryIndex(steamId);
        return index >= 0 ? _entries[index].equipped : (_catalog != null ? _catalog.DefaultEquippedIndex : 0);
    }

    // The money is taken by the shop before this is called.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerBuy(ulong steamId, int coatIndex)
    {
        if (steamId == 0 || coatIndex < 0 || coatIndex >= 64 || _catalog == null || coatIndex >= _catalog.Count || IsOwned(steamId, coatIndex))
            return false;
        int index = ServerEnsureEntry(steamId);
        CoatOwnership entry = _entries[index];
        entry.ownedMask |= 1UL << coatIndex;
        _entries[index] = entry;
        AnyCoatChanged?.Invoke(steamId);
        return true;
    }

    public bool ServerEquip(ulong steamId, int coatIndex)
    {
        if (!IsOwned(steamId, coatIndex))
            return false;
        int index = ServerEnsureEntry(steamId);
        CoatOwnership entry = _entries[index];
        entry.equipped = coatIndex;
        _entries[index] = entry;
        AnyCoatChanged?.Invoke(steamId);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CoatSaveData GetSaveData()
    {
        var data = new CoatSaveData();
        foreach (CoatOwnership entry in _entries)
        {
            var ids = new List<string>();
            for (int i = 0; i < 64 && _catalog != null && i < _catalog.Count; i++)
                if ((entry.ownedMask & (1UL << i)) != 0 && _catalog.Get(i) != null)
                    ids.Add(_catalog.Get(i).id);
            CoatCatalogEntry equipped = _catalog != null ? _catalog.Get(entry.equipped) : null;
            data.players.Add(new CoatPlayerSaveEntry { steamId = entry.steamId, ownedCoatIds = ids.ToArray(), equippedCoatId = equipped?.id });
        }
        return data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadSaveData(CoatSaveData data)
    {
        _entries.Clear();
        if (data?.players == null || _catalog == null)
            return;
        foreach (CoatPlayerSaveEntry player in data.players)
        {
            if (player == null || player.steamId == 0)
                continue;
            ulong mask = 0;
            foreach (string id in player.ownedCoatIds ?? Array.Empty<string>())
            {
                int index = _catalog.IndexOf(id);
                if (index >= 0 && index < 64)
                    mask |= 1UL << index;
            }
            int equipped = _catalog.IndexOf(player.equippedCoatId);
            bool allowed = equipped >= 0 && equipped < 64 && ((mask | _catalog.DefaultOwnedMask) & (1UL << equipped)) != 0;
            _entries.Add(new CoatOwnership { steamId = player.steamId, ownedMask = mask, equipped = allowed ? equipped : _catalog.DefaultEquippedIndex });
        }
        AnyCoatChanged?.Invoke(0);
    }
}
