/*
 * Tests the maintenance-console events on a hosted lab session: a conveyor jam that takes two or
 * three deposit boxes out of service, the Survey Echo that lights survey flesh screens, and a jam
 * carried through save and load. Each test starts its event through LabDebug and steps the host
 * one frame. It then reads the jam's State for the console index, the tile board and the jammed
 * stations. The helpers stand a player in front of the marked console. Turns finds a rotation
 * count for each tile that joins the inlet to the outlet, and SolveOnScreen presses each tile's
 * button that many times while the event runs.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

namespace EndlessContainment.Tests;

public class ConsoleTests : SessionTest
{
    [Fact]
    public void ConveyorJamHoldsBoxesUntilOneOperatorSolvesTheMarkedConsole()
    {
        HostSession.Start(14, true, 4);
        LabScene lab = HostSession.Lab;
        Facility facility = Survey();
        PlayerItemHolder hands = HostSession.Player.ItemHolder;
        // The host gets a blast-dig credit before the boxes are used, so that each Use below
        // leaves the host as that box's seller, which the Sellers counts later check.
        IncrementalTank.ServerCreditBlastDig(HostSession.Player.playerController.steamId, Vector3.zero, 1f, 0, 1f);
        foreach (CashInMachine box in lab.Boxes)
        {
            // At 600 s per sale, no sale finishes during the test, so the Sellers counts below
            // change only because of the jam.
            box.SecondsPerSale = 600f;
            Assert.Same(box, Use(HostSession.Player, box.transform.position + Vector3.up * 0.5f, Vector3.back * 1.2f));
        }
        Assert.Equal("Conveyor jam started.", LabDebug.Start(HostSession.Director, facility.Jam));
        Host.Step(HostSession.Frame);

        FacilityWire.Jam state = facility.Jam.State;
        MaintenanceConsole console = facility.Consoles[state.console];
        CashInMachine[] jammed = lab.Boxes.Where(b => state.stations.Contains(b.Index)).ToArray();
        // The jam takes two or three boxes, and the notice below carries that count and the
        // console's room.
        Assert.InRange(jammed.Length, 2, 3);
        Assert.Contains(jammed.Length + " deposit boxes are out of service. Repair them from the marked console in "
            + console.Anchor.room + ".", GUIHost.Texts());
        // Jammed boxes refuse the host's hands and lose their seller. Every other box still
        // accepts and keeps its one seller.
        Assert.All(lab.Boxes, b => Assert.Equal(!jammed.Contains(b), b.CanInteract(hands)));
        Assert.All(lab.Boxes, b => Assert.Equal(jammed.Contains(b) ? 0 : 1, b.Sellers.Count));

        // Peer 8 stands at the same console. Its OpenConsole request arrives after the host has
        // opened it, so the peer only gets the busy notice.
        NetworkConnectionToClient peer = Join(8, console);
        StandAt(HostSession.Player, console);
        Assert.Same(console, Interact(HostSession.Player, console.transform.position + Vector3.up * 1.22f));
        Assert.Contains("Conveyor maintenance", GUIHost.Texts());
        // subject carries the console's index from the jam state, cast to ulong.
        NetworkServer.Receive(peer, new FacilityWire.Request { kind = FacilityWire.Action.OpenConsole, subject = (ulong)state.console });
        Assert.Contains(peer.SentOf<FacilityWire.Notice>(), n => n.text == "Another crew member is using this console.");

        SolveOnScreen(facility.Jam, facility.Jam);
        Assert.Contains("Deposit boxes are back in service.", GUIHost.Texts());
        // Once the path is joined, the jam ends and every box takes hands again.
        Assert.False(facility.Jam.IsRunning);
        Assert.All(lab.Boxes, b => Assert.True(b.CanInteract(hands)));
    }

    [Fact]
    public void SurveyEchoShowsFleshUntilTheMarkedConsoleIsSolved()
    {
        HostSession.Start(15, true, 2);
        LabScene lab = HostSession.Lab;
        Facility facility = Survey();
        SurveyFlesh[] screens = lab.DangerBoard.GetComponentsInChildren<SurveyFlesh>(true);
        Assert.Equal("Survey Echo started.", LabDebug.Start(HostSession.Director, facility.Echo));
        Host.Step(HostSession.Frame);

        // The Echo's console is found through the jam's State, and SolveOnScreen below reads the
        // jam's board while it watches the Echo's IsRunning.
        MaintenanceConsole console = facility.Consoles[facility.Jam.State.console];
        Assert.Contains("Survey Echo. Clear the marked maintenance puzzle in " + console.Anchor.room + ".", GUIHost.Texts());
        // While the Echo runs, two flesh screens are lit and the boxes stay usable, unlike during
        // a jam.
        Assert.Equal(2, screens.Count(s => s.gameObject.activeSelf));
        Assert.All(lab.Boxes, b => Assert.True(b.CanInteract(HostSession.Player.ItemHolder)));

        StandAt(HostSession.Player, console);
        Assert.Same(console, Interact(HostSession.Player, console.transform.position + Vector3.up * 1.22f));
        Assert.Contains("Survey maintenance", GUIHost.Texts());
        SolveOnScreen(facility.Jam, facility.Echo);
        Assert.Contains("The survey screens are clear.", GUIHost.Texts());
        Assert.False(facility.Echo.IsRunning);
        Assert.DoesNotContain(screens, s => s.gameObject.activeSelf);
    }

    [Fact]
    public void UnsolvedJamComesBackAfterLoad()
    {
        HostSession.Start(14, true, 4);
        Facility facility = Survey();
        LabDebug.Start(HostSession.Director, facility.Jam);
        Host.Step(HostSession.Frame);
        // The saved state is kept so it can be compared with the one rebuilt from slot 14.
        FacilityWire.Jam saved = facility.Jam.State;
        string room = facility.Consoles[saved.console].Anchor.room;
        SaveManager.Save(14);
        HostSession.Stop();

        // After restarting with false, the jam must be running again with the same room, board and
        // stations.
        HostSession.Start(14, false, 4);
        facility = Survey();
        Host.Step(HostSession.Frame);
        FacilityWire.Jam state = facility.Jam.State;
        Assert.True(facility.Jam.IsRunning);
        Assert.Equal(room, facility.Consoles[state.console].Anchor.room);
        Assert.Equal(saved.board, state.board);
        // Stations are compared sorted, so only the set of jammed boxes has to survive, not its
        // order.
        Assert.Equal(saved.stations.OrderBy(i => i), state.stations.OrderBy(i => i));
    }

    /// <summary>A second crew member joins (verified, ready, with a player) and stands at the console.</summary>
    private static NetworkConnectionToClient Join(int id, MaintenanceConsole console)
    {
        // The peer joins at the origin and is then moved in front of the console.
        var peer = Join(id, Vector3.zero);
        StandAt(peer.identity.GetComponent<Player>(), console);
        return peer;
    }

    /// <summary>
    /// The player is placed 0.9 m out along the console's forward axis, with no rotation.
    /// </summary>
    private static void StandAt(Player player, MaintenanceConsole console) =>
        player.ServerTeleport(console.transform.position + console.transform.forward * 0.9f, Quaternion.identity);

    /// <summary>
    /// The operator presses the overlay's tiles (drawn row by row as unlabelled buttons) to turn the
    /// tiles of one IN-to-OUT path into place, one press per frame.
    /// </summary>
    private static void SolveOnScreen(ConveyorJamEvent jam, WorldEvent running)
    {
        // Turns is computed once, from the starting board. Each tile then gets exactly turns[cell]
        // presses, in cell order.
        int[] turns = Turns(jam.State.board);
        // The IsRunning check stops the presses as soon as the event ends, because the path can be
        // joined before the last listed press.
        for (int cell = 0; cell < ConveyorPuzzle.Cells; cell++)
            for (int i = 0; i < turns[cell] && running.IsRunning; i++)
            {
                // Each press is followed by 0.15 s of host time.
                GUIHost.Press("", cell);
                Host.Step(0.15f);
            }
        // A last frame lets the completion message show in GUIHost.Texts.
        Host.Step(HostSession.Frame);
    }

    /// <summary>Quarter turns per tile that join IN (west of the inlet) to OUT (east of the outlet).</summary>
    private static int[] Turns(ulong board)
    {
        var turns = new int[ConveyorPuzzle.Cells];
        var used = new bool[ConveyorPuzzle.Cells];
        // Depth-first walk. from is the side of this cell that faces the previous one, as a bit (1
        // north, 2 east, 4 south, 8 west, going by the neighbour moves below). It tries up to four
        // rotations of the cell and keeps the first one whose ports include that side and whose
        // path goes on to the outlet. On failure it clears used and turns so another branch can
        // reuse the cell.
        bool Walk(int cell, int from)
        {
            // Off-grid north and south moves, and cells already on the path, fail here. The east
            // and west edges are checked before the call, through cell % 4.
            if (cell < 0 || cell >= ConveyorPuzzle.Cells || used[cell]) return false;
            used[cell] = true;
            ulong turned = board;
            // turned accumulates rotations of this one cell, so at step r the cell has been turned
            // r times. board itself never changes.
            for (int r = 0; r < 4; r++, turned = ConveyorPuzzle.Rotate(turned, cell))
            {
                int ports = ConveyorPuzzle.Ports(turned, cell);
                if ((ports & from) == 0) continue;
                turns[cell] = r;
                // The outlet succeeds only when its east side is open, toward OUT.
                if (cell == ConveyorPuzzle.Outlet && (ports & 2) != 0) return true;
                // Each exit enters the neighbour from its opposite side. With four columns, cell 5
                // goes north to 1 (entered from 4), east to 6 (from 8), south to 9 (from 1) and
                // west to 4 (from 2). The from != checks stop the walk going back the way it came.
                if ((ports & 1) != 0 && from != 1 && Walk(cell - 4, 4)) return true;
                if ((ports & 2) != 0 && from != 2 && cell % 4 < 3 && Walk(cell + 1, 8)) return true;
                if ((ports & 4) != 0 && from != 4 && Walk(cell + 4, 1)) return true;
                if ((ports & 8) != 0 && from != 8 && cell % 4 > 0 && Walk(cell - 1, 2)) return true;
            }
            used[cell] = false;
            turns[cell] = 0;
            return false;
        }
        // IN lies west of the inlet, so the walk enters it from side 8. The assert fails the test
        // when no set of rotations joins IN to OUT.
        Assert.True(Walk(ConveyorPuzzle.Inlet, 8));
        return turns;
    }
}
