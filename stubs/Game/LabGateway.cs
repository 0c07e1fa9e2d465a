// Stand-in for the game's LabGateway (host program, not rebuilt): the finale gate out of the lab; the
// server opens one or all of them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;

public class LabGateway : NetworkBehaviour
{
    private static readonly List<LabGateway> s_all = new List<LabGateway>();
    private bool _open;

    public bool IsOpen => _open;

    private void OnEnable() { s_all.Add(this); }
    private void OnDisable() { s_all.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerOpen()
    {
        if (_open)
            return false;
        _open = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ServerOpenAll()
    {
        foreach (LabGateway gateway in s_all.ToArray())
            if (gateway != null)
                gateway.ServerOpen();
    }
}
