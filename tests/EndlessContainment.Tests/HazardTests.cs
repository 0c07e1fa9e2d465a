/*
 * Drives the hazard director and its linked systems on hosted runs. A full agitation gauge starts
 * one eligible event, with no repeats and none that are switched off, and the egg swap ends a
 * running event. Sedation milestones follow the host's chance setting. A power cut holds machines,
 * orders free lanterns and survives a save and reload. Tests change host config entries inside try
 * blocks and set them back in finally, then advance time with Host.Step or Host.Run and read state
 * from HostSession.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Mirror;
using UnityEngine;
using Xunit;

namespace EndlessContainment.Tests;

public class HazardTests : SessionTest
{
    /// <summary>
    /// Throws InvalidOperationException naming the key when the entry is not bound, so a missing
    /// setting fails the test at once.
    /// </summary>
    private static ConfigEntry<T> Entry<T>(string section, string key) =>
        Config.TryGetEntry(section, key, out ConfigEntry<T> entry) ? entry : throw new InvalidOperationException(key);

    [Fact]
    public void FullGaugeStartsOneEligibleEventThatIsNotTheLastTypeNorSwitchedOffAndTheSwapEndsIt()
    {
        UnityEngine.Random.InitState(11);
        HostSession.Start(11, true);
        EventDirector director = HostSession.Director;
        // The game's six events (the eyes and the field counting as shake consequences) and the plug-in's eleven.
        EyeballEvent eyes = director.Events.OfType<EyeballEvent>().Single();
        Assert.True(Hazards.EligibleType(eyes));
        // The director holds 17 events in all.
        Assert.Equal(17, director.Events.Count);
        AgitationManager gauge = HostSession.Lab.Gauge;
        ConfigEntry<bool> floorClaim = AgitationPool.Setting(Facility.Instance.FloorClaim);
        ConfigEntry<int> rate = Entry<int>("Host", "AgitationMultiplierPercent");
        try
        {
            // At the default rate, 10 activity raises the gauge by 2. At 250 percent, another 10
            // adds 5, giving 2 + 5 = 7.
            gauge.AddActivity(Vector3.zero, 10f);
            Assert.Equal(2f, gauge.Agitation, 3);
            rate.Value = 250;
            gauge.AddActivity(Vector3.zero, 10f);
            Assert.Equal(7f, gauge.Agitation, 3);
            // Floor claim is switched off, so no round may start it.
            floorClaim.Value = false;
            Type last = null;
            for (int round = 0; round < 6; round++)
            {
                gauge.SetAgitation(gauge.MaxAgitation);
                bool within = false;
                WorldEvent running = null;
                // Waits up to 20 frames of 0.25 s (5 s). The within flag records an announcement
                // or running event during the first 4 frames (1 s).
                for (int frame = 1; frame <= 20 && running == null; frame++)
                {
                    Host.Step(0.25f);
                    within |= frame <= 4 && (director.ServerAnnouncing || director.RunningCount > 0);
                    running = director.Events.FirstOrDefault(e => e.IsRunning);
                }
                Assert.True(within, "nothing started within a second in round " + round);
                Assert.NotNull(running);
                Assert.Equal(1, director.RunningCount);
                Assert.True(Hazards.EligibleType(running), running.GetType().Name);
                // No event type runs twice in a row.
                Assert.NotEqual(last, running.GetType());
                Assert.IsNotType<FloorClaimEvent>(running);
                last = running.GetType();
                director.ServerEnd(running);
                // A burst pipe keeps its event going until it is patched.
                if (running is PipeBurstEvent) HostSession.Lab.Pipe.ServerPatchAll();
                // Three seconds after ending the event, nothing is left running before the next
                // round fills the gauge.
                Host.Run(3f, 0.5f);
                Assert.Equal(0, director.RunningCount);
            }

            // The eyes are forced to run so the swap can be seen ending them.
            director.ServerForceRun(eyes, true);
            Host.Run(3.5f, 0.5f);
            Assert.True(eyes.IsRunning);
            // The egg is mined out, its shell plates (the host swings a shovel at each from beside it) and its
            // flesh: the swap carries it away.
            EggShellManager shell = HostSession.Lab.Shell.Shell;
            Player host = HostSession.Player;
            Hand(host, LabScene.Tools.tiers[0].prefab);
            foreach (EggShellChunk plate in shell.Chunks)
            {
                // Scaling the plate centre by 1.3 on x and z with y zeroed puts the host on the
                // floor just outside that plate.
                host.ServerTeleport(Vector3.Scale(plate.WorldCenter, new Vector3(1.3f, 0f, 1.3f)), Quaternion.identity);
                for (int swing = 0; swing < 3; swing++) Assert.Equal(SwingOutcome.Work, Swing(host, plate.WorldCenter));
            }
            // A terraform at the origin with radius 100 and mask 255 removes the rest of the egg,
            // which starts the swap.
            HostSession.Lab.Terrain.ApplyTerraform(Vector3.zero, 1f, 100f, 255, null, null);
            Host.Step(0.5f);
            Assert.True(IncrementalEggSwap.ServerSwapping);
            Assert.False(eyes.IsRunning);
            // The next egg comes in and the gauge starts it empty.
            gauge.SetAgitation(50f);
            Host.Run(2f, 0.5f);
            Assert.Equal("Containment Egg 2", IncrementalEgg.Applied.name);
            Assert.Equal(0f, gauge.Agitation);
            // It comes with its shell on: every plate whole, on its surface.
            Assert.All(shell.Chunks, plate => Assert.False(plate.loose));
            Assert.All(shell.Chunks, plate => Assert.Equal(0f, HostSession.Lab.Terrain.DistanceOutsideEgg(plate.WorldCenter), 3));
        }
        finally
        {
            // Values written back here are fixed, not the ones read before the test.
            floorClaim.Value = true;
            rate.Value = 100;
        }
    }

    [Fact]
    public void SedationMilestonesAreRaisedWithTheHostChance()
    {
        HostSession.Start(26, true);
        var (gauge, warning, station) = (HostSession.Lab.Gauge, HostSession.Lab.Warning, HostSession.Lab.Sedation);
        ConfigEntry<int> chance = Entry<int>("Host", "SedationMilestoneChancePercent");
        // The host stands at the sedation computer.
        Player host = HostSession.Player;
        host.ServerTeleport(station.transform.position - new Vector3(1.5f, 0f, 1.5f), Quaternion.identity);
        try
        {
            // With 100 percent, two milestones are raised across four thresholds. With 0 percent,
            // none are.
            foreach (int percent in new[] { 100, 0 })
            {
                chance.Value = percent;
                int raised = 0;
                for (int mark = 0; mark < 4; mark++)
                {
                    // The gauge rises past its next marked threshold (11 at the host's rate).
                    gauge.AddActivity(Vector3.zero, 55f);
                    // Without an active warning there is no puzzle to solve at this threshold.
                    if (!warning.WarningActive) continue;
                    // The warning's puzzle is open on the computer; the host aims at it, presses Interact and solves it.
                    raised++;
                    Assert.Same(station, Interact(host, station.transform.position + Vector3.up * 0.5f));
                    Assert.Single(station.Apps).Solve();
                    Assert.False(warning.WarningActive);
                    Assert.Empty(station.Apps);
                }
                // Milestones come from the third threshold of a cycle on.
                Assert.Equal(percent == 0 ? 0 : 2, raised);
            }
        }
        finally { chance.Value = 60; }
    }

    [Fact]
    public void PowerCutLastsItsDeadlineHoldsMachinesOrdersLanternsAndResumesAfterLoad()
    {
        HostSession.Start(12, true);
        EventDirector director = HostSession.Director;
        // The power cut is read as the first event in the director's list.
        PowerCutEvent cut = (PowerCutEvent)director.Events[0];
        Player guest = Join(1, new Vector3(3f, 0f, 0f)).identity.GetComponent<Player>();
        // The crew's machines: a rig planted on the egg, a collector on its way to the depot.
        Light lamp = HostSession.Lab.Lamp;
        MiningRig rig = Spawn<MiningRig>("Rig", new Vector3(1f, 0f, 1f));
        rig.ServerPlant(HostSession.Lab.Egg);
        CollectorDepot depot = HostSession.Lab.Depot;
        GameObject bot = HostSession.Lab.Collector.gameObject;
        // The lantern prefab's asset id picks out lantern flashlights among the server's items.
        uint lantern = LabScene.Lantern.GetComponent<NetworkIdentity>().assetId;
        Host.Run(1f, 0.5f);

        Assert.True(director.ServerForceRun(cut, true));
        Host.Step(0.5f);
        Assert.True(cut.IsRunning && Hazards.PowerOut);
        Assert.False(lamp.enabled);
        int digs = rig.DigCount, sales = depot.Sales;
        Vector3 parked = bot.transform.position;
        Host.Run(4f, 0.5f);
        // Four seconds into the cut nothing is queued. By 5.5 s there are two orders, either
        // queued or already delivered as boxes.
        Assert.Empty(ShopDelivery.Queue);
        Host.Run(1.5f, 0.5f);
        Assert.Equal(2, ShopDelivery.Queue.Count + ShopDelivery.Boxes.Count);
        // Each queued order is a rushed tool order with nothing paid.
        Assert.All(ShopDelivery.Queue, order => Assert.True(order.kind == ShopDelivery.Kind.Tool && order.rush && order.paidCents == 0));
        Host.Run(8f, 0.5f);
        Assert.Equal(2, ShopDelivery.Boxes.Count);
        // Using the front box twice opens both boxes.
        for (int i = 0; i < 2; i++) Assert.IsType<DeliveryBox>(Use(HostSession.Player, ShopDelivery.Boxes[0].transform.position, Vector3.right));
        IEnumerable<Flashlight> Lanterns() => ItemRestSync.ServerItems.OfType<Flashlight>().Where(light => light.netIdentity.assetId == lantern);
        Assert.Equal(2, Lanterns().Count());

        Host.Run(45f, 0.5f);
        // Saved with one lantern in the guest's hands.
        PickUp(guest, Lanterns().First());
        SaveManager.Save(12);
        float left = Hazards.Remaining;
        // With about 50 s of the cut already run, 119 to 122 seconds remain.
        Assert.InRange(left, 119f, 122f);
        // Runs to one second before the deadline: the rig, depot, collector and lamp must all
        // still be held.
        Host.Run(left - 1f, 0.5f);
        Assert.True(cut.IsRunning);
        Assert.Equal(digs, rig.DigCount);
        Assert.Equal(sales, depot.Sales);
        Assert.Equal(parked, bot.transform.position);
        Assert.False(lamp.enabled);
        Host.Run(1.5f, 0.5f);
        Assert.False(cut.IsRunning || Hazards.PowerOut);
        Assert.True(lamp.enabled);
        // Six seconds after power returns, the rig digs, the depot sells and the collector moves
        // again.
        Host.Run(6f, 0.5f);
        Assert.True(rig.DigCount > digs && depot.Sales > sales && bot.transform.position != parked);

        HostSession.Stop();
        // Reloading the save taken mid-cut resumes it with the restore time near the saved
        // remainder.
        HostSession.Start(12, false);
        Host.Step(0.5f);
        PowerCutEvent resumed = (PowerCutEvent)HostSession.Director.Events[0];
        Assert.True(resumed.IsRunning);
        Assert.InRange(HostSession.Director.PowerRestoreSecondsLeft, left - 1f, left + 0.5f);
        // Lanterns are marked as issued, so the reload neither orders more nor adds to the two
        // already present.
        Assert.True(EmergencyLanterns.Issued);
        Assert.Equal(2, Lanterns().Count());
        Assert.Empty(ShopDelivery.Queue);
    }
}
