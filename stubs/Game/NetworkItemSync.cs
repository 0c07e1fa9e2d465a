// Stand-in for the game's NetworkItemSync (host program, not rebuilt): the server's record of what a
// player holds in hand (synced as a netId) and in each pocket slot, with the pickup and drop commands.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class NetworkItemSync : NetworkBehaviour
{
    public const int Slots = 9;
    static readonly List<NetworkItemSync> serverSyncs = new List<NetworkItemSync>();
    public static IReadOnlyList<NetworkItemSync> ServerSyncs => serverSyncs;

    uint syncedHeldItemNetId;
    HeldItem _held;
    readonly HeldItem[] _pockets = new HeldItem[Slots];

    public uint NetworksyncedHeldItemNetId { get => syncedHeldItemNetId; set => syncedHeldItemNetId = value; }
    public ulong SteamId => TryGetComponent(out PlayerController controller) ? controller.steamId : 0ul;
    PlayerItemHolder Holder => GetComponent<PlayerItemHolder>();

    void OnEnable() { if (!serverSyncs.Contains(this)) serverSyncs.Add(this); }
    void OnDisable() => serverSyncs.Remove(this);

    public HeldItem ServerHeldItem() => _held;
    public HeldItem HeldLocal => _held;
    public HeldItem PocketItem(int slot) => slot >= 0 && slot < Slots ? _pockets[slot] : null;

    public void ServerClearHeldItem()
    {
        _held = null;
        syncedHeldItemNetId = 0;
    }

    public void ServerTakeItem(HeldItem item)
    {
        if (item == null) return;
        if (_held == item) ServerClearHeldItem();
        for (int i = 0; i < Slots; i++) if (_pockets[i] == item) _pockets[i] = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerPutInHands(HeldItem item)
    {
        if (item == null || item.PickupLocked || (item.Holder != null && item.Holder != Holder)) return false;
        ServerTakeItem(item);
        if (_held != null) ServerPutInPocket(_held);
        _held = item;
        syncedHeldItemNetId = item.netId;
        item.ServerSetHolder(Holder, false);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerPutInPocket(HeldItem item)
    {
        if (item == null || item.PickupLocked) return false;
        int free = System.Array.IndexOf(_pockets, null);
        if (free < 0) return false;
        ServerTakeItem(item);
        _pockets[free] = item;
        item.ServerSetHolder(Holder, true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdPickUp__UInt32(uint itemNetId)
    {
        HeldItem item = Find(itemNetId);
        if (item == null || item.PickupLocked) return;
        ServerPutInHands(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdPickUpToPocket__UInt32(uint itemNetId)
    {
        HeldItem item = Find(itemNetId);
        if (item == null || item.PickupLocked) return;
        ServerPutInPocket(item);
    }

    // The player lets go of the item in their hands: it falls from where they held it.
    public void UserCode_CmdDrop()
    {
        HeldItem item = _held;
        if (item == null) return;
        ServerClearHeldItem();
        item.ServerReleaseToWorld();
    }

    static HeldItem Find(uint itemNetId)
    {
        if (!NetworkServer.spawned.TryGetValue(itemNetId, out NetworkIdentity identity) || identity == null) return null;
        return identity.GetComponent<HeldItem>();
    }
}
