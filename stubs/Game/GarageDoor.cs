// Stand-in for the game's GarageDoor (host program, not rebuilt): a roll-up door; its doorway box marks
// the opening, and opening lifts the leaf.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GarageDoor : Door
{
    [SerializeField] protected BoxCollider _doorwayCollider;

    public BoxCollider DoorwayCollider { get => _doorwayCollider; set => _doorwayCollider = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ServerOpen()
    {
        if (Locked)
            return;
        SetOpen(true);
    }
}
