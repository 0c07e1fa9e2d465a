/*
 * Server-side gate and cleanup: a remote client becomes ready only after reporting the matching
 * peer version, and session end clears verified peers and run state.
 */
using HarmonyLib;
using Mirror;

namespace EndlessContainment;

[HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.OnServerReady))]
internal static class CheckRecipeVersion {
    static bool Prefix(NetworkConnectionToClient conn) {
        // Inactive runs, the host's own connection and verified clients proceed normally, while
        // any other client is disconnected and the game's ready handling is skipped.
        if (!Run.Active || conn == NetworkServer.localConnection
            || Protocol.Verified.Contains(conn)) return true;
        Plugin.Log.LogWarning("A crew member needs the same Endless Containment mod to load this egg.");
        conn.Disconnect();
        return false;
    }
}

[HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.OnServerDisconnect))]
internal static class ForgetPeer {
    /// <summary>
    /// Dropping the connection keeps Verified from holding closed connections across reconnects.
    /// </summary>
    static void Postfix(NetworkConnectionToClient conn) => Protocol.Verified.Remove(conn);
}

[HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.OnStopClient))]
internal static class SessionEndClient {
    /// <summary>
    /// On a host, stopping the client side leaves the run alone, because OnStopServer clears it.
    /// </summary>
    static void Postfix() { if (!NetworkServer.active) Run.Clear(); }
}

[HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.OnStopServer))]
internal static class SessionEndServer {
    static void Postfix() => Run.Clear();
}
