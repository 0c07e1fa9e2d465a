// Stand-in for the game's EggShellSync (host program, not rebuilt): the networked front of the
// shell. Server hits report to the agitation gauge and send chunk hits; queued breaks send one hit
// per frame, a blast's reaching the chunks within its radius; a chunk hit RPC damages the chunk and
// reports it loose.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class EggShellSync : NetworkBehaviour
{
    private class Break
    {
        public Vector3 point;
        public NetworkConnectionToClient hitter;
        public bool blast;
        public int hitsLeft;
    }

    [SerializeField] private EggShellManager _shell;
    [SerializeField] private float hitDamage = 0.34f;
    [SerializeField] private float hitReach = 0.6f;
    private float _blastReach;
    private readonly List<Break> _pending = new List<Break>();
    private bool _swapping;

    public EggShellManager Shell
    {
        get { return _shell != null ? _shell : _shell = GetComponent<EggShellManager>(); }
        set { _shell = value; }
    }

    public int PeelHits { get; private set; }
    public int LooseChunks { get; private set; }

    public bool ServerWorldBusy
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return _swapping || _pending.Count > 0; }
    }

    private static Action<Vector3> Reporter()
    {
        AgitationManager agitation = AgitationManager.instance;
        return agitation != null ? agitation.OnServerShellHit : (Action<Vector3>)(point => { });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerProcessHit(Vector3 point, NetworkConnectionToClient hitter)
    {
        Action<Vector3> report = Reporter();
        report(point);
        SendHit(hitter, null, false, point);
    }

    // A client's tool hit on the shell (on the host the command arrives from the local connection).
    public void CmdHitShell(Vector3 point)
    {
        UserCode_CmdHitShell__Vector3__NetworkConnectionToClient(point, NetworkServer.localConnection);
    }

    public void UserCode_CmdHitShell__Vector3__NetworkConnectionToClient(Vector3 point, NetworkConnectionToClient sender)
    {
        ServerProcessHit(point, sender);
    }

    // A strong hit starts a break that spreads over three frames.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerStartBreak(Vector3 point, NetworkConnectionToClient hitter)
    {
        Action<Vector3> report = Reporter();
        report(point);
        _pending.Add(new Break { point = point, hitter = hitter, hitsLeft = 3 });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerBlastBreak(Vector3 centre, float radius)
    {
        _blastReach = radius;
        _pending.Add(new Break { point = centre, blast = true, hitsLeft = Mathf.Max(1, Mathf.CeilToInt(radius * 3f)) });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerProcessPeelHit(Vector3 point, NetworkConnectionToClient earner)
    {
        PeelHits++;
        SendHit(earner, null, false, point);
    }

    private void Update()
    {
        if (isServer) AdvanceBreaks();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AdvanceBreaks()
    {
        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            Break entry = _pending[i];
            entry.hitsLeft--;
            if (entry.hitsLeft <= 0) _pending.RemoveAt(i);
            SendHit(entry.hitter, null, entry.blast, entry.point);
        }
    }

    // Sends one hit on the chunk nearest the point to every client (the host runs it at once); with no
    // chunk within reach (a tool's, or the last blast's radius) the hit names none (-1) and damages nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendHit(NetworkConnectionToClient hitter, MiningRig rig, bool blast, Vector3 point)
    {
        if (Shell == null) return;
        EggShellChunk chunk = Shell.Nearest(point, blast ? _blastReach : hitReach);
        RpcHitChunk(chunk != null ? chunk.ChunkId : -1, blast ? 1f : hitDamage);
    }

    public void RpcHitChunk(int chunkId, float damage)
    {
        UserCode_RpcHitChunk__Int32__Single(chunkId, damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_RpcHitChunk__Int32__Single(int chunkId, float damage)
    {
        if (Shell != null && Shell.ApplyHit(chunkId, damage)) OnChunkLoose(chunkId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnChunkLoose(int chunkId)
    {
        LooseChunks++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginEggSwap()
    {
        _swapping = true;
        _pending.Clear();
    }

    public void EndEggSwap()
    {
        _swapping = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStopServer()
    {
        base.OnStopServer();
        _pending.Clear();
    }
}
