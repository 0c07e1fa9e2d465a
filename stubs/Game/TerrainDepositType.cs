// Stand-in for the game's TerrainDepositType (host program, not rebuilt): one kind of buried
// deposit and the item it frees as.
using UnityEngine;

public class TerrainDepositType : ScriptableObject
{
    public ResourceType resourceType;
    public FreedDeposit freedDepositPrefab;
    public float radius = 0.1f;
}
