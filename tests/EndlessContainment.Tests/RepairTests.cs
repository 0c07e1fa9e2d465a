// Job 25: pipe repairs. A burst pipe brings a repair-shell parcel, the shell's eggshell patches the leaks,
// eggshell is held back from sale meanwhile, and the repair survives a save and load.
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Mirror;
using UnityEngine;
using Xunit;

namespace EndlessContainment.Tests;

public class RepairTests : SessionTest
{
    /// <summary>
    /// The host's steam id keys the host's share of the tank.
    /// </summary>
    private static ulong Me => HostSession.Player.playerController.steamId;
    /// <summary>
    /// Step size in seconds for Host.Run in these tests.
    /// </summary>
    private const float Coarse = 0.25f;

    /// <summary>
    /// Reads FacilityMenu's private static notice by reflection, which holds the last message it
    /// showed.
    /// </summary>
    private static string Notice => (string)typeof(FacilityMenu).GetField("notice", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    private static string[] ChatLines => ((TextChat.TextChatPlugin)Chainloader.PluginInfos["crack.textchat"].Instance).Chat.Lines.Select(l => l.Text).ToArray();

    /// <summary>The chat lines of this test (the chat window lives as long as the process).</summary>
    private readonly int chatMark;

    /// <summary>
    /// Remembers how many chat lines already exist when the test instance is built, so Chat returns
    /// only the lines this test added.
    /// </summary>
    public RepairTests() => chatMark = ChatLines.Length;

    private string[] Chat => ChatLines.Skip(chatMark).ToArray();

    /// <summary>
    /// Sums the units in the host's pack whose key is of type Eggshell. If the tank has no pack for
    /// the host, the result is 0.
    /// </summary>
    private static float Shell(IncrementalTank tank) =>
        tank.Peek(Me)?.units.Where(u => TankKey.TypeOf(u.Key) == ResourceType.Eggshell).Sum(u => u.Value) ?? 0f;

    /// <summary>The lab's tank, pipe and burst event.</summary>
    private static (IncrementalTank tank, BurstPipe pipe, PipeBurstEvent burst) Lab() =>
        (HostSession.Lab.Tank, HostSession.Lab.Pipe, HostSession.Director.Events.OfType<PipeBurstEvent>().Single());

    [Fact]
    public void ABurstPipeBringsAShellParcelWhoseEggshellPatchesTheLeaks()
    {
        HostSession.Start(25, true);
        var (tank, pipe, burst) = Lab();
        var holder = HostSession.Player.ItemHolder;
        Assert.True(burst.ServerCanRun());
        Assert.True(HostSession.Director.ServerForceRun(burst, true));
        // 3.6 seconds gives the burst time to open the leaks and queue the parcel.
        Host.Run(3.6f, Coarse);
        Assert.True(pipe.IsLeaking);
        Assert.Contains("Pipe leak. Bring eggshell from your tank to the marked pipes.", Chat);
        var order = Assert.Single(ShopDelivery.Queue);
        // The repair parcel is queued as a rush with nothing paid.
        Assert.Equal((PipeRepairs.ParcelKey, true, 0), (order.key, order.rush, order.paidCents));

        // Three more seconds land the parcel. Opening its box puts one repair shell near the lab's
        // mat.
        Host.Run(3f, Coarse);
        Assert.Empty(ShopDelivery.Queue);
        Assert.Same(Assert.Single(ShopDelivery.Boxes), Use(HostSession.Player, ShopDelivery.Boxes[0].transform.position, Vector3.right));
        var egg = Object.FindObjectsByType<RepairShell>(FindObjectsSortMode.None).Single();
        Assert.True(Vector3.Distance(egg.transform.position, IncrementalLab.Instance.Mat.position) < 1f);

        HostSession.Player.ServerTeleport(IncrementalLab.Instance.Mat.position + Vector3.back, Quaternion.identity);
        // Three interactions with the shell each add one eggshell to the tank. Before the third,
        // the game is saved, and the interaction goes to the shell that comes back on the new
        // host.
        for (int i = 0; i < 3; i++)
        {
            if (i == 2)
            {
                // Saved mid-repair and loaded on a new host: the leaks, the egg, the tank's eggshell and the ledger come back.
                SaveManager.Save(25);
                HostSession.Stop();
                HostSession.Start(25, false);
                (tank, pipe, burst) = Lab();
                holder = HostSession.Player.ItemHolder;
                HostSession.Player.ServerTeleport(IncrementalLab.Instance.Mat.position + Vector3.back, Quaternion.identity);
                // Runs 0.6 seconds on the loaded host, which settles the restored state before
                // checking the leak and shell.
                Host.Run(0.6f, Coarse);
                Assert.True(pipe.IsLeaking);
                egg = Object.FindObjectsByType<RepairShell>(FindObjectsSortMode.None).Single();
            }
            egg.Interact(holder);
            Host.Run(0.5f, Coarse);
        }
        Assert.Equal(3f, Shell(tank), 3);
        Assert.Equal("Added 1 repair eggshell to your tank.", Notice);
        // While leaks remain, the tank has no eggshell it can sell.
        Assert.False(tank.ServerHasToSell(Me));

        HostSession.Player.ServerTeleport(pipe.transform.position + Vector3.left, Quaternion.identity);
        // Patching the first leak takes one eggshell, from 3 to 2, and the pipe still leaks until
        // the second leak is patched.
        Assert.Same(pipe.Leaks[0], Interact(HostSession.Player, pipe.Leaks[0].transform.position));
        Assert.True(pipe.IsLeaking);
        Assert.Equal(2f, Shell(tank), 3);
        Assert.Same(pipe.Leaks[1], Interact(HostSession.Player, pipe.Leaks[1].transform.position));
        Assert.False(pipe.IsLeaking);
        Assert.Contains("All pipes repaired. Eggshell sales are available again.", Chat);
        Assert.Equal(0f, Shell(tank), 3);
        // One frame passes before the shell is gone from the scene.
        Host.Step(HostSession.Frame);
        Assert.Empty(Object.FindObjectsByType<RepairShell>(FindObjectsSortMode.None));
        // The resumed burst ends with the repair.
        Assert.Equal((false, 0u), (burst.IsRunning, HostSession.Director.Network_activeMask));
    }

    [Fact]
    public void OnlyReachablePipesBurstAndTankEggshellPatchesBeforeTheParcelWhichIsCancelled()
    {
        HostSession.Start(26, true);
        var (tank, pipe, burst) = Lab();
        // A closed door makes the burst unable to run, and opening the door lets it run again.
        var door = new GameObject("Pump room door").AddComponent<SwingDoor>();
        pipe.Door = door;
        door.ServerClose();
        Assert.False(burst.ServerCanRun());
        door.ServerOpen();
        Assert.True(burst.ServerCanRun());
        Assert.True(HostSession.Director.ServerForceRun(burst, true));
        Host.Run(3.6f, Coarse);
        Assert.Single(ShopDelivery.Queue);

        HostSession.Player.ServerTeleport(pipe.transform.position + Vector3.left, Quaternion.identity);
        Assert.Same(pipe.Leaks[0], Interact(HostSession.Player, pipe.Leaks[0].transform.position));
        // With no eggshell in the tank, interacting with a leak only shows how much it needs.
        Assert.Equal("This leak needs 1 eggshell in your tank.", Notice);
        // Eggshell dug from an egg earlier is in the tank: it patches both leaks before the parcel lands.
        var pack = (IncrementalTank.Pack)typeof(IncrementalTank).GetMethod("PackOf", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tank, new object[] { Me });
        // One chained assignment sets the unit count, the pack's total and its cents all to 2.
        pack.units[TankKey.Of(ResourceType.Eggshell, 3)] = pack.total = pack.cents = 2f;
        Assert.Same(pipe.Leaks[0], Interact(HostSession.Player, pipe.Leaks[0].transform.position));
        Assert.Same(pipe.Leaks[1], Interact(HostSession.Player, pipe.Leaks[1].transform.position));
        Assert.False(pipe.IsLeaking);
        Assert.Contains("All pipes repaired. Eggshell sales are available again.", Chat);
        Assert.Equal(0f, Shell(tank), 3);
        // Patching both leaks before the parcel lands takes the parcel out of the delivery queue.
        Assert.Empty(ShopDelivery.Queue);
    }
}
