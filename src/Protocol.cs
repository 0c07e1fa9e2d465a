/*
 * Hooks Mirror's serializers for the game-mode handshake message so that Run can append the layout
 * header, and defines a Ready message through which clients report their peer version. Verified
 * holds the connections whose Ready carried PeerVersion, and the server checks this set before
 * letting a client become ready.
 */
using System;
using System.Collections.Generic;
using Mirror;

namespace EndlessContainment;

internal static class Protocol {
    internal const int PeerVersion = 3;
    internal static readonly HashSet<NetworkConnectionToClient> Verified = new();
    internal static Action<NetworkWriter, VersionAuthenticator.ModeMessage> BaseWrite;
    internal static Func<NetworkReader, VersionAuthenticator.ModeMessage> BaseRead;

    internal struct Ready : NetworkMessage { public int version; }

    internal static void Install() {
        // This guards against a second install: when the delegate already is Run.WriteHeader, the
        // stored base writer is kept, because capturing it again would make WriteHeader call
        // itself.
        if (Writer<VersionAuthenticator.ModeMessage>.write != new Action<NetworkWriter, VersionAuthenticator.ModeMessage>(Run.WriteHeader)) {
            BaseWrite = Writer<VersionAuthenticator.ModeMessage>.write ?? throw new InvalidOperationException("Missing game-mode writer.");
            Writer<VersionAuthenticator.ModeMessage>.write = Run.WriteHeader;
        }
        if (Reader<VersionAuthenticator.ModeMessage>.read != new Func<NetworkReader, VersionAuthenticator.ModeMessage>(Run.ReadHeader)) {
            BaseRead = Reader<VersionAuthenticator.ModeMessage>.read ?? throw new InvalidOperationException("Missing game-mode reader.");
            Reader<VersionAuthenticator.ModeMessage>.read = Run.ReadHeader;
        }
        // Ready travels as a single int, which is read back the same way.
        Writer<Ready>.write = (writer, value) => writer.WriteInt(value.version);
        Reader<Ready>.read = reader => new Ready { version = reader.ReadInt() };
    }
}
