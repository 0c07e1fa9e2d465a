// The tests' share of the host's part: the plug-ins are loaded once per process (Harmony's patches and the
// stand-ins' state are process-wide, so the tests run one at a time), and each test hosts its own session.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EndlessContainment.Tests;

public abstract class SessionTest : IDisposable
{
    private static readonly string Data = Path.Combine(Path.GetTempPath(), "endless-containment-tests-" + Environment.ProcessId);
    private static bool loaded;

    protected SessionTest()
    {
        if (!loaded)
        {
            loaded = true;
            HostSession.LoadPlugins(Data);
        }
    }

    /// <summary>The plug-in's log lines from this point on.</summary>
    protected static string[] LogSince(int start) => BepInEx.Logging.Logger.Lines.Skip(start).Select(line => line.Text).ToArray();

    protected static int LogMark => BepInEx.Logging.Logger.Lines.Count;

    /// <summary>A crew member with the mod joins: connects, says Ready, becomes ready and gets a player.</summary>
    protected static NetworkConnectionToClient Join(int id, Vector3 at)
    {
        var conn = new NetworkConnectionToClient(id);
        NetworkServer.OnConnected(conn);
        NetworkServer.Receive(conn, new Protocol.Ready { version = Protocol.PeerVersion });
        NetworkServer.ClientReady(conn);
        HostSession.AddPlayer(conn, at);
        return conn;
    }

    protected static ConfigFile Config => ((Plugin)Chainloader.PluginInfos[Plugin.Id].Instance).Config;

    protected static void Frames(int count = 2)
    {
        for (int i = 0; i < count; i++) Host.Step(HostSession.Frame);
    }

    /// <summary>A networked object (with the other components first) spawned by the server.</summary>
    protected static T Spawn<T>(string name, Vector3 at, params Type[] with) where T : Component
    {
        GameObject go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<NetworkIdentity>();
        foreach (Type type in with) go.AddComponent(type);
        T component = go.AddComponent<T>();
        NetworkServer.Spawn(go);
        return component;
    }

    /// <summary>A copy of a prefab spawned by the server.</summary>
    protected static T Spawn<T>(T prefab, Vector3 at) where T : Component
    {
        T spawned = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
        NetworkServer.Spawn(spawned.gameObject);
        return spawned;
    }

    /// <summary>The host opens the F7 menu, unlocks its Debug tab, presses a button, reads the reply, closes.</summary>
    protected static string DebugPress(string button)
    {
        Keyboard.current.Tap(Key.F7);
        Frames(1);
        Keyboard.current.TypeText("debugsloth");
        Frames();
        GUIHost.Press("Debug");
        Frames();
        GUIHost.Press(button);
        Frames();
        string reply = GUIHost.Texts().LastOrDefault(text => text != "Back to game");
        Keyboard.current.Tap(Key.F7);
        Frames(1);
        return reply;
    }

    /// <summary>The player aims at a point and presses Interact on what the aim finds.</summary>
    protected static Component Interact(Player player, Vector3 at)
    {
        PlayerItemHolder holder = player.ItemHolder;
        Vector3 eye = player.WorldPosition + Vector3.up * 1.6f;
        holder.Aim(eye, Quaternion.LookRotation(at - eye));
        Component target = holder.OnInteractPressed();
        Host.Step(HostSession.Frame);
        return target;
    }

    /// <summary>The player steps up to a point from one side and presses Interact on what the aim finds there.</summary>
    protected static Component Use(Player player, Vector3 at, Vector3 side)
    {
        player.ServerTeleport(new Vector3(at.x, 0f, at.z) + side, Quaternion.identity);
        return Interact(player, at);
    }

    /// <summary>The player walks up to a loose item from its -z side, aims at it and picks it up into their hands.</summary>
    protected static void PickUp(Player player, HeldItem item) => Assert.Same(item, Use(player, item.transform.position, Vector3.back * 1.2f));

    /// <summary>A copy of a prefab set down in front of the player, who picks it up.</summary>
    protected static T Hand<T>(Player player, T prefab) where T : HeldItem
    {
        T item = Spawn(prefab, player.WorldPosition + Vector3.forward * 1.2f);
        PickUp(player, item);
        return item;
    }

    /// <summary>The player carries what is in their hands over a point (they face +z, hands a metre up) and lets go.</summary>
    protected static void LetGo(Player player, Vector3 over)
    {
        player.ServerTeleport(new Vector3(over.x, 0f, over.z - 0.6f), Quaternion.identity);
        Host.Step(HostSession.Frame);
        player.GetComponent<NetworkItemSync>().UserCode_CmdDrop();
    }

    /// <summary>What a player's tool reaches when aimed at a point: the first thing the aim ray hits that is not
    /// their own body.</summary>
    protected static RaycastHit Reach(Player player, Vector3 at)
    {
        Vector3 eye = player.WorldPosition + Vector3.up * 1.6f;
        return Physics.RaycastAll(eye, (at - eye).normalized, 4f).OrderBy(candidate => candidate.distance)
            .FirstOrDefault(candidate => candidate.collider.GetComponentInParent<Player>() != player);
    }

    /// <summary>The player swings the tool in their hands at a point: the game's strike on what the tool reaches.</summary>
    protected static SwingOutcome Swing(Player player, Vector3 at) =>
        ToolStrike.PickWork(Reach(player, at), IncrementalTools.LayersFor(player.HeldItem), 0.5f, 0.3f);

    /// <summary>Runs frames until the facility's survey has placed the consoles.</summary>
    private protected static Facility Survey()
    {
        for (int i = 0; i < 100 && (Facility.Instance == null || !Facility.Instance.Surveyed); i++) Host.Step(0.1f);
        Assert.True(Facility.Instance != null && Facility.Instance.Surveyed, "The facility was not surveyed.");
        return Facility.Instance;
    }

    public virtual void Dispose() => HostSession.Stop();
}
