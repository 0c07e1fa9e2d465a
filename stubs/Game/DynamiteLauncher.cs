// Stand-in for the game's DynamiteLauncher (host program, not rebuilt): a thumper-type tool that
// fires a lit dynamite charge out of the shooter's pocket; the server lights the charge with the shooter's
// credit.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class DynamiteLauncher : Thumper
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdLaunch__NetworkIdentity__Vector3__Quaternion__Vector3__NetworkConnectionToClient(
        NetworkIdentity charge, Vector3 position, Quaternion rotation, Vector3 velocity,
        NetworkConnectionToClient sender)
    {
        if (charge == null || !charge.TryGetComponent(out Dynamite dynamite)) return;
        if (dynamite.Holder != null)
        {
            dynamite.Holder.networkSync.ServerTakeItem(dynamite);
            dynamite.ServerReleaseToWorld();
        }
        dynamite.transform.SetPositionAndRotation(position, rotation);
        if (dynamite.TryGetComponent(out Rigidbody body)) body.linearVelocity = velocity;
        dynamite.Ignite(IncrementalTank.ServerSteamId(sender));
    }
}
