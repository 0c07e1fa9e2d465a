// Stand-in for the game's ShopItemData (host program, not rebuilt): one item the story shop sells: its
// key and the networked prefab spawned when it is bought.
using UnityEngine;

public class ShopItemData : ScriptableObject
{
    public string key;
    public GameObject spawnPrefab;
}
