// Stand-in for the game's VersionAuthenticator (host program, not rebuilt): on connect the server
// tells the client the session's game mode and egg number in a ModeMessage; the client takes the mode
// and the egg number and is accepted, so both are known before the client connect callback runs.
using Mirror;

public class VersionAuthenticator : NetworkAuthenticator
{
    public struct ModeMessage : NetworkMessage
    {
        public GameModeKind mode;
        public int eggNumber;
    }

    static VersionAuthenticator() { GeneratedNetworkCode.Init(); }

    public override void OnStartClient()
    {
        NetworkClient.ReplaceHandler<ModeMessage>(OnModeMessage, false);
    }

    public override void OnServerAuthenticate(NetworkConnectionToClient conn)
    {
        conn.Send(new ModeMessage { mode = GameMode.Current, eggNumber = IncrementalEgg.Number });
        ServerAccept(conn);
    }

    public override void OnClientAuthenticate()
    {
    }

    void OnModeMessage(ModeMessage message)
    {
        GameMode.Set(message.mode);
        IncrementalEgg.Number = message.eggNumber;
        ClientAccept();
    }
}
