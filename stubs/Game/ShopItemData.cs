// Stand-in for the game's ShopItemData (host program, not rebuilt): one item the story shop sells: its
// key, name, price and the networked prefab spawned when it is bought.
using UnityEngine;

public class ShopItemData : ScriptableObject
{
    public string key;
    public string displayName;
    public int priceCents;
    public GameObject spawnPrefab;
}
