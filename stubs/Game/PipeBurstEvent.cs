// Stand-in for the game's PipeBurstEvent (host program, not rebuilt): a pipe bursts and floods the lab
// until its leaks are patched (a loaded leak resumes the event); stripping eggshell was the story's
// objective for the repair.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PipeBurstEvent : WorldEvent
{
    BurstPipe _pipe;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool ServerCanRun()
    {
        return !BurstPipe.AnyLeaking && BurstPipe.All.Any(p => p != null && p.CanBurst);
    }

    protected override void OnServerBegin()
    {
        _pipe = BurstPipe.All.FirstOrDefault(p => p != null && p.CanBurst);
        if (_pipe != null) _pipe.ServerBurst();
    }

    public override void ServerTick()
    {
        if (!BurstPipe.AnyLeaking) ServerRequestEnd();
    }

    // A loaded leak: the event runs again (the director's bit is set by the caller) on the leaking pipe.
    public void ServerResume()
    {
        _running = true;
        _pipe = BurstPipe.All.FirstOrDefault(p => p != null && p.IsLeaking);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ShellStripped()
    {
        if (_pipe != null) _pipe.ServerPatchAll();
    }
}
