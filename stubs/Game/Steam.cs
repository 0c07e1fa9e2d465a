// Stand-in for Steam's sign-in (the Steam client the game asks, not rebuilt): each player is signed in
// with a Steam id of their own; here each connection's player gets one, the same in every session.
using Mirror;

public static class Steam
{
    public static ulong IdOf(NetworkConnectionToClient conn) => 76561198000000000UL + (ulong)conn.connectionId;
}
