// Stand-in for the game's CartCargoBed (host program, not rebuilt): slots on a cart or tool rack that
// hold items by net id; stowing parks an item in a free slot, releasing lets it go.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class CartCargoBed : NetworkBehaviour
{
    [SerializeField] private Transform[] slots = new Transform[0];
    private readonly SyncList<uint> _slotItems = new SyncList<uint>();

    public Transform[] Slots { get => slots; set => slots = value ?? new Transform[0]; }
    public SyncList<uint> SlotItems => _slotItems;

    private void Awake()
    {
        while (_slotItems.Count < slots.Length)
            _slotItems.Add(0u);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerStow(HeldItem bucket)
    {
        if (bucket == null || bucket.netId == 0)
            return false;
        while (_slotItems.Count < slots.Length)
            _slotItems.Add(0u);
        for (int i = 0; i < _slotItems.Count; i++)
        {
            if (_slotItems[i] != 0u)
                continue;
            _slotItems[i] = bucket.netId;
            if (bucket.TryGetComponent(out Rigidbody body))
                body.isKinematic = true;
            if (i < slots.Length && slots[i] != null)
                bucket.transform.SetPositionAndRotation(slots[i].position, slots[i].rotation);
            return true;
        }
        return false;
    }

    public void ServerReleaseSlot(int slot, bool dropPhysics)
    {
        if (slot < 0 || slot >= _slotItems.Count || _slotItems[slot] == 0u)
            return;
        uint id = _slotItems[slot];
        _slotItems[slot] = 0u;
        if (dropPhysics && NetworkServer.spawned.TryGetValue(id, out NetworkIdentity identity) && identity != null &&
            identity.TryGetComponent(out Rigidbody body))
            body.isKinematic = false;
    }
}
