/*
 * Checks how the lab scene is reshaped when a run is hosted. Story content is removed or put out
 * of service, the workbot stays shut, intakes refuse tools, and desks under kept screens stay. It
 * also checks that the facility survey opens only floored passages and sends its console layout to
 * joiners. Each test records LogMark before HostSession.Start and reads LogSince afterwards to
 * check setup messages. The second test also restarts the session to replay the sent layout
 * through the client message path.
 */
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace EndlessContainment.Tests;

public class LabTests : SessionTest
{
    [Fact]
    public void LabSetupKeepsRunObjectsAndTakesStoryContentOutOfService()
    {
        int mark = LogMark;
        Scene scene = HostSession.Start(9, true);
        LabScene lab = HostSession.Lab;

        // Only messages logged since the mark are read, so earlier tests' logs are ignored.
        string[] log = LogSince(mark);
        Assert.Contains("Workbot entrances kept closed: workbot_garage.", log);
        Assert.Contains("Removed 2 Story scanner assemblies and 1 Story egg base assemblies.", log);
        // The story-only quarters stay with the wardrobe in them; the story-only poster, the scanner desk and the egg stand go.
        Wardrobe wardrobe = Object.FindFirstObjectByType<Wardrobe>();
        Assert.True(wardrobe != null && wardrobe.transform.parent != null);
        string[] left = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.name).ToArray();
        // None of the story-only objects remain anywhere in the scene by name.
        Assert.Empty(left.Intersect(new[] { "Poster", "Scanner computer", "Desk", "Egg stand" }));
        Assert.NotNull(lab.DangerBoard.transform.Find("Agitation/Heat readout"));
        Assert.NotNull(lab.DangerBoard.transform.Find("Survey").GetComponentInChildren<SurveyApp>());
        Assert.True(lab.OutageCard.gameObject.activeSelf);

        ShopApp shop = Object.FindFirstObjectByType<ShopApp>();
        shop.basket.Add("pickaxe1");
        // Calls the checkout command body directly for the host's connection. The shop answers
        // with its out-of-service text and leaves the basket as it was.
        shop.UserCode_CmdStartCheckout__Boolean__NetworkConnectionToClient(false, NetworkServer.localConnection);
        Host.Step(HostSession.Frame);
        Assert.Contains("This shop is out of service.", GUIHost.Texts());
        Assert.Single(shop.basket);
        ComputerStation terminal = shop.GetComponent<ComputerStation>();
        Assert.Same(terminal, Use(HostSession.Player, terminal.transform.position + Vector3.up * 0.6f, Vector3.back * 1.5f));
        Assert.False(terminal.CanEnter(HostSession.Player));
        // Unlocking the cart terminal spawns nothing new on the server.
        int spawned = NetworkServer.spawned.Count;
        Object.FindFirstObjectByType<CartTerminal>().ServerUnlocked();
        Assert.Equal(spawned, NetworkServer.spawned.Count);
        lab.Workbot.ServerClose();
        // Opening after a close still leaves the workbot entrance shut.
        lab.Workbot.ServerOpen();
        Assert.False(lab.Workbot.IsOpen);
        // The host lets a shovel fall into the selling machine's and the shredder's intakes: neither takes it.
        foreach (Component machine in new Component[] { Object.FindFirstObjectByType<DepositMachine>(), Object.FindFirstObjectByType<ShreddingMachine>() })
        {
            Vector3 intake = machine.GetComponentInChildren<CollisionEventForwarder>().transform.position;
            // The shovel is spawned 1 below and 2 beside the intake, picked up, then dropped at
            // the intake. A second later it must still exist.
            HeldItem shovel = Spawn(LabScene.Tools.tiers[0].prefab, intake + new Vector3(0f, -1f, 2f));
            PickUp(HostSession.Player, shovel);
            LetGo(HostSession.Player, intake);
            Host.Run(1f, 0.1f);
            Assert.True(shovel != null);
        }
        // A resource screen on the sedation computer, which stays in service, leaves the desk it rests on.
        GameObject desk = GameObject.CreatePrimitive(PrimitiveType.Cube);
        desk.name = "Desk";
        desk.transform.position = lab.Sedation.transform.position;
        ScanScreenGate screen = new GameObject("Resource screen").AddComponent<ScanScreenGate>();
        screen.transform.SetParent(lab.Sedation.transform, false);
        screen.transform.position = desk.transform.position + Vector3.up;
        // The private channel field is set by reflection so the screen counts as a resource
        // screen.
        Members.Field<ScanScreenGate>("channel").SetValue(screen, ScanChannel.Resource);
        // The sedation computer is in the kept set, so applying the story cleanup must leave the
        // desk under its screen.
        StoryRoomContents.Apply(scene, new HashSet<ComputerStation> { lab.Sedation });
        Assert.True(desk != null);
    }

    [Fact]
    public void FacilityOpensFlooredPassagesAndSendsTheConsoleLayoutToJoiners()
    {
        int mark = LogMark;
        HostSession.Start(10, true);
        LabScene lab = HostSession.Lab;
        Assert.Equal("Endless Containment Facility", Facility.Instance.name);
        Facility facility = Survey();

        string[] log = LogSince(mark);
        Assert.Contains("Kept Lab west closed because its doorway has no continuous floor.", log);
        Assert.Contains("Placed 2 maintenance consoles at doorways adjoining the main room.", log);
        Assert.True(lab.East.IsOpen && lab.South.IsOpen && lab.Board.IsCleared);
        Assert.False(lab.West.IsOpen || lab.Workbot.IsOpen);
        // Consoles stand only at the east and south doorways, the two that were opened.
        Assert.Equal(new[] { "Lab east", "Lab south" }, facility.Consoles.Select(c => c.Anchor.room));

        var peer = Join(7, new Vector3(2f, 0f, 2f));
        // A Join request from peer 7 gets exactly one acknowledged layout, whose consoles match
        // the host's in position, yaw and room.
        NetworkServer.Receive(peer, new FacilityWire.Request { kind = FacilityWire.Action.Join });
        FacilityWire.Layout layout = peer.SentOf<FacilityWire.Layout>().Single();
        Assert.True(layout.acknowledged);
        Assert.Equal(facility.Consoles.Select(c => (c.Anchor.position, c.Anchor.yaw, c.Anchor.room)),
            layout.consoles.Select(c => (c.position, c.yaw, c.room)));

        // A joiner's facility, not surveyed yet, builds the consoles from the layout it is sent.
        HostSession.Stop();
        HostSession.Start(10, true);
        // A fresh start that has not been surveyed has no consoles.
        Assert.Empty(Facility.Instance.Consoles);
        var writer = new NetworkWriter();
        // The layout is framed with its message id first, as client message handling reads it,
        // before being handed to OnMessage.
        writer.WriteUShort(NetworkMessageId<FacilityWire.Layout>.Id);
        writer.Write(layout);
        NetworkClient.OnMessage(writer.ToArray());
        Assert.Equal(layout.consoles.Select(c => (c.position, c.yaw, c.room)),
            Facility.Instance.Consoles.Select(c => (c.Anchor.position, c.Anchor.yaw, c.Anchor.room)));
    }
}
