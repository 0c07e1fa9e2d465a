// Jobs 16-19: containment tremor, floor claim, the egg is listening and backbeat, each started the way
// the plug-in starts it (the hazard loop when the gauge is full, or the F7 menu's debug tab) on a
// hosted run of the lab scene.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using EZCameraShake;
using Mirror;
using UnityEngine;
using Xunit;

namespace EndlessContainment.Tests;

public class EventTests : SessionTest
{
    /// <summary>
    /// Save slot shared by every test here. The backbeat test saves to it and then restarts from it
    /// with loading.
    /// </summary>
    private const int Slot = 19;
    /// <summary>
    /// Step length in seconds used for Host.Step and Host.Run.
    /// </summary>
    private const float Dt = 0.1f;
    /// <summary>
    /// Config entries changed by OnlyInPool or Setting, each with its value before the change.
    /// Dispose writes them back in insertion order, so if one entry were recorded twice, the later
    /// record would win.
    /// </summary>
    private readonly List<(ConfigEntry<bool> entry, bool value)> restore = new List<(ConfigEntry<bool>, bool)>();
    /// <summary>
    /// Error and exception log texts gathered during a test. Every test ends by asserting this list
    /// is empty.
    /// </summary>
    private readonly List<string> errors = new List<string>();

    /// <summary>
    /// Subscribes to Unity's log for the test's lifetime. Dispose unsubscribes.
    /// </summary>
    public EventTests() => Application.logMessageReceived += Collect;

    private void Collect(string text, string trace, LogType type)
    {
        // Warnings and plain logs are ignored, and only the message text is kept.
        if (type == LogType.Exception || type == LogType.Error) errors.Add(text);
    }

    public override void Dispose()
    {
        // Unsubscribing before restoring settings keeps errors raised during restore out of the
        // list.
        Application.logMessageReceived -= Collect;
        foreach ((ConfigEntry<bool> entry, bool value) in restore) entry.Value = value;
        base.Dispose();
    }

    [Fact]
    public void TremorFromTheHazardLoopThrowsLooseItemsShakesClientsAndPutsStraysBack()
    {
        // Seeding Unity's random generator keeps the tremor's random choices the same on every
        // run.
        UnityEngine.Random.InitState(3);
        HostSession.Start(Slot, true);
        CameraShaker shaker = CameraShaker.Instance;
        NetworkConnectionToClient guest = Join(1, new Vector3(4f, 0f, 0f));
        CartCargoBed bed = HostSession.Lab.Rack;
        HeldItem racked = Item("Crate", bed.transform.position);
        // Stowing puts the crate in the bed's first slot. Slot 0 reading 0 later shows the tremor
        // emptied it.
        Assert.True(bed.ServerStow(racked));
        HeldItem held = Item("Lamp", new Vector3(-4f, 0f, 1.2f));
        PickUp(HostSession.Player, held);
        Survey();

        // Only the tremor stays enabled in the hazard pool, so filling the gauge has to start the
        // tremor.
        OnlyInPool<ContainmentTremorEvent>();
        HostSession.Lab.Gauge.SetAgitation(1000f);
        Host.Run(0.5f, Dt);
        ContainmentTremorEvent tremor = HostSession.Director.Events.OfType<ContainmentTremorEvent>().Single();
        Assert.True(tremor.IsRunning);
        // Half a second in, the tremor is running but has not yet shaken the host camera or
        // messaged the guest.
        Assert.Empty(shaker.Shakes);
        Assert.Empty(guest.SentOf<FacilityWire.Shake>());

        Host.Run(1.2f, Dt);
        Assert.Equal(0u, bed.SlotItems[0]);
        Assert.Null(held.Holder);
        // Both the racked crate and the item taken from the player's hands are airborne.
        Assert.True(Tremor.InFlight(racked) && Tremor.InFlight(held));
        Assert.Single(shaker.Shakes);
        Assert.Single(guest.SentOf<FacilityWire.Shake>());

        // The crate is moved far outside the room. One step later it is back inside the main room
        // and no longer counted as in flight.
        racked.GetComponent<Rigidbody>().position = new Vector3(60f, 1f, 0f);
        Host.Step(Dt);
        Assert.True(Facility.Instance.MainContains(racked.transform.position, 0f));
        Assert.False(Tremor.InFlight(racked));
        Host.Run(1.5f, Dt);
        Assert.False(tremor.IsRunning);
        // The item thrown from the player's hands landed on the floor: it is not put back.
        Assert.True(Tremor.InFlight(held));
        Assert.Empty(errors);
    }

