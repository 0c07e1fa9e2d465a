// Stand-in for the game's QuartersDoor (host program, not rebuilt): the door of a player's quarters,
// opened and closed by the server.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class QuartersDoor : NetworkBehaviour
{
    [SerializeField] protected BoxCollider _doorwayCollider;
    [SerializeField] protected Collider leaf;
    private bool _isOpen;

    public bool IsOpen => _isOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerOpen()
    {
        _isOpen = true;
        if (leaf != null)
            leaf.enabled = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerClose()
    {
        _isOpen = false;
        if (leaf != null)
            leaf.enabled = true;
    }
}
