using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

namespace EndlessContainment.Tests;

public class LabTests : SessionTest
{
    [Fact]
    public void LabSetupKeepsRunObjectsAndTakesStoryContentOutOfService()
    {
        int mark = LogMark;
        Wardrobe wardrobe = null;
        GameObject poster = null, scannerComputer = null, desk = null, eggStand = null;
        ShopApp shop = null;
        HostSession.Start(9, true, furnish: () =>
        {
            // Quarters branch marked story-only with a kept wardrobe in it, and a story-only poster.
            GameObject quarters = new GameObject("Quarters", typeof(StoryOnly));
            wardrobe = new GameObject("Wardrobe").AddComponent<Wardrobe>();
            wardrobe.transform.SetParent(quarters.transform, false);
            poster = new GameObject("Poster", typeof(StoryOnly));
            // The resource scanner's computer with its keyboard on a desk, an egg stand, a shop terminal.
            ComputerStation scanner = new GameObject("Scanner computer", typeof(ResourceScannerApp)).AddComponent<ComputerStation>();
            scanner.transform.position = new Vector3(-5f, 0.9f, -5f);
            scanner.KeyboardPoint = new GameObject("Keyboard").transform;
            scanner.KeyboardPoint.SetParent(scanner.transform, false);
            desk = GameObject.CreatePrimitive(PrimitiveType.Cube);
            desk.name = "Desk";
            desk.transform.position = new Vector3(-5f, 0.4f, -5f);
            desk.transform.localScale = new Vector3(1.5f, 0.8f, 0.8f);
            scannerComputer = scanner.gameObject;
            eggStand = new GameObject("Egg stand", typeof(EggStand));
            eggStand.transform.position = new Vector3(5f, 0f, -5f);
            GameObject.CreatePrimitive(PrimitiveType.Cylinder).transform.SetParent(eggStand.transform, false);
            shop = new GameObject("Shop terminal", typeof(ComputerStation)).AddComponent<ShopApp>();
            shop.transform.position = new Vector3(5f, 0f, 5f);
        });
        LabScene lab = HostSession.Lab;

        string[] log = LogSince(mark);
        Assert.Contains("Workbot entrances kept closed: workbot_garage.", log);
        Assert.Contains("Removed 2 Story scanner assemblies and 1 Story egg base assemblies.", log);
        Assert.True(wardrobe != null && wardrobe.transform.parent != null);
        Assert.True(poster == null && scannerComputer == null && desk == null && eggStand == null);
        Assert.NotNull(lab.DangerBoard.transform.Find("Agitation/Heat readout"));
        Assert.NotNull(lab.DangerBoard.transform.Find("Survey").GetComponentInChildren<SurveyApp>());
        Assert.True(lab.OutageCard.gameObject.activeSelf);

        shop.basket.Add("pickaxe1");
        shop.UserCode_CmdStartCheckout__Boolean__NetworkConnectionToClient(false, NetworkServer.localConnection);
        Host.Step(HostSession.Frame);
        Assert.Contains("This shop is out of service.", GUIHost.Texts());
        Assert.Single(shop.basket);
        Assert.False(shop.GetComponent<ComputerStation>().CanEnter(HostSession.Player));
        lab.Workbot.ServerClose();
        lab.Workbot.ServerOpen();
        Assert.False(lab.Workbot.IsOpen);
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
        Assert.Equal(new[] { "Lab east", "Lab south" }, facility.Consoles.Select(c => c.Anchor.room));

        var peer = Join(7, new Vector3(2f, 0f, 2f));
        NetworkServer.Receive(peer, new FacilityWire.Request { kind = FacilityWire.Action.Join });
        FacilityWire.Layout layout = peer.SentOf<FacilityWire.Layout>().Single();
        Assert.True(layout.acknowledged);
        Assert.Equal(facility.Consoles.Select(c => (c.Anchor.position, c.Anchor.yaw, c.Anchor.room)),
            layout.consoles.Select(c => (c.position, c.yaw, c.room)));

        // A joiner's facility, not surveyed yet, builds the consoles from the layout it is sent.
        HostSession.Stop();
        HostSession.Start(10, true);
        Assert.Empty(Facility.Instance.Consoles);
        var writer = new NetworkWriter();
        writer.WriteUShort(NetworkMessageId<FacilityWire.Layout>.Id);
        writer.Write(layout);
        NetworkClient.OnMessage(writer.ToArray());
        Assert.Equal(layout.consoles.Select(c => (c.position, c.yaw, c.room)),
            Facility.Instance.Consoles.Select(c => (c.Anchor.position, c.Anchor.yaw, c.Anchor.room)));
    }
}