    [Fact]
    public void TremorShakeFollowsTheAccessibilitySettingAndHeldItemsStayWithTossOff()
    {
        HostSession.Start(Slot, true);
        CameraShaker shaker = CameraShaker.Instance;
        HeldItem held = Item("Lamp", new Vector3(-4f, 0f, 1.2f));
        PickUp(HostSession.Player, held);
        Survey();
        // Turning screen shake and held-item tossing off has to suppress both effects for the
        // whole 2.5 s.
        Setting("Accessibility", "TremorScreenShake", false);
        Setting("Host", "TossHeldItems", false);
        // DebugPress returns the status text the debug tab shows for the button.
        Assert.Equal("Containment tremor started.", DebugPress("Containment tremor"));
        Host.Run(2.5f, Dt);
        Assert.Empty(shaker.Shakes);
        Assert.NotNull(held.Holder);
        Assert.Empty(errors);
    }

    [Fact]
    public void FloorClaimSendsAStillPlayerHomeButNotAMovingOneAndViewersGetThePrints()
    {
        HostSession.Start(Slot, true);
        Transform home = HostSession.Lab.Quarters[0].SpawnPoint, away = HostSession.Lab.Quarters[1].SpawnPoint;
        Player mover = HostSession.Player;
        mover.ServerTeleport(new Vector3(3f, 0f, 0f), Quaternion.identity);
        NetworkConnectionToClient guest = Join(1, new Vector3(-3f, 0f, 0f));
        Player still = guest.identity.GetComponent<Player>();
        Host.Step(Dt);

        Assert.Equal("Floor Claim started.", DebugPress("Floor Claim"));
        FloorClaimEvent claim = HostSession.Director.Events.OfType<FloorClaimEvent>().Single();
        int index = HostSession.Director.IndexOf(claim);
        // Runs 11 s. The host moves 0.15 along z each step, forward for 2 s and back for 2 s (t %
        // 4 < 2), so it never stands still, while the guest does.
        for (float t = 0f; t < 11f; t += Dt)
        {
            Vector3 at = mover.WorldPosition;
            mover.ServerTeleport(at + new Vector3(0f, 0f, t % 4f < 2f ? 0.15f : -0.15f), Quaternion.identity);
            Host.Step(Dt);
        }
        // The still guest is sent to their own quarters.
        Assert.Equal(away.position, still.WorldPosition);
        // The moving host is not sent to its own quarters.
        Assert.NotEqual(home.position, mover.WorldPosition);
        // Keeps the claim event's Message payloads sent to the guest, decodes their print lists
        // and collects the distinct net ids.
        List<uint> printed = guest.SentOf<WorldEventMessage>().Where(m => m.index == index && m.kind == WorldEventMessage.Message)
            .SelectMany(m => Prints(m.payload)).Distinct().ToList();
        Assert.Contains(still.netId, printed);
        Assert.True(claim.IsRunning);
        Assert.Empty(errors);
    }

