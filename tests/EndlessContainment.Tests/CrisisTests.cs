// Jobs 20-24: hitchhiker, tissue tendril, unmanifested parcel, lantern refuge, specimen breach, each started
// on a hosted run of the lab scene from the host's debug tab (the tendril from the hazard loop).
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace EndlessContainment.Tests;

public class CrisisTests : SessionTest
{
    private const float Frame = HostSession.Frame;

    /// <summary>
    /// True only when some GUI text equals the string exactly, including the double spaces in the
    /// progress lines.
    /// </summary>
    private static bool Shows(string text) => GUIHost.Texts().Contains(text);

    /// <summary>The host catches a specimen: walks up to it from the room's side, aims at it and picks it up.</summary>
    private static Chicken Catch(Player host)
    {
        // Takes the first specimen found, in no set order.
        Chicken specimen = Object.FindObjectsByType<Chicken>(FindObjectsSortMode.None).First();
        Vector3 at = specimen.transform.position;
        // The host stands 1.2 m from the specimen, toward the world's vertical axis, at the
        // specimen's height. A specimen at (3, 0, 4) puts the host at (2.28, 0, 3.04). A specimen
        // straight above the origin gives a zero direction, and the host lands on it.
        host.ServerTeleport(at - new Vector3(at.x, 0f, at.z).normalized * 1.2f, Quaternion.identity);
        Assert.IsType<Chicken>(Interact(host, at));
        return specimen;
    }

    [Fact]
    public void HitchhikerGrowthsHoldMachinesUntilFourFifthsArePeeled()
    {
        HostSession.Start(20, true);
        EggTerrainSync terrain = HostSession.Lab.Egg;
        // An autominer planted 1.2 m along +x; three of the growths later attach to it.
        MiningRig rig = Spawn<MiningRig>("Autominer", new Vector3(1.2f, 0f, 0f));
        rig.ServerPlant(terrain);
        CollectorDriver driver = HostSession.Lab.Collector.GetComponent<CollectorDriver>();
        DeliveryDrone drone = HostSession.Lab.Drone;

        Assert.Equal("The Hitchhiker started.", DebugPress("The Hitchhiker"));
        // One second after the start there are nine growths, three of them parented to the rig.
        Host.Run(1f, 0.1f);
        HitchGrowth[] growths = Object.FindObjectsByType<HitchGrowth>(FindObjectsSortMode.None);
        Assert.Equal(9, growths.Length);
        Assert.Equal(3, growths.Count(growth => growth.transform.parent == rig.transform));
        // With the growths in place, six seconds pass with no new dig. The rig's loops are silent,
        // the collector is frozen and the drone has landed.
        int digs = rig.DigCount;
        Host.Run(6f, 0.25f);
        Assert.Equal(digs, rig.DigCount);
        Assert.False(rig.LoopsPlaying);
        Assert.True(driver.Frozen);
        Assert.True(drone.Landed);

        // The host walks up to each growth and peels it.
        Component Peel(HitchGrowth growth)
        {
            Vector3 at = growth.transform.position;
            // The host stands on the floor 1.5 m toward -z of the growth and aims at the growth
            // itself.
            HostSession.Player.ServerTeleport(new Vector3(at.x, 0f, at.z - 1.5f), Quaternion.identity);
            return Interact(HostSession.Player, at);
        }
        Assert.IsType<HitchGrowth>(Peel(growths[0]));
        Host.Step(Frame);
        Assert.True(Shows("Growths removed  1 / 8"));
        // Seven more growths are peeled, eight in all, the target the progress text shows. The
        // ninth is left and must wither when the event ends.
        for (int i = 1; i < 8; i++) Peel(growths[i]);
        Host.Run(1f, 0.25f);
        Assert.Equal(0, HostSession.Director.RunningCount);
        Assert.True(Shows("The remaining growths have withered. The machinery is clear."));
        Assert.Empty(Object.FindObjectsByType<HitchGrowth>(FindObjectsSortMode.None));
        // One more second after the growths are gone, and the rig digs again.
        Host.Run(1f, 0.25f);
        Assert.True(rig.DigCount > digs);
    }

