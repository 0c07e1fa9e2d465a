// Stand-in for the game's PlayerItemHolder (host program, not rebuilt): the player's hands: what is
// held and pocketed, where the player aims, and what the aim ray would interact with (trigger volumes on
// the Ignore Raycast layer are not in the interact layers), and the Interact press that acts on it.
using System.Linq;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class PlayerItemHolder : NetworkBehaviour
{
    public enum InteractTarget
    {
        None,
        Item,
        Interactable,
        Station
    }

    [SerializeField] internal NetworkItemSync networkSync;
    [SerializeField] Vector3 aimOrigin;
    [SerializeField] Quaternion aimRotation = Quaternion.identity;
    [SerializeField] LayerMask interactLayers = Physics.DefaultRaycastLayers;
    [SerializeField] float interactRange = 2.5f;

    public float InteractRange => interactRange;
    public Player Player => GetComponent<Player>();
    public HeldItem CurrentItem => Sync != null ? Sync.HeldLocal : null;
    NetworkItemSync Sync => networkSync != null ? networkSync : networkSync = GetComponent<NetworkItemSync>();

    public HeldItem SlotItem(int slot) => Sync != null ? Sync.PocketItem(slot) : null;

    // The player object's item sync is wired in when the holder wakes.
    void Awake() => networkSync = Sync;

    public void Aim(Vector3 origin, Quaternion rotation)
    {
        aimOrigin = origin;
        aimRotation = rotation;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public InteractTarget FindInteractTarget(out RaycastHit hit, out Component target)
    {
        target = null;
        if (!Physics.Raycast(aimOrigin, aimRotation * Vector3.forward, out hit, interactRange, interactLayers, QueryTriggerInteraction.Collide))
            return InteractTarget.None;
        HeldItem item = hit.collider.GetComponentInParent<HeldItem>();
        if (item != null && item != CurrentItem && item.Holder == null && !item.PickupLocked)
        {
            target = item;
            return InteractTarget.Item;
        }
        Interactable interactable = hit.collider.GetComponentInParent<Interactable>();
        if (interactable != null && interactable.CanInteract(this))
        {
            target = interactable;
            return InteractTarget.Interactable;
        }
        CashInMachine box = hit.collider.GetComponentInParent<CashInMachine>();
        if (box != null && box.CanInteract(this))
        {
            target = box;
            return InteractTarget.Interactable;
        }
        DeliveryBox crate = hit.collider.GetComponentInParent<DeliveryBox>();
        if (crate != null && !crate.Opened)
        {
            target = crate;
            return InteractTarget.Interactable;
        }
        InteractionStation station = hit.collider.GetComponentInParent<InteractionStation>();
        if (station != null)
        {
            target = station;
            return InteractTarget.Station;
        }
        return InteractTarget.None;
    }

    // The Interact press: picks up the item the aim finds, or uses, opens or enters what it finds.
    public Component OnInteractPressed()
    {
        FindInteractTarget(out _, out Component target);
        switch (target)
        {
            case HeldItem item: Sync.UserCode_CmdPickUp__UInt32(item.netId); break;
            case Interactable thing: thing.Interact(this); break;
            case CashInMachine box: box.Interact(this); break;
            case DeliveryBox crate: crate.CmdOpen(); break;
            case InteractionStation station: station.CmdRequestEnter(Player.netId, NetworkTime.time); break;
        }
        return target;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryFindItemPastStations(out HeldItem found)
    {
        found = null;
        RaycastHit[] hits = Physics.RaycastAll(aimOrigin, aimRotation * Vector3.forward, interactRange, interactLayers, QueryTriggerInteraction.Collide);
        foreach (RaycastHit candidate in hits.OrderBy(h => h.distance))
        {
            HeldItem item = candidate.collider.GetComponentInParent<HeldItem>();
            if (item == null || item == CurrentItem || item.Holder != null) continue;
            if (item.PickupLocked) continue;
            found = item;
            return true;
        }
        return false;
    }
}
