// Stand-in for the game's EggTerrainSync (host program, not rebuilt): the networked front of the
// egg terrain. Every dig path ends in one EggTerrain.ApplyTerraform call whose callback credits the
// removed volume to the digger's tank; the server's heal pass is busy, with the heal director, until it ends.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class EggTerrainSync : NetworkBehaviour, IDiggableTerrain
{
    [SerializeField] private EggTerrain terrain;
    private bool _healBusy;

    public EggTerrain Terrain
    {
        get { return terrain != null ? terrain : terrain = GetComponent<EggTerrain>(); }
        set { terrain = value; }
    }

    public bool ServerHealBusy => _healBusy;
    public int Digs { get; private set; }

    public bool ServerWorldBusy
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return _healBusy || (Terrain != null && Terrain.MeshesSettling); }
    }

    public TerrainType TypeAt(Vector3 worldPoint)
    {
        if (Terrain == null || Terrain.TypeRegistry == null) return null;
        return Terrain.TypeRegistry.GetType(Terrain.GetTerrainTypeAt(worldPoint));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte BuildBreakMask(TerrainType[] breakable)
    {
        byte mask = 0;
        TerrainType[] types = Terrain != null && Terrain.TypeRegistry != null ? Terrain.TypeRegistry.Types : null;
        if (types == null || breakable == null) return mask;
        for (int i = 0; i < types.Length && i < 8; i++)
            if (types[i] != null && Array.IndexOf(breakable, types[i]) >= 0) mask |= (byte)(1 << i);
        return mask;
    }

    // A client sends the dig to the server; the host carves at once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestDig(Vector3 worldPoint, float weight, float radius, Vector3 hitNormal, TerrainType[] breakable)
    {
        if (Terrain == null) return;
        Vector3 local = Terrain.transform.InverseTransformPoint(worldPoint);
        byte mask = BuildBreakMask(breakable);
        if (!isServer)
        {
            CmdRequestDig(local, weight, radius, worldPoint, hitNormal, mask);
            return;
        }
        NetworkConnectionToClient digger = NetworkServer.localConnection as NetworkConnectionToClient;
        Digs++;
        Terrain.ApplyTerraform(local, weight, radius, mask, null,
            (volume, layer) => Mined(digger, worldPoint, volume, layer));
    }

    /// <summary>
    /// In this stub the call runs the server-side body at once, in the caller's own process, with
    /// connectionToClient as the sender; a Mirror command called on a client is instead sent to the
    /// server and run there.
    /// </summary>
    public void CmdRequestDig(Vector3 localPoint, float effectiveWeight, float radius, Vector3 worldPoint,
        Vector3 hitNormal, byte breakMask)
    {
        UserCode_CmdRequestDig__Vector3__Single__Single__Vector3__Vector3__Byte__NetworkConnectionToClient(
            localPoint, effectiveWeight, radius, worldPoint, hitNormal, breakMask, connectionToClient);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdRequestDig__Vector3__Single__Single__Vector3__Vector3__Byte__NetworkConnectionToClient(
        Vector3 localPoint, float effectiveWeight, float radius, Vector3 worldPoint, Vector3 hitNormal,
        byte breakMask, NetworkConnectionToClient sender)
    {
        if (Terrain == null || IncrementalTank.ServerIsFull(sender)) return;
        Digs++;
        Terrain.ApplyTerraform(localPoint, effectiveWeight, radius, breakMask, null,
            (volume, layer) => Mined(sender, worldPoint, volume, layer));
    }

    // Mining rigs dig on the server; false when nothing was removed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerRigDig(Vector3 worldPoint, float weight, float radius)
    {
        if (Terrain == null || radius <= 0f) return false;
        Vector3 local = Terrain.transform.InverseTransformPoint(worldPoint);
        Digs++;
        float removed = Terrain.ApplyTerraform(local, weight, radius, byte.MaxValue, null,
            (volume, layer) => { RigMined += volume; Agitate(worldPoint, volume); });
        return removed > 0f;
    }

    public float RigMined { get; set; }

    // The removed volume goes to the digger's tank and stirs the egg's agitation.
    private static void Mined(NetworkConnectionToClient digger, Vector3 at, float volume, int layer)
    {
        IncrementalTank.ServerCreditDig(digger, at, volume, layer);
        Agitate(at, volume);
    }

    private static void Agitate(Vector3 at, float volume)
    {
        if (AgitationManager.instance != null) AgitationManager.instance.OnServerMined(at, volume);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestExplosionDig(Vector3 worldPoint, float weight, float radius, ulong creditSteamId)
    {
        if (Terrain == null) return;
        Vector3 local = Terrain.transform.InverseTransformPoint(worldPoint);
        Digs++;
        Terrain.ApplyTerraform(local, weight, radius, byte.MaxValue, null,
            (volume, layer) =>
            {
                IncrementalTank.ServerCreditBlastDig(creditSteamId, worldPoint, volume, layer, radius);
                Agitate(worldPoint, volume);
            });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestTerraform(Vector3 worldPoint, float weight, float radius)
    {
        if (Terrain == null) return;
        CmdRequestTerraform(Terrain.transform.InverseTransformPoint(worldPoint), weight, radius, 0);
    }

    /// <summary>
    /// As with CmdRequestDig, the body runs at once where it is called, with no send to the server,
    /// unlike a Mirror command.
    /// </summary>
    public void CmdRequestTerraform(Vector3 localPoint, float effectiveWeight, float radius, byte mode)
    {
        UserCode_CmdRequestTerraform__Vector3__Single__Single__Byte(localPoint, effectiveWeight, radius, mode);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdRequestTerraform__Vector3__Single__Single__Byte(Vector3 localPoint,
        float effectiveWeight, float radius, byte mode)
    {
        if (Terrain == null || effectiveWeight <= 0f || radius <= 0f) return;
        Terraforms++;
        Terrain.RebuildBatch();
    }

    public int Terraforms { get; private set; }

    // The terrain heals back, its pockets kept carved.
    public IEnumerator ServerHeal(CarvePrimitive[] localPockets)
    {
        if (Terrain == null) yield break;
        EggHealDirector director = EggHealDirector.instance;
        _healBusy = true;
        if (director != null) director.Track(1);
        try
        {
            yield return Terrain.HealRoutine(localPockets);
        }
        finally
        {
            _healBusy = false;
            if (director != null) director.Track(-1);
        }
    }

    // Carves the pocket a freed deposit leaves behind.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float ServerMineForDeposit(Vector3 localPoint, float weight, float radius, CarvePrimitive[] shape)
    {
        if (Terrain == null) return 0f;
        return Terrain.ApplyTerraform(localPoint, weight, radius, byte.MaxValue, shape, null);
    }
}