    [Fact]
    public void UnmanifestedParcelLandsQuietlyAndVentsFogForAMinuteOnceOpened()
    {
        HostSession.Start(22, true);
        ShopDelivery hatch = HostSession.Lab.Hatch;
        Assert.Equal("Unmanifested Parcel started.", DebugPress("Unmanifested Parcel"));
        // The doors are open within 1.5 s, yet no door sound has played.
        Host.Run(1.5f, 0.1f);
        Assert.True(hatch.DoorsOpen);
        Assert.Null(hatch.LastDoorSound);
        // After 8 s more, the crate has landed with the parcel's key, no landing has been counted
        // and nothing is queued.
        Host.Run(8f, 0.25f);
        DeliveryBox crate = Assert.Single(ShopDelivery.Boxes);
        Assert.Equal(UnmanifestedParcelEvent.ParcelKey, crate.Order.key);
        Assert.Equal(0, crate.LandedCount);
        Assert.Empty(ShopDelivery.Queue);

        // Opening the crate releases the fog.
        Assert.Same(crate, Use(HostSession.Player, crate.transform.position, Vector3.right));
        Assert.NotNull(Object.FindFirstObjectByType<ParcelFog>());
        // The fog vents for about a minute after opening: the event still runs at 59 s and has
        // ended by 61 s, with the fog gone.
        Host.Run(59f, 0.5f);
        Assert.Equal(1, HostSession.Director.RunningCount);
        Host.Run(2f, 0.5f);
        Assert.Equal(0, HostSession.Director.RunningCount);
        Assert.Null(Object.FindFirstObjectByType<ParcelFog>());
    }

    [Fact]
    public void UnopenedParcelIsRemovedAfterSeventySecondsAndASavedOneResumesItsStage()
    {
        // Saves slot 23, stops the host and starts again with false, so the checks that follow see
        // the run restored from that save.
        static void Reload()
        {
            SaveManager.Save(23);
            HostSession.Stop();
            HostSession.Start(23, false);
        }
        HostSession.Start(23, true);
        DebugPress("Unmanifested Parcel");
        // An unopened crate stays until 70 s after the start: it is present at 69 s, and by 71 s
        // both it and the event are gone.
        Host.Run(69f, 0.5f);
        Assert.Single(ShopDelivery.Boxes);
        Host.Run(2f, 0.5f);
        Assert.Equal(0, HostSession.Director.RunningCount);
        Assert.Empty(ShopDelivery.Boxes);

        // Saved while its crate waits: the rest of the 70 s with one crate ordered again.
        DebugPress("Unmanifested Parcel");
        // The game is saved and reloaded 10 s in, and 5 s later one crate is back. The event still
        // runs at 67 s of run time and has ended by 72 s, so the remaining time was kept, not
        // restarted.
        Host.Run(10f, 0.5f);
        Reload();
        Host.Run(5f, 0.5f);
        Assert.Equal(1, HostSession.Director.RunningCount);
        Assert.Single(ShopDelivery.Boxes);
        Host.Run(52f, 0.5f);
        Assert.Equal(1, HostSession.Director.RunningCount);
        Host.Run(5f, 0.5f);
        Assert.Equal(0, HostSession.Director.RunningCount);
        Assert.Empty(ShopDelivery.Boxes);

        // Saved while venting: the fog for the rest of the minute.
        DebugPress("Unmanifested Parcel");
        // The crate is opened about 4 s in and saved after 20 s of venting.
        Host.Run(4f, 0.25f);
        Assert.IsType<DeliveryBox>(Use(HostSession.Player, ShopDelivery.Boxes[0].transform.position, Vector3.right));
        Host.Run(20f, 0.5f);
        Reload();
        // After the load, the fog is back and there is no crate. At 59 s of venting (20 + 1 + 38)
        // the event still runs, and by 62 s it has ended.
        Host.Run(1f, 0.25f);
        Assert.Equal(1, HostSession.Director.RunningCount);
        Assert.NotNull(Object.FindFirstObjectByType<ParcelFog>());
        Assert.Empty(ShopDelivery.Boxes);
        Host.Run(38f, 0.5f);
        Assert.Equal(1, HostSession.Director.RunningCount);
        Host.Run(3f, 0.5f);
        Assert.Equal(0, HostSession.Director.RunningCount);
    }

