// Stand-in for the game's ShreddingMachine (host program, not rebuilt): the story shredder; its intake
// trigger's handler shreds an item that falls in on the server.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class ShreddingMachine : NetworkBehaviour
{
    [SerializeField] private CollisionEventForwarder intakeTrigger;

    public int ShreddedCount { get; private set; }

    // Offset from an object's pivot to the centre of its renderers' bounds.
    public static Vector3 BoundsCenterOffset(GameObject target)
    {
        if (target == null)
            return Vector3.zero;
        Renderer[] renderers = target.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0)
            return Vector3.zero;
        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
            bounds.Encapsulate(renderers[i].bounds);
        return bounds.center - target.transform.position;
    }

    // What enters the intake's trigger is passed on to the handler.
    private void Awake()
    {
        intakeTrigger.TriggerEntered += HandleTriggerEnter;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleTriggerEnter(Collider other)
    {
        if (!NetworkServer.active || other == null)
            return;
        HeldItem item = other.GetComponentInParent<HeldItem>();
        if (item == null || !item.LiesLoose)
            return;
        ShreddedCount++;
        if (item.netId != 0)
            NetworkServer.Destroy(item.gameObject);
        else
            Object.Destroy(item.gameObject);
    }
}
