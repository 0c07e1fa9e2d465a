// Stand-in for the game's MiningRig (host program, not rebuilt): an autominer item; once planted on
// the egg it digs on the server at a fixed rate until stopped.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MiningRig : HeldItem
{
    private static readonly List<MiningRig> all = new List<MiningRig>();
    public static IReadOnlyList<MiningRig> All => all;

    [SerializeField] private float digInterval = 0.5f;
    [SerializeField] private float digWeight = 0.5f;
    [SerializeField] private float digRadius = 0.3f;
    private bool _planted;
    private bool _loopsPlaying;
    private float _nextDig;
    private EggTerrainSync _terrain;

    public bool IsPlanted => _planted;
    public bool LoopsPlaying => _loopsPlaying;
    public int DigCount { get; private set; }

    private void OnEnable() { all.Add(this); }
    private void OnDisable() { all.Remove(this); }

    public void ServerPlant(EggTerrainSync terrain)
    {
        _terrain = terrain;
        _planted = terrain != null;
        _nextDig = Time.time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!_planted) return;
        _loopsPlaying = true;
        if (isServer && Time.time >= _nextDig)
        {
            _nextDig = Time.time + digInterval;
            ServerDig();
        }
    }

    private void StopLoops()
    {
        _loopsPlaying = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerDig()
    {
        if (_terrain == null) return false;
        DigCount++;
        return _terrain.ServerRigDig(transform.position, digWeight, digRadius);
    }
}
