// Stand-in for the game's InteractionStation (host program, not rebuilt): a seat or console a player
// enters; the server admits one occupant at a time, until they leave. The occupant's CurrentStation is
// the station while they are in it.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class InteractionStation : NetworkBehaviour
{
    protected Player _occupant;
    protected double _enteredAt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanEnter(Player player)
    {
        return isActiveAndEnabled && player != null && (_occupant == null || _occupant == player);
    }

    // On the host the command arrives from the local connection.
    public void CmdRequestEnter(uint playerNetId, double requestTime)
    {
        UserCode_CmdRequestEnter__UInt32__Double__NetworkConnectionToClient(playerNetId, requestTime, NetworkServer.localConnection);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdRequestEnter__UInt32__Double__NetworkConnectionToClient(uint playerNetId, double requestTime, NetworkConnectionToClient sender)
    {
        Player player = null;
        if (NetworkServer.spawned.TryGetValue(playerNetId, out NetworkIdentity identity) && identity != null)
            player = identity.GetComponent<Player>();
        if (!CanEnter(player))
            return;
        _occupant = player;
        player.CurrentStation = this;
        _enteredAt = requestTime;
        OnEntered(player);
    }

    protected virtual void OnEntered(Player player)
    {
    }

    // The occupant's leave request frees the station.
    public void CmdRequestLeave(uint playerNetId)
    {
        Player player = _occupant;
        if (player == null || player.netId != playerNetId)
            return;
        _occupant = null;
        player.CurrentStation = null;
        OnLeft(player);
    }

    protected virtual void OnLeft(Player player)
    {
    }
}
