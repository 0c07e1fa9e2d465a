// Jobs 29-32 and 36: the F7 menu driven by keys and IMGUI presses, the debug tab, host settings for guests,
// notices and the IsMenuOpen surface.
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Field = EndlessContainment.HostSessionSettings.Field;

namespace EndlessContainment.Tests;

public class MenuTests : SessionTest
{
    /// <summary>
    /// Reads the config file from disk on every use, so the assertions below check what was written
    /// out, not only what is held in memory.
    /// </summary>
    static string Saved => File.ReadAllText(Config.ConfigFilePath);

    /// <summary>
    /// A label counts only when it exactly equals one of the texts GUIHost collected from the IMGUI
    /// draw, so a partial match is not enough.
    /// </summary>
    static bool Shown(string text) => GUIHost.Texts().Contains(text);

    /// <summary>
    /// Holds the key down over two frames so the menu's per-frame key check sees it. The release
    /// runs no frames of its own; the next Frames call is the one that sees it.
    /// </summary>
    static void Tap(Key key)
    {
        Keyboard.current.Press(key);
        Frames();
        Keyboard.current.Release(key);
    }

    /// <summary>
    /// Queues every label's press in order and then runs frames once, so all of them are handled
    /// before the caller asserts.
    /// </summary>
    static void Press(params string[] labels)
    {
        foreach (string label in labels) GUIHost.Press(label);
        Frames();
    }

    static void Type(string text)
    {
        Keyboard.current.TypeText(text);
        Frames();
    }

    /// <summary>
    /// The field travels as its enum index and the new value rides in revision. For example,
    /// Edit(Field.Agitation, 200) carries index (int)Field.Agitation and revision 200.
    /// </summary>
    static FacilityWire.Request Edit(Field field, int value) =>
        new FacilityWire.Request { kind = FacilityWire.Action.EditHostSettings, index = (int)field, revision = value };

    /// <summary>
    /// The code is sent as typed. The tests below show that "hostsloth" gets a HostSettings reply,
    /// while "HOSTSLOTH" gets none and leaves later edits from that guest ignored.
    /// </summary>
    static FacilityWire.Request Read(string code) =>
        new FacilityWire.Request { kind = FacilityWire.Action.ReadHostSettings, settingsCode = code };

