// Stand-in for the game's ScannerRig (host program, not rebuilt): a planted rig that scans the egg
// for deposits when the server asks.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ScannerRig : HeldItem
{
    [SerializeField] private float range = 3f;

    public int DepositsFound { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerScan()
    {
        DepositsFound = 0;
        foreach (TerrainDepositManager manager in Object.FindObjectsByType<TerrainDepositManager>(FindObjectsSortMode.None))
            foreach (TerrainDepositManager.Deposit deposit in manager.Deposits)
                if (!deposit.freed && (manager.HostTransform.TransformPoint(deposit.localPosition) - transform.position).sqrMagnitude <= range * range)
                    DepositsFound++;
        return DepositsFound > 0;
    }
}
