// Stand-in for the game's DepositMachine (host program, not rebuilt): the story sales chute; its intake
// trigger's handler sells an item that falls in on the server for its scrap value.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class DepositMachine : NetworkBehaviour
{
    [SerializeField] private CollisionEventForwarder intakeTrigger;

    public int SoldCount { get; private set; }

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
        SoldCount++;
        IncrementalTools.CrewMoney += item.scrapValue;
        if (item.netId != 0)
            NetworkServer.Destroy(item.gameObject);
        else
            Object.Destroy(item.gameObject);
    }
}
