// Stand-in for the game's CoatCatalog (host program, not rebuilt): the coat list asset; the first 64
// entries fit the owned-coat bit mask.
using System;
using UnityEngine;

public class CoatCatalog : ScriptableObject
{
    [SerializeField] private CoatCatalogEntry[] entries = Array.Empty<CoatCatalogEntry>();
    [SerializeField] private int defaultEquippedIndex;

    public CoatCatalogEntry[] Entries { get => entries; set => entries = value ?? Array.Empty<CoatCatalogEntry>(); }
    public int Count => entries.Length;
    public int DefaultEquippedIndex { get => defaultEquippedIndex; set => defaultEquippedIndex = value; }

    public CoatCatalogEntry Get(int index)
    {
        return index >= 0 && index < entries.Length ? entries[index] : null;
    }

    public int IndexOf(string id)
    {
        if (string.IsNullOrEmpty(id))
            return -1;
        for (int i = 0; i < entries.Length; i++)
            if (entries[i] != null && entries[i].id == id)
                return i;
        return -1;
    }

    public ulong DefaultOwnedMask
    {
        get
        {
            ulong mask = 0;
            for (int i = 0; i < entries.Length && i < 64; i++)
                if (entries[i] != null && entries[i].ownedByDefault)
                    mask |= 1UL << i;
            return mask;
        }
    }
}