    [Fact]
    public void ListeningFromTheHazardLoopWeakensRepeatedHitsThenLocksTheSiteForEightSeconds()
    {
        HostSession.Start(Slot, true);
        EggTerrainSync egg = HostSession.Lab.Egg;
        NetworkConnectionToClient guest = Join(1, new Vector3(4f, 0f, 0f));
        OnlyInPool<ListeningEvent>();
        HostSession.Lab.Gauge.SetAgitation(1000f);
        Host.Run(1f, Dt);
        ListeningEvent listening = HostSession.Director.Events.OfType<ListeningEvent>().Single();
        Assert.True(listening.IsRunning);

        // The dig site is 1.9 units from the egg centre along x.
        Vector3 site = egg.transform.position + new Vector3(1.9f, 0f, 0f);
        var removed = new List<long>();
        // Up to 11 hits alternate between host (even hits) and guest (odd hits), stopping at the
        // first hit that removes nothing.
        for (int hit = 0; hit < 11; hit++)
        {
            removed.Add(Dig(egg, site, hit % 2 == 1 ? guest : null));
            if (removed[^1] == 0) break;
        }
        // Between 7 and 11 hits are needed. Every hit before the final zero removes strictly less
        // than the one before it.
        Assert.InRange(removed.Count, 7, 11);
        Assert.Equal(0, removed[^1]);
        for (int i = 1; i < removed.Count - 1; i++) Assert.True(removed[i] < removed[i - 1], string.Join(",", removed));
        // A rig's zero-radius wind-down pulse keeps out of the locked site too.
        float weight = 1f, radius = 0f;
        Assert.False(ListeningEvent.Allow(site, ref weight, ref radius));
        // A hit on the opposite side still removes as much as the first hit, so the weakening is
        // tied to the site.
        Assert.Equal(removed[0], Dig(egg, egg.transform.position - new Vector3(1.9f, 0f, 0f), null));
        Host.Run(0.5f, Dt);
        int index = HostSession.Director.IndexOf(listening);
        WorldEventMessage last = guest.SentOf<WorldEventMessage>().Last(m => m.index == index && m.kind == WorldEventMessage.Message);
        // The first byte of the latest Message payload sent to the guest is 2.
        Assert.Equal(2, last.payload[0]);

        // After 7 more seconds the site still refuses hits. One further second later a hit removes
        // the full first amount again.
        Host.Run(7f, Dt);
        Assert.Equal(0, Dig(egg, site, guest));
        Host.Run(1f, Dt);
        Assert.Equal(removed[0], Dig(egg, site, guest));
        Assert.Empty(errors);
    }

    [Fact]
    public void BackbeatCutsPowerToolsInPulsesEndsWhenSolvedAndResumesAfterALoad()
    {
        HostSession.Start(Slot, true);
        ComputerStation station = HostSession.Lab.Sedation;
        // Spawns the jackhammer tier's prefab and casts it, so its running state can be checked.
        Jackhammer drill = (Jackhammer)Spawn(LabScene.Tools.tiers[LabScene.Tools.IndexOf("jackhammer1")].prefab, Vector3.zero);
        drill.OnUseStart();
        Assert.True(drill.IsRunning);
        Assert.Equal("Backbeat started.", DebugPress("Backbeat"));
        BackbeatEvent backbeat = Facility.Instance.Backbeat;
        Host.Step(Dt);
        Assert.True(backbeat.IsRunning);
        Assert.False(drill.IsRunning);
        // While backbeat runs, starting the drill again has no effect.
        drill.OnUseStart();
        Assert.False(drill.IsRunning);
        // The sedation puzzle is spawned to the crew.
        Assert.True(NetworkServer.spawned.ContainsValue(Assert.Single(station.Apps).netIdentity));

        Host.Run(2f, Dt);
        // The save is taken mid-event. The restart at the end of this test resumes from it.
        SaveManager.Save(Slot);
        Host.Run(3f, Dt);
        drill.OnUseStart();
        // Five seconds in, the drill can start again: tools are cut in pulses, not for the whole
        // event.
        Assert.True(drill.IsRunning);
        // Backing out of the puzzle: the event opens a new one on its next tick.
        ComputerApp left = station.Apps[0];
        station.CloseApp(left);
        Host.Step(Dt);
        Assert.NotSame(left, Assert.Single(station.Apps));
        Assert.Same(station, Use(HostSession.Player, station.transform.position + Vector3.up * 0.5f, new Vector3(-1.5f, 0f, -1.5f)));
        station.Apps[0].Solve();
        Assert.False(backbeat.IsRunning);
        // Once solved, the event has nothing to save, so Save returns null.
        Assert.Null(backbeat.Save());

        HostSession.Stop();
        // Starting with false loads the slot saved earlier. The event resumes running with tools
        // off and 170 to 178 seconds recorded.
        HostSession.Start(Slot, false);
        Host.Run(0.5f, Dt);
        backbeat = Facility.Instance.Backbeat;
        Assert.True(backbeat.IsRunning);
        Assert.True(BackbeatEvent.ToolsOff);
        Assert.InRange(backbeat.Save().seconds, 170f, 178f);
        Assert.Empty(errors);
    }

