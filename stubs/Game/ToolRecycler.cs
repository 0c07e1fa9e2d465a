// Stand-in for the game's ToolRecycler (host program, not rebuilt): a tool dropped into the hopper is
// taken on the server, carried along the intake into the machine and paid out to the crew at its tier's
// recycle price; the clients get a message to play the shredding.
using System.Collections;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class ToolRecycler : NetworkBehaviour
{
    public struct RecycleMessage : NetworkMessage
    {
        public float delay;
        public Color[] colors;
    }

    private static ToolRecycler s_instance;

    [SerializeField] private Transform enterStart;
    [SerializeField] private Transform enterEnd;
    [SerializeField] private CollisionEventForwarder detectionTrigger;
    [SerializeField] private float _onlyDroppedWithin = 2f;
    [SerializeField] private float placementSeconds = 0.6f;
    [SerializeField] private float conveyorSeconds = 1.4f;
    private HeldItem _taking;

    public Transform EnterStart { get => enterStart; set => enterStart = value; }
    public Transform EnterEnd { get => enterEnd; set => enterEnd = value; }
    public CollisionEventForwarder DetectionTrigger { get => detectionTrigger; set => Hook(value); }
    public string LastRecycledKey { get; private set; }
    public string LastRecycledName { get; private set; }
    public int LastPaidCents { get; private set; }
    public int ClientMessages { get; private set; }

    private void Awake()
    {
        s_instance = this;
        Hook(detectionTrigger);
    }

    private void OnDestroy()
    {
        if (s_instance == this)
            s_instance = null;
        if (detectionTrigger != null)
            detectionTrigger.TriggerEntered -= OnHopper;
    }

    private void Hook(CollisionEventForwarder forwarder)
    {
        if (detectionTrigger != null)
            detectionTrigger.TriggerEntered -= OnHopper;
        detectionTrigger = forwarder;
        if (detectionTrigger != null)
            detectionTrigger.TriggerEntered += OnHopper;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        NetworkClient.ReplaceHandler<RecycleMessage>(OnRecycle);
    }

    private static void OnRecycle(RecycleMessage message)
    {
        if (s_instance != null)
            s_instance.ClientMessages++;
    }

    // Only loose items with a tier are taken, one at a time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHopper(Collider other)
    {
        if (!NetworkServer.active || _taking != null || other == null)
            return;
        HeldItem item = other.GetComponentInParent<HeldItem>();
        if (item == null || !item.LiesLoose)
            return;
        int tier = IncrementalTools.TierIndexOf(item);
        if (tier < 0)
            return;
        StartCoroutine(ServerTake(item, tier));
    }

    private IEnumerator ServerTake(HeldItem item, int tier)
    {
        _taking = item;
        IncrementalTools tools = IncrementalTools.Instance;
        Vector3 from = item.transform.position;
        Vector3 entry = enterStart != null ? enterStart.position : transform.position;
        Vector3 exit = enterEnd != null ? enterEnd.position : transform.position;
        float place = Mathf.Max(0.05f, placementSeconds);
        float belt = Mathf.Max(0.05f, conveyorSeconds);
        NetworkServer.SendToAll(new RecycleMessage { delay = place, colors = new Color[0] });
        for (float elapsed = 0f; elapsed < place + belt; elapsed += Time.deltaTime)
        {
            if (item == null)
            {
                _taking = null;
                yield break;
            }
            Place(item, elapsed < place ? Vector3.Lerp(from, entry, elapsed / place) : Vector3.Lerp(entry, exit, (elapsed - place) / belt));
            yield return null;
        }
        if (item != null && tools != null)
        {
            int cents = tools.RecycleCents(tier);
            string name = tools.NameArg(tier);
            string key = tools.List.tiers[tier].key;
            IncrementalTools.CrewMoney += cents;
            LastPaidCents = cents;
            LastRecycledName = name;
            LastRecycledKey = key;
            if (item.netId != 0)
                NetworkServer.Destroy(item.gameObject);
            else
                Object.Destroy(item.gameObject);
        }
        _taking = null;
    }

    private static void Place(HeldItem item, Vector3 position)
    {
        if (item == null)
            return;
        if (item.TryGetComponent(out Rigidbody body))
        {
            body.isKinematic = true;
            body.position = position;
        }
        item.transform.position = position;
    }
}
