// Jobs 27-28: per-tool agitation (digs, rig digs, blasts, launched charges and shell hits scaled by the
// "Tool Agitation" settings) and beetles that eat loose deposits, with the swarm's cap and floor spawn.
using System.Linq;
using BepInEx.Configuration;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace EndlessContainment.Tests;

public class ToolTests : SessionTest
{
    private const float Coarse = 0.1f;

    private static int Beetles => Object.FindObjectsByType<Beetle>(FindObjectsSortMode.None).Length;

    public override void Dispose()
    {
        Menu.Close();
        base.Dispose();
        foreach (ConfigDefinition key in Config.Keys.Where(k => k.Section == "Tool Agitation").ToList())
            Config[key].BoxedValue = Config[key].DefaultValue;
    }

    [Fact]
    public void DigsBlastsAndShellHitsAddActivityByToolAndItsToolAgitationSetting()
    {
        HostSession.Start(27, true);
        LabScene lab = HostSession.Lab;
        var tiers = LabScene.Tools.tiers;
        var (gauge, sync, terrain, shellSync) = (lab.Gauge, lab.Egg, lab.Terrain, lab.Shell);
        var plates = shellSync.Shell;
        var all = terrain.TypeRegistry.Types;

        // The host sets the tools' agitation on the F7 tool agitation page.
        Menu.Open();
        GUIHost.Press("Settings");
        Frames();
        GUIHost.Press("Tool agitation");
        Frames();
        foreach (var (tool, value) in new[] { ("MK2 shovel", "2"), ("MK2 pickaxe", "2"), ("Mining rig", "0"), ("Dynamite", "0.5"), ("Dynamite launcher", "2") })
        {
            GUIHost.Type(tool, value);
            Frames();
            GUIHost.Press("Apply");
            Frames();
        }
        Assert.Contains("shovel2 = 2", System.IO.File.ReadAllText(Config.ConfigFilePath));

        // Activity added by one action, with the volume it removed from the egg; the gauge is scaled by
        // the host's agitation rate (100 % gives 0.2).
        (float activity, float volume) Measure(System.Action action)
        {
            float before = gauge.Agitation;
            long solid = terrain.SolidVoxels;
            action();
            return ((gauge.Agitation - before) / 0.2f, (solid - terrain.SolidVoxels) * terrain.VoxelVolume);
        }
        HeldItem Hold(int tier) => Hand(HostSession.Player, tiers[tier].prefab);
        float scoop = 2f / 3f * Mathf.PI * 0.3f * 0.3f * 0.3f * 0.7f;
        Vector3 inside = terrain.transform.position;

        Hold(0);
        var starter = Measure(() => sync.RequestDig(inside, 0.5f, 0.3f, Vector3.up, all));
        Assert.True(starter.volume > 0f);
        Assert.Equal(0.5f * starter.volume, starter.activity, 4);
        // The host swings the MK2 shovel at the egg from beside it.
        Hold(1);
        Player host = HostSession.Player;
        host.ServerTeleport(inside + Vector3.right * (terrain.EggMesh.Radius + 1f), Quaternion.identity);
        var doubled = Measure(() => Assert.Equal(SwingOutcome.Work, Swing(host, inside + Vector3.up)));
        Assert.True(doubled.volume > 0f);
        Assert.Equal(0.5f * doubled.volume / scoop * 2f, doubled.activity, 3);
        // A guest's dig arrives as a command from their connection, with the MK2 shovel in their hands.
        var guest = new NetworkConnectionToClient(1);
        NetworkServer.OnConnected(guest);
        Hand(HostSession.AddPlayer(guest, inside + Vector3.left * (terrain.EggMesh.Radius + 1f)), tiers[1].prefab);
        var guestDig = Measure(() => sync.UserCode_CmdRequestDig__Vector3__Single__Single__Vector3__Vector3__Byte__NetworkConnectionToClient(
            Vector3.zero, 0.5f, 0.3f, inside, Vector3.up, sync.BuildBreakMask(all), guest));
        Assert.True(guestDig.volume > 0f);
        Assert.Equal(0.5f * guestDig.volume / scoop * 2f, guestDig.activity, 3);

        var rig = (MiningRig)Spawn(tiers[4].prefab, inside);
        rig.ServerPlant(sync);
        var rigDig = Measure(() => rig.ServerDig());
        Assert.True(rigDig.volume > 0f);
        Assert.Equal(0f, rigDig.activity);

        var charge = (Dynamite)Spawn(tiers[5].prefab, inside);
        var blast = Measure(() => charge.Explode());
        Assert.True(blast.volume > 0f);
        Assert.Equal(0.5f * blast.volume / scoop * 0.5f, blast.activity, 3);
        // A charge fired from the launcher counts both settings.
        var launcher = (DynamiteLauncher)Spawn(tiers[6].prefab, Vector3.zero);
        var launched = (Dynamite)Spawn(tiers[5].prefab, Vector3.zero);
        launcher.UserCode_CmdLaunch__NetworkIdentity__Vector3__Quaternion__Vector3__NetworkConnectionToClient(
            launched.netIdentity, inside, Quaternion.identity, Vector3.zero, NetworkServer.localConnection);
        var launchedBlast = Measure(() => launched.Explode());
        Assert.True(launched.Lit);
        Assert.True(launchedBlast.volume > 0f);
        Assert.Equal(0.5f * launchedBlast.volume / scoop * 0.5f * 2f, launchedBlast.activity, 3);
        // The blasts' breaks spread over the next frames.
        Frames(10);

        // Three MK2 pickaxe swings loosen a plate: its area against the starter pickaxe's 0.34 reference, twice.
        Hold(3);
        EggShellChunk plate = plates.Chunks[0];
        host.ServerTeleport(Vector3.Scale(plate.WorldCenter, new Vector3(1.3f, 0f, 1.3f)), Quaternion.identity);
        var hits = Measure(() => { for (int i = 0; i < 3; i++) Swing(host, plate.WorldCenter); });
        Assert.True(plate.loose);
        Assert.Equal(1, shellSync.LooseChunks);
        Assert.Equal(1f * 0.17f / 0.34f * 2f, hits.activity, 3);
    }