    /// <summary>
    /// Reads the claim payload in wire order: two doubles, an entry count byte, then per entry a
    /// net id, a claim surface, two floats, a byte and a bool. Every field must be read to stay
    /// aligned with the next entry.
    /// </summary>
    private static IEnumerable<uint> Prints(byte[] payload)
    {
        var reader = new NetworkReader(payload);
        reader.ReadDouble();
        reader.ReadDouble();
        int count = reader.ReadByte();
        for (int i = 0; i < count; i++)
        {
            yield return reader.ReadUInt();
            ClaimSurface.Read(reader);
            reader.ReadFloat(); reader.ReadFloat(); reader.ReadByte(); reader.ReadBool();
        }
    }

    /// <summary>A hit by the host (the local dig), or by a guest (its dig command run on the server).</summary>
    private static long Dig(EggTerrainSync egg, Vector3 at, NetworkConnectionToClient guest)
    {
        // Returns how many solid voxels the hit removed, measured as the drop in SolidVoxels.
        long before = egg.Terrain.SolidVoxels;
        TerrainType[] all = egg.Terrain.TypeRegistry.Types;
        if (guest == null) egg.RequestDig(at, 1f, 1f, Vector3.right, all);
        else
        {
            // Runs the generated command body directly on the server. It passes the terrain-local
            // point, the world point, the break mask for all types, and the guest's connection.
            egg.UserCode_CmdRequestDig__Vector3__Single__Single__Vector3__Vector3__Byte__NetworkConnectionToClient(
                egg.Terrain.transform.InverseTransformPoint(at), 1f, 1f, at, Vector3.right, egg.BuildBreakMask(all), guest);
            // The guest sells what the hit put in its tank, so a full tank never refuses the next hit.
            ulong id = IncrementalTank.ServerSteamId(guest);
            while (IncrementalTank.Instance.ServerNextToSell(id, out int key, out _)) IncrementalTank.Instance.ServerSell(id, key);
        }
        // A result of 0 means the hit removed nothing, which the listening test reads as a locked
        // site.
        return before - egg.Terrain.SolidVoxels;
    }

    private void OnlyInPool<T>() where T : WorldEvent
    {
        // Every eligible event's pool setting is switched on only if the event is of type T, and
        // its prior value is recorded first.
        foreach (WorldEvent e in HostSession.Director.Events.Where(Hazards.EligibleType))
        {
            ConfigEntry<bool> entry = AgitationPool.Setting(e);
            restore.Add((entry, entry.Value));
            entry.Value = e is T;
        }
    }

    private void Setting(string section, string key, bool value)
    {
        // The entry's current value is recorded before it is overwritten.
        ConfigEntry<bool> entry = Config.Bind(section, key, value);
        restore.Add((entry, entry.Value));
        entry.Value = value;
    }

    private static HeldItem Item(string name, Vector3 at)
    {
        GameObject go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<NetworkIdentity>();
        // A kinematic rigidbody with a 0.3 box collider keeps the item still until something
        // throws it.
        go.AddComponent<Rigidbody>().isKinematic = true;
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        HeldItem item = go.AddComponent<HeldItem>();
        // Spawning gives the item a net id before it is returned, which the rack and pickup steps
        // depend on.
        NetworkServer.Spawn(go);
        return item;
    }
}