    /// <summary>
    /// The base disposal stops the session first. After that, every entry in the four sections
    /// these tests edit is put back to its default. The keys are copied with ToList before any
    /// value is written.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        foreach (ConfigDefinition key in Config.Keys.Where(k => k.Section is "Accessibility" or "Host" or "Agitation Events" or "Tool Agitation").ToList())
            Config[key].BoxedValue = Config[key].DefaultValue;
    }

    [Fact]
    public void F7MenuChangesSettingsHostControlsEventPoolAndToolAgitation()
    {
        HostSession.Start(29, true);
        var gauge = HostSession.Lab.Gauge;
        NetworkConnectionToClient viewer = Join(7, new Vector3(2f, 0f, 0f));
        NetworkServer.Receive(viewer, Read("hostsloth"));
        Player player = HostSession.Player;
        // While the player is detached, F7 opens nothing.
        player.IsDetached = true;
        Tap(Key.F7);
        Assert.False(Shown("Endless Containment"));
        player.IsDetached = false;
        // Seated at the toolbox shop's terminal, the host has no F7 menu, panel open or closed, until they leave it.
        var shop = HostSession.Lab.Upgrades;
        var terminal = shop.GetComponentInParent<UpgradeTerminal>();
        // Use seats the host at the terminal. The three taps that follow show F7 stays dead while
        // seated, whether the shop panel is open or closed. Only leaving the terminal lets the
        // menu open.
        Use(player, terminal.transform.position + Vector3.up * 0.6f, Vector3.right * 1.5f);
        Tap(Key.F7);
        Assert.False(Shown("Endless Containment"));
        shop.Close();
        Tap(Key.F7);
        Assert.False(Shown("Endless Containment"));
        terminal.CmdRequestLeave(player.netId);
        Tap(Key.F7);
        Assert.True(Shown("Endless Containment"));
        Assert.False(player.GameplayInput.enabled);

        GUIHost.Slide("Shake intensity", 0.5f);
        GUIHost.Slide("Stalker footstep volume", 40f);
        GUIHost.Slide("Sedation chance per agitation milestone", 25f);
        GUIHost.Type("Agitation multiplier", "650");
        Press("Containment tremor screen shake", "Toss players' held items during tremors", "Apply");
        Assert.Equal(100, FacilityMenu.AgitationPercent);
        GUIHost.Type("Agitation multiplier", "250");
        Press("Apply");
        Assert.Equal(250, FacilityMenu.AgitationPercent);
        Assert.Equal(250, viewer.SentOf<FacilityWire.HostSettings>().Last().agitation);
        Assert.Equal(0f, FacilityMenu.ShakeIntensity);
        foreach (string line in new[] { "TremorScreenShake = false", "TremorShakeIntensity = 0.5", "StalkerFootstepVolumePercent = 40",
                     "AgitationMultiplierPercent = 250", "TossHeldItems = false", "SedationMilestoneChancePercent = 25" })
            Assert.Contains(line, Saved);

        Press("Tool agitation");
        GUIHost.Type("MK2 pickaxe", "1.5");
        Press("Apply");
        // The multiplier is stored scaled, so the 1.5 typed for pickaxe2 reads back as 150000. The
        // saved file keeps the typed 1.5.
        Assert.Equal(150000, ToolAgitationSettings.Current("pickaxe2"));
        Assert.Contains("pickaxe2 = 1.5", Saved);

        // Every event but Floor Claim off: a full gauge picks Floor Claim; once it is off too, nothing.
        Press("Agitation Events");
        // Presses every toggle on the tab except Floor Claim, which turns all those events off and
        // leaves Floor Claim as the only event the director can pick.
        Press(GUIHost.All("Toggle").Select(toggle => toggle.Text).Where(name => name != "Floor Claim").ToArray());
        WorldEvent claim = Facility.Instance.FloorClaim;
        gauge.SetAgitation(gauge.MaxAgitation);
        // 1.5 seconds of frames at a full gauge is enough for the director to start Floor Claim.
        Host.Run(1.5f, HostSession.Frame);
        Assert.True(claim.IsRunning);
        // Ending the claim first means the second full gauge, with Floor Claim also off, starts no
        // event and makes no announcement.
        HostSession.Director.ServerEnd(claim);
        Press("Floor Claim");
        Assert.Contains("EndlessContainment.FloorClaimEvent = false", Saved);
        gauge.SetAgitation(gauge.MaxAgitation);
        Host.Run(1.5f, HostSession.Frame);
        Assert.Equal(0, HostSession.Director.RunningCount);
        Assert.False(HostSession.Director.ServerAnnouncing);

        Tap(Key.Escape);
        Assert.False(Shown("Endless Containment"));
        Assert.True(player.GameplayInput.enabled);
    }

    [Fact]
    public void DebugTabDeliversAPickaxeStartsAndStopsAnEvent()
    {
        HostSession.Start(30, true);
        Tap(Key.F7);
        // The wrong code leaves the tab hidden. The full code typed right after it shows the tab,
        // even with the earlier characters typed before it.
        Type("debugslot");
        Assert.False(Shown("Debug"));
        Type("debugsloth");
        Assert.True(Shown("Debug"));

        Press("Deliver MK1 pickaxe");
        Assert.True(Shown("One MK1 pickaxe is queued for delivery."));
        ShopDelivery.Order order = Assert.Single(ShopDelivery.Queue);
        // The pickaxe order is queued as a rush with nothing paid.
        Assert.Equal(("pickaxe1", true, 0), (order.key, order.rush, order.paidCents));

        Press("Floor Claim");
        Assert.True(Shown("Floor Claim started."));
        Assert.True(Facility.Instance.FloorClaim.IsRunning);
        Press("Stop current event");
        Assert.True(Shown("Agitation event stopped."));
        Assert.False(Facility.Instance.FloorClaim.IsRunning);

        // The unlock lasts one opening.
        Tap(Key.F7);
        // Closing and reopening the menu hides the Debug tab again.
        Tap(Key.F7);
        Assert.False(Shown("Debug"));
    }

    [Fact]
    public void GuestEditsTheHostsSettingsForTheSessionOrAsDefaults()
    {
        // The host's server tells a joining guest the mode and run.
        HostSession.Start(31, true);
        // Only the mode message's payload bytes from the host are kept, so they can be replayed to
        // a client after the host is stopped.
        byte[] mode = Join(7, new Vector3(2f, 0f, 0f)).Sent.First(sent => sent.type == typeof(VersionAuthenticator.ModeMessage)).payload;
        HostSession.Stop();

        // The guest's game: a pure client with its local player.
        var net = new GameObject("NetworkManager");
        HostSession.Manager = net.AddComponent<MyNetworkManager>();
        HostSession.Manager.authenticator = net.AddComponent<VersionAuthenticator>();
        HostSession.Manager.autoCreatePlayer = false;
        HostSession.Manager.StartClient();
        ushort id = NetworkMessageId<VersionAuthenticator.ModeMessage>.Id;
        // Mirror's message id is put in front, low byte first, so the client handles the payload
        // as a ModeMessage.
        NetworkClient.OnMessage(new[] { (byte)id, (byte)(id >> 8) }.Concat(mode).ToArray());
        var body = new GameObject("Guest");
        NetworkClient.localPlayer = body.AddComponent<NetworkIdentity>();
        body.AddComponent<PlayerController>();
        body.AddComponent<Player>();
        Frames();
        Tap(Key.F7);
        // On a guest, typing the code sends a read request, and the panel waits until the host's
        // settings arrive.
        Type("hostsloth");
        Assert.True(Shown("Waiting for the host's session settings."));
        NetworkClient.Receive(new FacilityWire.HostSettings { agitation = 120, sedation = 60, toss = true, toolMultipliers = new int[0] });
        Frames();
        Assert.True(Shown("Changes apply to this session."));
        Assert.True(Shown("Agitation multiplier  120%"));
        GUIHost.Slide("Agitation multiplier", 300f);
        Press("Apply");
        Type("true");
        Assert.True(Shown("Changes are saved as the host's defaults."));
        GUIHost.Slide("Sedation chance per agitation milestone", 30f);
        Press("Apply");
        FacilityWire.Request[] requests = NetworkClient.connection.SentOf<FacilityWire.Request>().ToArray();
        // Each read carries the code and each edit carries no code. The order of the four requests
        // is the order they are replayed on the host below.
        Assert.Equal(new[] { "hostsloth", null, "hostslothtrue", null }, requests.Select(request => request.settingsCode));
        HostSession.Stop();

        // The host takes the guest's requests.
        HostSession.Start(31, true);
        NetworkConnectionToClient guest = Join(7, new Vector3(2f, 0f, 0f));
        NetworkServer.Receive(guest, requests[0]);
        Assert.Equal(100, guest.SentOf<FacilityWire.HostSettings>().Single().agitation);
        NetworkServer.Receive(guest, requests[1]);
        // An edit made for the session changes the live percent to 300, while the saved config
        // stays at 100.
        Assert.Equal(300, FacilityMenu.AgitationPercent);
        Assert.Equal(100, Config["Host", "AgitationMultiplierPercent"].BoxedValue);
        NetworkServer.Receive(guest, requests[2]);
        NetworkServer.Receive(guest, requests[3]);
        // The edit made after the "true" read is written to the host's config as a default.
        Assert.Equal(30, Config["Host", "SedationMilestoneChancePercent"].BoxedValue);
        HostSession.Stop();
        // Once the session stops, the live percent returns to 100, so a session edit lasts only as
        // long as the session.
        Assert.Equal(100, FacilityMenu.AgitationPercent);
    }

    [Fact]
    public void HostRefusesAWrongCodeAnOutOfRangeValueAndARequestTooSoon()
    {
        HostSession.Start(31, true);
        NetworkConnectionToClient guest = Join(7, new Vector3(2f, 0f, 0f));
        // With the uppercase code refused, the edit that follows is ignored and no settings are
        // sent back.
        NetworkServer.Receive(guest, Read("HOSTSLOTH"));
        NetworkServer.Receive(guest, Edit(Field.Agitation, 200));
        Assert.Empty(guest.SentOf<FacilityWire.HostSettings>());
        Assert.Equal(100, FacilityMenu.AgitationPercent);

        NetworkServer.Receive(guest, Read("hostsloth"));
        // 501 is out of range and is not applied. By now the read and the refused edit have left
        // two HostSettings messages with the guest.
        NetworkServer.Receive(guest, Edit(Field.Agitation, 501));
        Assert.Equal(2, guest.SentOf<FacilityWire.HostSettings>().Count);
        // An edit sent at once after the last one is refused as too soon. After a tenth of a
        // second, the same edit is applied.
        NetworkServer.Receive(guest, Edit(Field.Agitation, 200));
        Assert.Equal(100, FacilityMenu.AgitationPercent);
        Host.Run(0.1f, HostSession.Frame);
        NetworkServer.Receive(guest, Edit(Field.Agitation, 200));
        Assert.Equal(200, FacilityMenu.AgitationPercent);
    }

    [Fact]
    public void HostNoticeShowsCentredForNineSecondsAndGoesToTextChat()
    {
        HostSession.Start(32, true);
        var chat = ((TextChat.TextChatPlugin)Chainloader.PluginInfos["crack.textchat"].Instance).Chat;
        chat.Clear();
        FacilityWire.Inform("Secure loose equipment.", true);
        Frames();
        GUIHost.Item box = GUIHost.All("Box").Single(item => item.Text == "Secure loose equipment.");
        Assert.Equal(Screen.width / 2f, box.Rect.center.x, 3);
        TextChat.ChatView.Line line = Assert.Single(chat.Lines);
        // The notice also goes to text chat as one system line.
        Assert.Equal(("Hatch Co", "Secure loose equipment.", true), (line.Sender, line.Text, line.System));
        // At 8.5 seconds the notice is still drawn. Half a second later, at nine seconds, it is
        // gone.
        Host.Run(8.5f, 0.5f);
        Assert.True(Shown("Secure loose equipment."));
        Host.Run(0.5f, 0.5f);
        Assert.False(Shown("Secure loose equipment."));
    }

    [Fact]
    public void IsMenuOpenWhileTheMenuOrAPuzzleIsOpen()
    {
        HostSession.Start(36, true);
        Assert.False(Compatibility.IsMenuOpen);
        Tap(Key.F7);
        Assert.True(Compatibility.IsMenuOpen);
        Tap(Key.F7);
        Assert.False(Compatibility.IsMenuOpen);
        // An open puzzle also counts as an open menu, and Escape leaves it.
        Assert.True(FacilityMenu.EnterPuzzle());
        Assert.True(Compatibility.IsMenuOpen);
        Tap(Key.Escape);
        Assert.False(Compatibility.IsMenuOpen);
    }
}
