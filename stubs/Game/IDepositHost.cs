// Stand-in for the game's IDepositHost (host program, not rebuilt): what owns a field of buried
// deposits (the egg's deposit manager).
using UnityEngine;

public interface IDepositHost
{
    Transform HostTransform { get; }
    void OnDepositFreed(TerrainDepositManager.Deposit deposit);
}
