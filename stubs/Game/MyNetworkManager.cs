// Stand-in for the game's MyNetworkManager (host program, not rebuilt): the game's Mirror network
// manager. It installs the game's serializers and registers the world event handler on clients.
using Mirror;

public class MyNetworkManager : NetworkManager
{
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