    /// <summary>The host's dig into the egg's outer tissue on the side facing +x.</summary>
    private static void HostDig(EggTerrainSync egg) =>
        egg.RequestDig(Site(egg), 1f, 1f, Vector3.right, egg.Terrain.TypeRegistry.Types);

    /// <summary>
    /// A point 0.2 m inside the egg's surface on its +x side, so the dig lands in outer tissue.
    /// </summary>
    private static Vector3 Site(EggTerrainSync egg) => egg.transform.position + Vector3.right * (egg.Terrain.EggMesh.Radius - 0.2f);

    [Fact]
    public void SpecimenBreachHardensTheEggUntilThreeSpecimensAreShredded()
    {
        HostSession.Start(24, true);
        EggTerrainSync egg = HostSession.Lab.Egg;
        Player host = HostSession.Player;
        Assert.Equal("Specimen Breach started.", DebugPress("Specimen Breach"));
        // Two seconds in, the hardening notice shows, three specimens exist and a host dig is not
        // counted.
        Host.Run(2f, 0.1f);
        Assert.True(Shows("The egg has hardened. Catch the three specimens and use Interact at the marked recycler."));
        Chicken[] specimens = Object.FindObjectsByType<Chicken>(FindObjectsSortMode.None);
        Assert.Equal(3, specimens.Length);
        int digs = egg.Digs;
        HostDig(egg);
        Assert.Equal(digs, egg.Digs);

        for (int i = 0; i < 3; i++)
        {
            // A fresh egg and host exist after the load, so digs is read again for the final
            // check.
            if (i == 1)
            {
                // Saved with one shredded and loaded on a new host: the two left come back, and no more.
                SaveManager.Save(24);
                HostSession.Stop();
                HostSession.Start(24, false);
                Host.Run(2f, 0.1f);
                (egg, host) = (HostSession.Lab.Egg, HostSession.Player);
                digs = egg.Digs;
                Assert.Equal(2, Object.FindObjectsByType<Chicken>(FindObjectsSortMode.None).Length);
            }
            Chicken specimen = Catch(host);
            Vector3 intake = Facility.Instance.Specimens.Guide.transform.position;
            // The host stands 0.85 m west of the recycler guide and interacts at it to hand the
            // specimen in.
            host.ServerTeleport(new Vector3(intake.x - 0.85f, 0f, intake.z), Quaternion.identity);
            Assert.IsType<SpecimenIntake>(Interact(host, intake));
            Host.Run(2.5f, 0.1f);
            // Compared with == because a destroyed Unity object equals null only through Unity's
            // overloaded operator, not as a null reference.
            Assert.True(specimen == null);
            // The third hand-in shows the completion line instead of a count.
            if (i < 2) Assert.True(Shows("Specimens processed  " + (i + 1) + " / 3"));
        }
        Assert.True(Shows("All three specimens processed. The egg is softening."));
        Assert.Equal(0, HostSession.Director.RunningCount);
        Assert.Empty(Object.FindObjectsByType<Chicken>(FindObjectsSortMode.None));
        HostDig(egg);
        // With the breach over, the egg takes digs again: exactly one more.
        Assert.Equal(digs + 1, egg.Digs);
    }

    [Fact]
    public void ASpecimenLetGoOverTheRecyclersHopperFallsInAndIsProcessed()
    {
        HostSession.Start(24, true);
        Player host = HostSession.Player;
        DebugPress("Specimen Breach");
        Host.Run(2f, 0.1f);
        // The host catches a specimen and lets it go over the hopper.
        Chicken specimen = Catch(host);
        // The specimen is dropped at the hopper's detection trigger instead of being handed in
        // through the intake.
        LetGo(host, HostSession.Lab.Recycler.DetectionTrigger.transform.position);
        Host.Run(2.5f, 0.1f);
        Assert.True(specimen == null);
        Assert.True(Shows("Specimens processed  1 / 3"));
    }

