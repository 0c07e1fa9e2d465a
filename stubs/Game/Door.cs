// Stand-in for the game's Door (host program, not rebuilt): a networked door the server opens, closes
// and toggles; the leaf collider blocks the doorway while the door is shut.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class Door : NetworkBehaviour
{
    [SerializeField] protected string doorId = "";
    [SerializeField] protected Collider leaf;
    [SerializeField] protected bool startsOpen;
    protected bool _isOpen;
    public bool Locked;

    public string DoorId { get => doorId; set => doorId = value; }
    public Collider Leaf { get => leaf; set => leaf = value; }
    public bool IsOpen => _isOpen;

    protected virtual void Awake()
    {
        SetOpen(startsOpen);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ServerOpen()
    {
        SetOpen(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ServerClose()
    {
        SetOpen(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerToggle()
    {
        if (Locked)
            return;
        if (_isOpen)
            ServerClose();
        else
            ServerOpen();
    }

    protected void SetOpen(bool open)
    {
        _isOpen = open;
        if (leaf != null)
            leaf.enabled = !open;
    }
}
