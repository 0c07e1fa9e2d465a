// Stand-in for the game's ToolTierList (host program, not rebuilt): the tool shop's catalogue, one
// tier per buyable tool (key, prefab, price, family role, what it can break).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ToolTierList : ScriptableObject
{
    public enum Role
    {
        None,
        Sharp,
        Soft
    }

    [Serializable]
    public class Tier
    {
        public string key;
        public string displayName;
        public HeldItem prefab;
        public int priceCents;
        public int recycleCents;
        public Role role;
        public float power = 1f;
        public bool hidden;
        public bool stocked;
        public int unlockAtEgg;
        public TerrainType[] breaks = Array.Empty<TerrainType>();
    }

    public Tier[] tiers = Array.Empty<Tier>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int IndexOf(string key)
    {
        if (string.IsNullOrEmpty(key) || tiers == null) return -1;
        for (int i = 0; i < tiers.Length; i++)
            if (tiers[i] != null && tiers[i].key == key) return i;
        return -1;
    }
}
