/*
 * Network lifecycle hooks: host and client both install the handshake serializers, the host
 * records clients whose Ready message carries the matching version, and a connecting remote client
 * sends that message.
 */
using HarmonyLib;
using Mirror;

namespace EndlessContainment;

[HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.OnStartServer))]
internal static class ServerStart {
    static void Postfix() {
        // A server started without a resolved run still resolves its slot, which runs Run.Select
        // through SlotPatch, with newGame true when the slot has no save.
        if (GameMode.IsIncremental && !Run.Configured)
            IncrementalEgg.ResolveForHost(SaveSlots.SelectedSlot,
                !SaveSlots.SlotExists(SaveSlots.SelectedSlot), 0);
        Protocol.Install();
        // A Ready with the wrong version is ignored, so CheckRecipeVersion later disconnects that
        // client.
        NetworkServer.RegisterHandler<Protocol.Ready>((conn, msg) => {
            if (msg.version == Protocol.PeerVersion) Protocol.Verified.Add(conn);
        }, requireAuthentication: true);
    }
}

[HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.OnStartClient))]
internal static class ClientStart {
    static void Postfix() => Protocol.Install();
}

[HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.OnClientConnect))]
internal static class ClientHello {
    static void Prefix() {
        // Only a remote client with an active run sends Ready, since the host's own connection is
        // let through without it.
        if (Run.Active && !NetworkServer.active)
            NetworkClient.Send(new Protocol.Ready { version = Protocol.PeerVersion });
    }
}