    [Fact]
    public void LanternRefugeForcesLanternsOnAndOnlyLitTissueCanBeMinedInFull()
    {
        HostSession.Start(26, true);
        EggTerrainSync egg = HostSession.Lab.Egg;
        EggTerrain terrain = egg.Terrain;
        // The lantern is placed away from the egg; later the host carries it to the dig site.
        Flashlight lantern = Spawn(LabScene.Lantern, new Vector3(-6f, 0f, -2f));
        Light beam = lantern.GetComponentInChildren<Light>();
        Host.Step(Frame);
        // Counts the voxels removed by one host dig at Site, as the drop in SolidVoxels.
        long Dig()
        {
            long solid = terrain.SolidVoxels;
            HostDig(egg);
            return solid - terrain.SolidVoxels;
        }
        // full is the baseline taken before the event, and the later digs are measured against it.
        long full = Dig();
        Assert.True(full > 0);

        Assert.Equal("Lantern Refuge started.", DebugPress("Lantern Refuge"));
        Host.Run(0.3f, 0.1f);
        Assert.True(lantern.NetworkisOn);
        // The event forces the lantern on and stretches its beam from 5 to 7.2 (5 × 1.44), checked
        // to three decimals.
        Assert.Equal(5f * 1.44f, beam.range, 3);
        Host.Run(2f, 0.1f);
        long weak = Dig();
        // Unlit tissue yields only part of a dig: at least one voxel and fewer than full.
        Assert.InRange(weak, 1, full - 1);
        DeliveryBox crate = Assert.Single(ShopDelivery.Boxes);
        Assert.Equal(EmergencyLanterns.DeliveryKey, crate.Order.key);
        Assert.Same(crate, Use(HostSession.Player, crate.transform.position, Vector3.right));
        Host.Run(3f, 0.25f);
        // Opening the crate spawns one more lantern, which is already on.
        Flashlight delivered = Object.FindObjectsByType<Flashlight>(FindObjectsSortMode.None).Single(light => light != lantern);
        Assert.True(delivered.NetworkisOn);
        int digs = egg.Digs;
        // At this point a dig removes nothing and is not counted in Digs.
        Assert.Equal(0, Dig());
        Assert.Equal(digs, egg.Digs);
        // The host carries the lantern to the egg and sets it down below the dig site, which it lights in full.
        PickUp(HostSession.Player, lantern);
        LetGo(HostSession.Player, Site(egg));
        Host.Run(1f, 0.1f);
        // Lit from below, the dig yields at least 99% of full. Integer division rounds down, so
        // full = 1000 allows 990 to 1000.
        Assert.InRange(Dig(), full * 99 / 100, full);

        // After 210 s more, the event has ended, both lanterns are off and the beam is back to 5.
        Host.Run(210f, 1f);
        Assert.Equal(0, HostSession.Director.RunningCount);
        Assert.False(lantern.NetworkisOn);
        Assert.False(delivered.NetworkisOn);
        Assert.Equal(5f, beam.range, 3);
    }

    /// <summary>The host stands 1.8 m clear of the egg's surface, off its +x +z side.</summary>
    private static void Beside(EggTerrainSync egg, Player host)
    {
        // The host stands 1.8 m outside the egg's radius along normalised (1, 0, 1). With radius 3
        // that is 4.8 m out, about (3.39, 0, 3.39) from the egg.
        host.ServerTeleport(egg.transform.position + new Vector3(1f, 0f, 1f).normalized * (egg.Terrain.EggMesh.Radius + 1.8f), Quaternion.identity);
        Host.Step(Frame);
    }

