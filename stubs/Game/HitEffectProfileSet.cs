// Stand-in for the game's HitEffectProfileSet (host program, not rebuilt): picks the hit effect for
// an impact by surface, terrain layer (material) and effectiveness; the first matching entry wins.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitEffectProfileSet : ScriptableObject
{
    [Serializable]
    public class Entry
    {
        public SurfaceType surface;
        public TerrainLayerSet layers;
        public bool effectiveOnly;
        public HitEffectProfile profile;
    }

    public Entry[] entries = Array.Empty<Entry>();
    public HitEffectProfile fallback;

    // Entries naming layers are tried first (the hit's layer must be in the set), then entries for
    // any layer of the surface; the fallback when nothing matches.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitEffectProfile Resolve(ImpactSurface hit)
    {
        for (int i = 0; i < entries.Length; i++)
        {
            Entry entry = entries[i];
            if (!Applies(entry, hit) || entry.layers.Layers == null || entry.layers.Layers.Length == 0) continue;
            if (entry.layers.Contains(hit.layer)) return entry.profile;
        }
        for (int i = 0; i < entries.Length; i++)
        {
            Entry entry = entries[i];
            if (Applies(entry, hit) && (entry.layers.Layers == null || entry.layers.Layers.Length == 0))
                return entry.profile;
        }
        return fallback;
    }

    private static bool Applies(Entry entry, ImpactSurface hit)
    {
        return entry != null && entry.surface == hit.surface && (!entry.effectiveOnly || hit.effective);
    }
}
