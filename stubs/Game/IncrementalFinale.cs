// Stand-in for the game's IncrementalFinale (host program, not rebuilt): the end of the authored
// egg sequence; the server begins it after the last egg (its caller does so only when there is no
// overtime).
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class IncrementalFinale : NetworkBehaviour
{
    public bool Begun { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerBegin()
    {
        if (Begun) return false;
        EggSequence sequence = IncrementalEgg.Recipes;
        if (sequence != null && IncrementalEgg.Number < sequence.eggs.Length) return false;
        Begun = true;
        return true;
    }
}
