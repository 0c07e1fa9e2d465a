// Stand-in for the game's PADirector (host program, not rebuilt): the lab's public address; the
// server announces a line by id and the intercom speaks it if the mode allows it.
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class PADirector : MonoBehaviour
{
    public static PADirector instance;
    readonly List<string> _announced = new List<string>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public bool ServerAnnounce(string id)
    {
        if (!NetworkServer.active || string.IsNullOrEmpty(id)) return false;
        IncrementalAnnouncements intercom = FindObjectsByType<IncrementalAnnouncements>(FindObjectsSortMode.None) is { Length: > 0 } found ? found[0] : null;
        if (intercom != null && !intercom.Speaks(id)) return false;
        _announced.Add(id);
        return true;
    }
}
