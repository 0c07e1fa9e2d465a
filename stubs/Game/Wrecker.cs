// Stand-in for the game's Wrecker (host program, not rebuilt): a heavy tool that is launched, lands
// with a dig and can strike players.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class Wrecker : HeldItem
{
    public int Landings { get; private set; }
    public int Launches { get; private set; }
    public int PlayerStrikes { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Land()
    {
        Landings++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdLaunch__Vector3__Single__Boolean(Vector3 direction, float force, bool charged)
    {
        Launches++;
        if (TryGetComponent(out Rigidbody body)) body.linearVelocity = direction * force;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdStrikePlayer__NetworkIdentity__Vector3__Single__NetworkConnectionToClient(
        NetworkIdentity target, Vector3 point, float force, NetworkConnectionToClient sender)
    {
        if (target != null) PlayerStrikes++;
    }
}
