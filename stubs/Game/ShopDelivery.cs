// Stand-in for the game's ShopDelivery (host program, not rebuilt): the delivery hatch above the lab's
// mat. Orders wait in a static queue (rush orders only a moment); the server opens the hatch, drops the
// head order as a DeliveryBox on the mat and closes it again, sending each hatch state to the clients.
// Unopened orders and boxes are saved through Collect and come back through ServerRestore.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class ShopDelivery : NetworkBehaviour
{
    public enum Kind
    {
        Tool,
        Item,
        Mint,
        Morsel
    }

    public class Order
    {
        public Kind kind;
        public string key;
        public bool rush;
        public int paidCents;
    }

    [Serializable]
    public class SaveData
    {
        public int kind;
        public string key;
        public string[] more;
        public bool rush;
        public int paidCents;
    }

    public struct StateMessage : NetworkMessage
    {
        public uint hatch;
        public byte state;
    }

    public const byte Closed = 0, Opening = 1, Dropped = 2;

    public static ShopDelivery Instance { get; private set; }

    private static List<Order> s_queue = new List<Order>();
    private static List<DeliveryBox> s_boxes = new List<DeliveryBox>();
    private static SaveData[] s_pending;

    [SerializeField] private Transform matPoint;
    [SerializeField] private DeliveryBox boxPrefab;
    [SerializeField] private float deliverySeconds = 20f;
    [SerializeField] private float rushSeconds = 1f;
    [SerializeField] private float hatchSeconds = 1f;
    [SerializeField] private SoundDefinition openSound;
    [SerializeField] private SoundDefinition closeSound;
    private byte _state;
    private byte _clientState;
    private float _waitFrom = -1f;
    private float _stateAt;

    public Transform MatPoint { get => matPoint; set => matPoint = value; }
    public bool DoorsOpen { get; private set; }
    public SoundDefinition LastDoorSound { get; private set; }
    public static IReadOnlyList<Order> Queue => s_queue;
    public static IReadOnlyList<DeliveryBox> Boxes => s_boxes;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance != this)
            return;
        Instance = null;
        s_queue.Clear();
        s_boxes.Clear();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        ServerRestore();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        NetworkClient.ReplaceHandler<StateMessage>(OnState);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ServerOrder(Order order)
    {
        if (order == null || string.IsNullOrEmpty(order.key))
            return;
        s_queue.Add(order);
        Recount();
    }

    public static void Recount()
    {
        s_boxes.RemoveAll(box => box == null);
    }

    // Orders still queued, then boxes not yet opened, then saved orders not yet restored.
    public static SaveData[] Collect()
    {
        var result = new List<SaveData>();
        foreach (Order order in s_queue)
            if (order != null)
                result.Add(Save(order));
        foreach (DeliveryBox box in s_boxes)
            if (box != null && box.Order != null && !box.Opened)
                result.Add(Save(box.Order));
        if (s_pending != null)
            foreach (SaveData saved in s_pending)
                if (saved != null)
                    result.Add(saved);
        return result.ToArray();
    }

    public static void LoadSaveData(SaveData[] data)
    {
        s_pending = data != null && data.Length > 0 ? data : null;
    }

    private static SaveData Save(Order order)
    {
        return new SaveData { kind = (int)order.kind, key = order.key, rush = order.rush, paidCents = order.paidCents };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerRestore()
    {
        if (s_pending == null)
            return;
        SaveData[] saved = s_pending;
        s_pending = null;
        foreach (SaveData data in saved)
        {
            if (data == null)
                continue;
            if (!string.IsNullOrEmpty(data.key))
                s_queue.Add(new Order { kind = (Kind)data.kind, key = data.key, rush = true, paidCents = data.paidCents });
            if (data.more != null)
                foreach (string key in data.more)
                    if (!string.IsNullOrEmpty(key))
                        s_queue.Add(new Order { kind = (Kind)data.kind, key = key, rush = true });
        }
        Recount();
    }

    private void Update()
    {
        if (!NetworkServer.active)
            return;
        if (s_pending != null)
            ServerRestore();
        ServerTick();
    }

    public void ServerTick()
    {
        float now = Time.time;
        switch (_state)
        {
            case Closed:
                if (s_queue.Count == 0)
                {
                    _waitFrom = -1f;
                    return;
                }
                if (_waitFrom < 0f)
                    _waitFrom = now;
                if (now - _waitFrom >= (s_queue[0].rush ? rushSeconds : deliverySeconds))
                {
                    _stateAt = now;
                    ServerSendState(Opening);
                }
                break;
            case Opening:
                if (now - _stateAt < hatchSeconds)
                    return;
                if (s_queue.Count > 0)
                {
                    Order order = s_queue[0];
                    s_queue.RemoveAt(0);
                    ServerDrop(order);
                }
                _stateAt = now;
                ServerSendState(Dropped);
                break;
            default:
                if (now - _stateAt < hatchSeconds)
                    return;
                _waitFrom = -1f;
                ServerSendState(Closed);
                break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerSendState(byte state)
    {
        _state = state;
        StateMessage message = default;
        message.hatch = netId;
        message.state = state;
        NetworkServer.SendToAll(message);
    }

    private DeliveryBox ServerDrop(Order order)
    {
        Vector3 at = (matPoint != null ? matPoint.position : transform.position) + Vector3.up * 0.3f;
        Quaternion facing = matPoint != null ? matPoint.rotation : transform.rotation;
        GameObject go = boxPrefab != null
            ? UnityEngine.Object.Instantiate(boxPrefab.gameObject, at, facing)
            : new GameObject("Delivery box");
        go.transform.SetPositionAndRotation(at, facing);
        if (go.GetComponent<NetworkIdentity>() == null)
            go.AddComponent<NetworkIdentity>();
        if (go.GetComponent<Collider>() == null)
            go.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.45f, 0.6f);
        DeliveryBox box = go.GetComponent<DeliveryBox>() ?? go.AddComponent<DeliveryBox>();
        box.Order = order;
        s_boxes.Add(box);
        NetworkServer.Spawn(go);
        Recount();
        box.RpcLanded();
        return box;
    }

    internal static void Forget(DeliveryBox box)
    {
        s_boxes.Remove(box);
        Recount();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnState(StateMessage message)
    {
        ShopDelivery hatch = Instance;
        if (hatch == null)
            return;
        hatch._clientState = message.state;
        hatch.SwingDoors(message.state == Closed ? hatch.closeSound : hatch.openSound);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwingDoors(SoundDefinition sound)
    {
        DoorsOpen = _clientState != Closed;
        LastDoorSound = sound;
    }
}
