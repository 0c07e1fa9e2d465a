// Stand-in for the serializers Mirror's weaver generates into the game's assembly (host program, not
// rebuilt): fills the Writer<T>/Reader<T> slots of the game's own messages.
using System;
using Mirror;

public static class GeneratedNetworkCode
{
    static bool done;

    public static void Init()
    {
        if (done) return;
        done = true;
        Writer<VersionAuthenticator.ModeMessage>.write = (writer, message) =>
        {
            writer.WriteByte((byte)message.mode);
            writer.WriteInt(message.eggNumber);
        };
        Reader<VersionAuthenticator.ModeMessage>.read = reader => new VersionAuthenticator.ModeMessage
        {
            mode = (GameModeKind)reader.ReadByte(),
            eggNumber = reader.ReadInt()
        };
        Writer<WorldEventMessage>.write = (writer, message) =>
        {
            writer.WriteByte(message.kind);
            writer.WriteInt(message.index);
            writer.WriteBytesAndSize(message.payload);
        };
        Reader<WorldEventMessage>.read = reader => new WorldEventMessage
        {
            kind = reader.ReadByte(),
            index = reader.ReadInt(),
            payload = reader.ReadBytesAndSize() ?? Array.Empty<byte>()
        };
    }
}