    [Fact]
    public void HungryBeetlesEachWalkToTheNearestFreeDepositAndEatIt()
    {
        HostSession.Start(28, true);
        Beetle beetle = LabScene.BeetlePrefab;
        FreedDeposit ore = LabScene.Ore.freedDepositPrefab;
        FreedDeposit near = Spawn(ore, new Vector3(3f, 0.15f, 0f)), far = Spawn(ore, new Vector3(-4f, 0.15f, 0f)), held = Spawn(ore, new Vector3(1f, 0.15f, 0f));
        // The host picks up the nearest ore and holds it: the beetles leave it.
        PickUp(HostSession.Player, held);
        Beetle first = Spawn(beetle, Vector3.zero), second = Spawn(beetle, new Vector3(0.5f, 0f, 0f));

        Host.Step(Coarse);
        // Both beetles have the near deposit closest; the second finds it reserved and goes for the other.
        Assert.Equal(3f, first.GetComponent<NavMeshAgent>().destination.x, 3);
        Assert.Equal(-4f, second.GetComponent<NavMeshAgent>().destination.x, 3);
        Host.Run(4f, Coarse);
        Assert.True(near == null && far == null);
        Assert.Same(held, HostSession.Player.HeldItem);
        Assert.Equal((1, 1), (first.EatEffects, second.EatEffects));
        Assert.True(first.hunger < 0.5f && second.hunger < 0.5f);
    }

    [Fact]
    public void ASwarmClimbsOutOnTheFloorWhenTheEggHasNoneAndStopsAtTwelveBeetles()
    {
        HostSession.Start(28, true);
        EggMeshGenerator egg = HostSession.Lab.Terrain.EggMesh;
        egg.transform.position = new Vector3(0f, egg.Height + 3f, 0f);
        Beetle beetle = LabScene.BeetlePrefab;
        BeetleSwarmEvent swarm = HostSession.Director.Events.OfType<BeetleSwarmEvent>().Single();

        // The raised egg's foot has no floor, so the game's own attempt fails; one beetle lands on the floor beside it.
        Assert.True(swarm.TrySpawnOne());
        var landed = Object.FindObjectsByType<Beetle>(FindObjectsSortMode.None).Single();
        Assert.Equal(0f, landed.transform.position.y, 3);
        Assert.Equal(egg.Radius + 1.25f, Vector3.Distance(landed.transform.position, new Vector3(0f, 0f, 0f)), 2);

        while (Beetles < 12) Spawn(beetle, new Vector3(Beetles, 0f, 5f));
        Assert.False(swarm.ServerCanRun());
        Assert.False(swarm.TrySpawnOne());
        Assert.Equal(12, Beetles);
    }
}
