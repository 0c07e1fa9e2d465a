// Stand-in for the game's BurstPipe (host program, not rebuilt): a lab pipe that can burst open at
// its leak points; each leak is patched separately (a bit in the patched mask) until all are.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class BurstPipe : NetworkBehaviour
{
    private static readonly List<BurstPipe> all = new List<BurstPipe>();
    public static Action<BurstPipe> FullyPatched;

    [SerializeField] private PipeLeak[] leaks = Array.Empty<PipeLeak>();
    [SerializeField] private Door door;
    [SerializeField] private string saveId = "";
    [SerializeField] private int repairCost = 1;
    private bool _burst;
    private int _patchedMask;

    public static IReadOnlyList<BurstPipe> All => all;
    public static bool AnyLeaking => all.Any(p => p != null && p.IsLeaking);

    public PipeLeak[] Leaks
    {
        get { return leaks; }
        set { leaks = value ?? Array.Empty<PipeLeak>(); }
    }

    public Door Door
    {
        get { return door; }
        set { door = value; }
    }

    public string SaveId
    {
        get { return saveId; }
        set { saveId = value; }
    }

    public int LeakCount => leaks.Length;
    public int RepairCost => repairCost;
    public bool IsLeaking => _burst && !AllPatched;
    public bool AllPatched => leaks.Length > 0 && _patchedMask == (1 << leaks.Length) - 1;

    public int Network_patchedMask
    {
        get { return _patchedMask; }
        set
        {
            _patchedMask = value;
            if (_burst && AllPatched)
            {
                _burst = false;
                FullyPatched?.Invoke(this);
            }
        }
    }

    public bool CanBurst
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return isActiveAndEnabled && !_burst && leaks.Length > 0; }
    }

    private void OnEnable() { all.Add(this); }
    private void OnDisable() { all.Remove(this); }

    public void ServerBurst()
    {
        _burst = true;
        _patchedMask = 0;
    }

    public bool IsLeakOpen(PipeLeak leak)
    {
        int index = Array.IndexOf(leaks, leak);
        return IsLeaking && index >= 0 && (_patchedMask & (1 << index)) == 0;
    }

    public void ServerPatchAll()
    {
        Network_patchedMask = (1 << leaks.Length) - 1;
    }

    public void ServerResetIntact()
    {
        _burst = false;
        _patchedMask = 0;
    }

    public Dictionary<string, string> GetSaveData()
    {
        return new Dictionary<string, string>
        {
            ["burst"] = _burst ? "1" : "0",
            ["patched"] = _patchedMask.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplySaveData(Dictionary<string, string> data)
    {
        if (data == null) return;
        _burst = data.TryGetValue("burst", out string burst) && burst == "1";
        _patchedMask = data.TryGetValue("patched", out string patched) && int.TryParse(patched, out int mask) ? mask : 0;
    }
}
