// Stand-in for the game's PipeLeak (host program, not rebuilt): one leak point of a burst pipe that
// a player patches by interacting with it.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PipeLeak : Interactable
{
    [SerializeField] private BurstPipe pipe;

    public BurstPipe Pipe
    {
        get { return pipe; }
        set { pipe = value; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CanInteract(PlayerItemHolder holder)
    {
        return base.CanInteract(holder) && pipe != null && pipe.IsLeakOpen(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(PlayerItemHolder holder)
    {
        if (pipe == null || !pipe.IsLeakOpen(this)) return;
        int index = Array.IndexOf(pipe.Leaks, this);
        pipe.Network_patchedMask = pipe.Network_patchedMask | (1 << index);
    }
}
