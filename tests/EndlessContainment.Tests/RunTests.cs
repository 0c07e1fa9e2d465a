/*
 * Checks how a run's seed and first egg are made, saved, loaded, sent to peers and dropped. An
 * empty slot starts a fresh run with a new seed each time. A save without the mod's fields starts
 * the run after its egg, and an unknown schema is refused. The host appends the run to the mode
 * header and disconnects a peer that never says Ready. A client reads the run from that header and
 * drops it when it stops. The client manager is kept in a field so Dispose can stop it before the
 * base disposal stops the host session.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Mirror;
using UnityEngine;
using Xunit;

namespace EndlessContainment.Tests;

public class RunTests : SessionTest
{
    private MyNetworkManager client;

    public override void Dispose()
    {
        if (client != null) client.StopClient();
        base.Dispose();
    }

    /// <summary>
    /// Builds a minimal save with mode 1 and the egg number, then appends fields, which must start
    /// with a comma. For example, Saved(7, "") gives {"mode":1,"egg":{"number":7}}.
    /// </summary>
    private static string Saved(int egg, string fields) => "{\"mode\":1,\"egg\":{\"number\":" + egg + "}" + fields + "}";

    [Fact]
    public void AnEmptySlotStartsAFreshRunAndASavedRunKeepsItsSeedAndFirstEgg()
    {
        // The slot is deleted first, so the host starts from an empty slot.
        SaveSlots.Delete(40);
        HostSession.Start(40, true);
        Assert.True(Run.Active);
        Assert.Equal((0, 0), (Run.FirstEgg, IncrementalEgg.Number));
        int fresh = Run.Seed;
        HostSession.Stop();
        HostSession.Start(40, true);
        // Starting again on the same slot picks another seed.
        Assert.NotEqual(fresh, Run.Seed);
        HostSession.Stop();

        SaveSlots.Write(41, Saved(5, ",\"containmentSchema\":1,\"containmentSeed\":1234,\"containmentFirstEgg\":3"));
        HostSession.Start(41, false);
        Assert.Equal((1234, 3, 5), (Run.Seed, Run.FirstEgg, IncrementalEgg.Number));
        Assert.True(Run.Current);
    }

    [Fact]
    public void ASaveWithoutModFieldsStartsAfterItsEggAndAnUnknownSchemaRefuses()
    {
        SaveSlots.Write(42, Saved(7, ""));
        HostSession.Start(42, false);
        // With none of the mod's fields, the run starts after the saved egg, so egg 7 gives a
        // first egg of 8 and the run is not current.
        Assert.Equal(8, Run.FirstEgg);
        Assert.False(Run.Current);
        HostSession.Stop();

        SaveSlots.Write(43, Saved(7, ",\"containmentSchema\":2,\"containmentSeed\":1234"));
        // Schema 2 throws while starting, and no run is left configured.
        var refused = Assert.Throws<InvalidDataException>(() => HostSession.Start(43, false));
        Assert.Equal("This save needs a different Endless Containment version.", refused.Message);
        Assert.False(Run.Configured);
    }

    [Fact]
    public void AModdedPeerIsVerifiedAndGetsTheRunWhileAnotherIsTurnedAway()
    {
        HostSession.Start(44, true);
        var modded = new NetworkConnectionToClient(1);
        NetworkServer.OnConnected(modded);
        var header = new NetworkReader(modded.Sent.Single(m => m.type == typeof(VersionAuthenticator.ModeMessage)).payload);
        Assert.Equal(GameModeKind.Incremental, Protocol.BaseRead(header).mode);
        // After the base ModeMessage, the header carries a uint, the schema 1, the seed and the
        // first egg, with no bytes left over.
        Assert.Equal((0x31434E45u, 1, Run.Seed, Run.FirstEgg, 0),
            (header.ReadUInt(), header.ReadInt(), header.ReadInt(), header.ReadInt(), header.Remaining));
        NetworkServer.Receive(modded, new Protocol.Ready { version = Protocol.PeerVersion });
        NetworkServer.ClientReady(modded);
        Assert.True(modded.isReady);

        var plain = new NetworkConnectionToClient(2);
        NetworkServer.OnConnected(plain);
        int mark = LogMark;
        // This peer never sent Ready, so making it ready disconnects it and logs why.
        NetworkServer.ClientReady(plain);
        Assert.True(plain.isDisconnected);
        Assert.Contains("A crew member needs the same Endless Containment mod to load this egg.", LogSince(mark));

        HostSession.Stop();
        Assert.False(Run.Configured);
    }

    [Fact]
    public void AClientTakesTheRunFromTheHeaderRefusesABadOneAndDropsItWhenItStops()
    {
        // Builds a raw mode message: the two-byte id, a base ModeMessage for egg 2, then four ints
        // for the marker, the given version, seed 777 and first egg 4.
        byte[] Mode(int version)
        {
            var writer = new NetworkWriter();
            writer.WriteUShort(NetworkMessageId<VersionAuthenticator.ModeMessage>.Id);
            Protocol.BaseWrite(writer, new VersionAuthenticator.ModeMessage { mode = GameModeKind.Incremental, eggNumber = 2 });
            foreach (int value in new[] { 0x31434E45, version, 777, 4 }) writer.WriteInt(value);
            return writer.ToArray();
        }
        GameObject net = new GameObject("NetworkManager");
        VersionAuthenticator authenticator = net.AddComponent<VersionAuthenticator>();
        client = net.AddComponent<MyNetworkManager>();
        client.authenticator = authenticator;
        client.autoCreatePlayer = false;

        client.StartClient();
        // Version 2 makes the client disconnect without configuring a run.
        NetworkClient.OnMessage(Mode(2));
        Assert.False(NetworkClient.isConnected);
        Assert.False(Run.Configured);
        client.StopClient();

        client.StartClient();
        // Version 1 sets up the run from the header, sets the egg number and sends Ready back with
        // the peer version.
        NetworkClient.OnMessage(Mode(1));
        Assert.Equal((true, 777, 4, 2), (Run.Active, Run.Seed, Run.FirstEgg, IncrementalEgg.Number));
        Assert.Equal(Protocol.PeerVersion, NetworkClient.connection.SentOf<Protocol.Ready>().Single().version);
        client.StopClient();
        Assert.False(Run.Configured);
    }

    [Fact]
    public void ASaveCarriesTheRunAndALoadPutsItBackWithTheSavedEggsGrid()
    {
        HostSession.Start(45, true);
        // Forcing a power cut and running five seconds gives the save a power timer to carry,
        // which is checked to fall within 1 to 180.
        HostSession.Director.ServerForceRun(HostSession.Director.Events.OfType<PowerCutEvent>().Single(), false);
        Host.Run(5f, 1f);
        int seed = Run.Seed;
        string json = SaveManager.Save(45);
        ContainmentSave saved = JsonUtility.FromJson<ContainmentSave>(json);
        Assert.Equal((1, seed, 0), (saved.containmentSchema, saved.containmentSeed, saved.containmentFirstEgg));
        Assert.InRange(saved.containmentPowerSeconds, 1f, 180f);
        HostSession.Stop();

        // The egg was saved on another grid than the one proposed for it now.
        JsonNode slot = JsonNode.Parse(json);
        // Rewrites the saved grid to 3×3×3, which differs from the grid proposed for the egg now.
        slot["egg"]["terrain"]["snapshot"]["numChunks"] = new JsonObject { ["x"] = 3, ["y"] = 3, ["z"] = 3 };
        SaveSlots.Write(45, slot.ToJsonString());
        HostSession.Start(45, false);
        EggTerrain terrain = HostSession.Lab.Terrain;
        Assert.Equal((seed, 0), (Run.Seed, Run.FirstEgg));
        Assert.Equal(saved.containmentPowerSeconds, Hazards.Remaining);
        Assert.Equal(new Vector3Int(3, 3, 3), terrain.NumChunks);
        IncrementalEgg.ApplyForSwap();
        // The load keeps the saved 3×3×3 grid. ApplyForSwap changes it to 2×2×2.
        Assert.Equal(new Vector3Int(2, 2, 2), terrain.NumChunks);

        // Saved with no jam: none begins in the surveyed lab once the outage is over, and every deposit box is in service.
        Facility facility = Survey();
        // 180 seconds of frames runs past the outage, and no jam starts.
        Host.Run(180f, 1f);
        Assert.False(facility.Jam.IsRunning);
        Assert.All(HostSession.Lab.Boxes, b => Assert.True(b.CanInteract(HostSession.Player.ItemHolder)));
    }
}
