// Stand-in for the game's Bed (host program, not rebuilt): a bed in a crew member's quarters; using it
// asks the server to put the player to sleep there.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Bed : Interactable
{
    [SerializeField] Transform sleepPoint;

    public override string PromptKey => "Sleep";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CanInteract(PlayerItemHolder holder)
    {
        return isActiveAndEnabled && holder != null && holder.Player != null && !holder.Player.IsAsleep;
    }

    public override void Interact(PlayerItemHolder holder)
    {
        if (!CanInteract(holder)) return;
        Vector3 at = sleepPoint != null ? sleepPoint.position : transform.position;
        holder.Player.UserCode_CmdRequestSleepInBed__Vector3(at);
    }
}
