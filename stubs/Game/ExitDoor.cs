// Stand-in for the game's ExitDoor (host program, not rebuilt): the story ending's exit; receiving the
// last chicken, or the debug run, opens it and ends the shift.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class ExitDoor : NetworkBehaviour
{
    [SerializeField] private Door door;
    public bool EndingStarted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerReceiveChicken(HeldItem chicken)
    {
        if (chicken != null)
            NetworkServer.Destroy(chicken.gameObject);
        BeginEnding();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerDebugRun()
    {
        BeginEnding();
    }

    private void BeginEnding()
    {
        EndingStarted = true;
        if (door != null)
            door.ServerOpen();
    }
}
