// Stand-in for the game's IncrementalAnnouncements (host program, not rebuilt): the lab intercom of
// the endless mode; only announcements allowed in this mode are spoken.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class IncrementalAnnouncements : MonoBehaviour
{
    [SerializeField] private List<string> allowed = new List<string> { "EggArrived", "EggFinished", "PowerOut" };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Speaks(string id)
    {
        return !string.IsNullOrEmpty(id) && allowed.Contains(id);
    }
}
