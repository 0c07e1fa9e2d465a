// Stand-in for the game's ToolboxRefillMachine (host program, not rebuilt): refills a toolbox put into
// it, for a fee, over a few seconds.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class ToolboxRefillMachine : NetworkBehaviour
{
    [SerializeField] private int refillCents = 2500;
    [SerializeField] private float refillSeconds = 3f;
    private float _doneAt = -1f;

    public bool Refilling => _doneAt >= 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerStartRefill(HeldItem toolbox)
    {
        if (toolbox == null || Refilling || IncrementalTools.CrewMoney < refillCents)
            return false;
        IncrementalTools.CrewMoney -= refillCents;
        _doneAt = Time.time + refillSeconds;
        return true;
    }

    private void Update()
    {
        if (_doneAt >= 0f && Time.time >= _doneAt)
            _doneAt = -1f;
    }
}
