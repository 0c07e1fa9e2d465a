// Stand-in for the game's HeldItem (host program, not rebuilt): a networked item a player can carry
// in hand or in a pocket slot (it goes with its holder, its colliders off), drop into the world, lock
// against pickup and save as a string table.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class HeldItem : NetworkBehaviour
{
    public bool PickupLocked;
    public int scrapValue;
    [SerializeField] bool canDrop = true;
    [SerializeField] Transform primaryGrip;
    PlayerItemHolder _holder;
    bool _pocketed;

    public bool NetworkPickupLocked { get => PickupLocked; set => PickupLocked = value; }
    public PlayerItemHolder Holder => _holder;
    public bool IsPocketed => _pocketed;
    public bool LiesLoose => _holder == null && !_pocketed;

    public Transform PrimaryGripTransform => primaryGrip;

    public bool CanPlayerDrop() => canDrop;

    public void ServerGiveToHost()
    {
        if (netIdentity != null && NetworkServer.active) netIdentity.RemoveClientAuthority();
    }

    public void ServerRecoverTo(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (TryGetComponent(out Rigidbody body))
        {
            body.position = position;
            body.rotation = rotation;
        }
    }

    public void ServerEnsureNetworkTransform()
    {
    }

    internal void ServerSetHolder(PlayerItemHolder holder, bool pocketed)
    {
        _holder = holder;
        _pocketed = pocketed;
        if (TryGetComponent(out Rigidbody body)) body.isKinematic = holder != null;
        foreach (Collider part in GetComponentsInChildren<Collider>()) part.enabled = holder == null;
        LateUpdate();
    }

    // A carried item goes with its holder, in front of the body at hand height.
    void LateUpdate()
    {
        if (_holder == null || _holder.Player == null) return;
        Transform body = _holder.Player.GetCharacter().transform;
        transform.position = body.position + body.rotation * new Vector3(0f, 1f, 0.6f);
    }

    public virtual void ServerReleaseToWorld()
    {
        ServerSetHolder(null, false);
        if (TryGetComponent(out Rigidbody body)) body.WakeUp();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual Dictionary<string, string> GetItemSaveData()
    {
        Dictionary<string, string> data = new Dictionary<string, string>();
        if (PickupLocked) data["pickupLocked"] = "1";
        return data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ApplyItemSaveData(Dictionary<string, string> data)
    {
        if (data != null && data.TryGetValue("pickupLocked", out string locked)) PickupLocked = locked == "1";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient()
    {
        base.OnStartClient();
        if (TryGetComponent(out Rigidbody body)) body.isKinematic = _holder != null;
    }
}
