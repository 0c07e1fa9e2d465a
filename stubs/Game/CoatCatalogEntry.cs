// Stand-in for the game's CoatCatalogEntry (host program, not rebuilt): one coat in the catalog: id,
// name key, colour, swatch, price and whether every player owns it from the start.
using System;
using UnityEngine;

[Serializable]
public class CoatCatalogEntry
{
    public string id;
    public string nameKey;
    public Color color = Color.white;
    public Sprite swatch;
    public int priceCents;
    public bool ownedByDefault;
}
