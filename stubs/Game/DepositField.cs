// Stand-in for the game's DepositField (host program, not rebuilt): the deposits buried in one
// host, their ids and their release.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DepositField
{
    public struct Settings
    {
        public float maxDepositRadius;
        public int maxAttemptsPerDeposit;
        public float burialMargin;
        public float globalMinDistance;
    }

    private readonly IDepositHost _host;
    private readonly List<TerrainDepositManager.Deposit> _deposits = new List<TerrainDepositManager.Deposit>();

    public DepositField(IDepositHost host, int idOffset)
    {
        _host = host;
        IdOffset = idOffset;
    }

    public int IdOffset { get; }
    public List<TerrainDepositManager.Deposit> Deposits => _deposits;
    public IDepositHost Host => _host;

    public TerrainDepositManager.Deposit Find(int depositId)
    {
        int local = depositId - IdOffset;
        return local >= 0 && local < _deposits.Count ? _deposits[local] : null;
    }

    // Loosens a deposit from the terrain; true when it was still buried.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Dislodge(int depositId)
    {
        TerrainDepositManager.Deposit deposit = Find(depositId);
        if (deposit == null || deposit.freed) return false;
        deposit.freed = true;
        _host.OnDepositFreed(deposit);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerFreeForGrab(int depositId)
    {
        TerrainDepositManager.Deposit deposit = Find(depositId);
        if (deposit == null || deposit.freed) return false;
        deposit.freed = true;
        deposit.grabbed = true;
        _host.OnDepositFreed(deposit);
        return true;
    }
}