    /// <summary>The player's tool strike: what the aim hits is judged by TerrainDigging, and a dig is requested.</summary>
    private static void Strike(Player player, Vector3 at)
    {
        RaycastHit hit = Reach(player, at);
        // A dig is requested only on a Dig result from TerrainDigging, at the hit point along its
        // normal, with null for the types argument. Any other result strikes nothing.
        if (TerrainDigging.Evaluate(hit, false, out _, out IDiggableTerrain terrain) == TerrainDigging.Result.Dig)
            terrain.RequestDig(hit.point, 1f, 0.3f, hit.normal, null);
        Host.Run(0.3f, 0.1f);
    }

    [Fact]
    public void TissueTendrilKnocksDownANearPlayerCountsAsFleshIsSavedAndMinedForCredit()
    {
        HostSession.Start(21, true);
        EggTerrainSync egg = HostSession.Lab.Egg;
        Beside(egg, HostSession.Player);
        // Three digs into the egg's top expose tissue, so the flesh gauge starts above zero.
        for (int i = 0; i < 3; i++)
            egg.RequestDig(egg.transform.position + Vector3.up, 1f, 0.6f, Vector3.up, egg.Terrain.TypeRegistry.Types);
        float flesh = EggProgress.Instance.Flesh01;
        Assert.True(flesh > 0f);
        // The hazard loop: a full gauge picks the tendril whenever it can run.
        AgitationManager gauge = HostSession.Lab.Gauge;
        // The loop below steps 0.05 s up to 100 times, 5 s at most, until the host is knocked
        // down.
        gauge.SetAgitation(gauge.MaxAgitation);
        bool down = false;
        for (int i = 0; i < 100 && !down; i++)
        {
            Host.Step(0.05f);
            down = HostSession.Player.IsRagdolled;
        }
        Assert.True(down);
        Assert.True(Shows("Exposed tissue is reaching out. Step clear of the egg."));
        // Within 1.5 s the tendril event has ended, leaving more than one piece and less flesh
        // than before.
        Host.Run(1.5f, 0.1f);
        Assert.Equal(0, HostSession.Director.RunningCount);
        int grown = Object.FindObjectsByType<TendrilPiece>(FindObjectsSortMode.None).Length;
        Assert.True(grown > 1);
        Assert.True(EggProgress.Instance.Flesh01 < flesh);

        SaveManager.Save(21);
        HostSession.Stop();
        HostSession.Start(21, false);
        Player host = HostSession.Player;
        Beside(HostSession.Lab.Egg, host);
        TendrilPiece[] pieces = Object.FindObjectsByType<TendrilPiece>(FindObjectsSortMode.None);
        // The save keeps every tendril piece.
        Assert.Equal(grown, pieces.Length);
        // The tank came back full from the digs before the save: its contents are sold first.
        while (IncrementalTank.Instance.ServerNextToSell(host.playerController.steamId, out int key, out _)) IncrementalTank.Instance.ServerSell(host.playerController.steamId, key);

        Pickaxe pickaxe = Spawn<Pickaxe>("Pickaxe", Vector3.zero);
        // Puts the pickaxe in the host's hands by calling the pick-up command's body on the server
        // with the pickaxe's netId.
        host.GetComponent<NetworkItemSync>().UserCode_CmdPickUp__UInt32(pickaxe.netId);
        // The aim point is 1.34 m above the host's position.
        Vector3 reach = host.WorldPosition + Vector3.up * 1.34f;
        // Up to 12 strikes, each at the point on any piece nearest the aim point, until a piece is
        // gone. Exactly one piece must go.
        for (int i = 0; i < 12 && pieces.Length == grown; i++)
        {
            Strike(host, pieces.Select(piece => piece.Closest(reach)).OrderBy(point => Vector3.Distance(point, reach)).First());
            pieces = Object.FindObjectsByType<TendrilPiece>(FindObjectsSortMode.None);
        }
        Assert.Equal(grown - 1, pieces.Length);
        // The tank was emptied before mining, so this total can only come from the tendril struck
        // above.
        Assert.True(IncrementalTank.Instance.Peek(host.playerController.steamId).total > 0f);
    }
}
