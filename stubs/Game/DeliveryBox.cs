// Stand-in for the game's DeliveryBox (host program, not rebuilt): a parcel dropped on the delivery mat
// carrying one shop order; opening it on the server hands the order's key to IncrementalTools, which
// spawns what was ordered, and removes the box.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class DeliveryBox : NetworkBehaviour
{
    private ShopDelivery.Order _order;
    private bool _opened;

    public ShopDelivery.Order Order { get => _order; set => _order = value; }
    public bool Opened => _opened;
    public int LandedCount { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLanded()
    {
        LandedCount++;
    }

    public void CmdOpen()
    {
        if (NetworkServer.active)
            ServerUnbox();
    }

    public bool ServerUnbox()
    {
        if (_opened || _order == null)
            return false;
        _opened = true;
        IncrementalTools tools = IncrementalTools.Instance;
        bool spawned = tools != null && tools.ServerSpawnDelivered(_order.key, transform.position, transform.rotation);
        ShopDelivery.Forget(this);
        if (netId != 0)
            NetworkServer.Destroy(gameObject);
        else
            Object.Destroy(gameObject);
        return spawned;
    }

    private void OnDestroy()
    {
        ShopDelivery.Forget(this);
    }
}
