// The tests' share of the host's part: the plug-ins are loaded once per process (Harmony's patches and the
// stand-ins' state are process-wide, so the tests run one at a time), and each test hosts its own session.
using System;
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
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

    /// <summary>Runs frames until the facility's survey has placed the consoles.</summary>
    private protected static Facility Survey()
    {
        for (int i = 0; i < 100 && (Facility.Instance == null || !Facility.Instance.Surveyed); i++) Host.Step(0.1f);
        Assert.True(Facility.Instance != null && Facility.Instance.Surveyed, "The facility was not surveyed.");
        return Facility.Instance;
    }

    public virtual void Dispose() => HostSession.Stop();
}
