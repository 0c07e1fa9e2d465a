// Stand-in for the game's MyNetworkManager (host program, not rebuilt): the game's Mirror network
// manager. It installs the game's serializers, registers the world event handler on clients, and
// reports server-ready connections.
using System;
using Mirror;

public class MyNetworkManager : NetworkManager
{
    public static event Action<NetworkConnectionToClient> ServerReady;

    static MyNetworkManager() { GeneratedNetworkCode.Init(); }

    public override void OnStartServer()
    {
        base.OnStartServer();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        EventDirector.RegisterClientHandler();
    }

    public override void OnClientConnect()
    {
        base.OnClientConnect();
    }

    public override void OnServerReady(NetworkConnectionToClient conn)
    {
        base.OnServerReady(conn);
        ServerReady?.Invoke(conn);
    }

    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        base.OnServerDisconnect(conn);
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
    }
}
