// Stand-in for the game's SwingDoor (host program, not rebuilt): a hinged door; its doorway box marks
// the opening, and opening swings the leaf out of the way.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SwingDoor : Door
{
    [SerializeField] protected BoxCollider _doorwayCollider;
    [SerializeField] protected float swingAngle = 95f;

    public BoxCollider DoorwayCollider { get => _doorwayCollider; set => _doorwayCollider = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ServerOpen()
    {
        if (Locked)
            return;
        SetOpen(true);
        if (leaf != null)
            leaf.transform.localRotation = Quaternion.Euler(0f, swingAngle, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ServerClose()
    {
        SetOpen(false);
        if (leaf != null)
            leaf.transform.localRotation = Quaternion.identity;
    }
}
