// Stand-in for the game's PowerCutController (host program, not rebuilt): keeps the set of reasons the
// power is off and switches its lamps off while any reason is set; Start begins with power on.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PowerCutController : MonoBehaviour
{
    public static PowerCutController instance;

    [SerializeField] Light[] lamps = new Light[0];
    PowerCutReason _reasons;
    readonly List<Light> _cut = new List<Light>();

    public PowerCutReason Reasons => _reasons;
    public bool PowerOff => _reasons != PowerCutReason.None;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        _reasons = PowerCutReason.None;
        Apply();
    }

    public void SetReason(PowerCutReason reason, bool on)
    {
        _reasons = on ? _reasons | reason : _reasons & ~reason;
        Apply();
    }

    void Apply()
    {
        if (PowerOff)
        {
            foreach (Light lamp in lamps)
                if (lamp != null && lamp.enabled) { lamp.enabled = false; _cut.Add(lamp); }
        }
        else
        {
            foreach (Light lamp in _cut) if (lamp != null) lamp.enabled = true;
            _cut.Clear();
        }
    }

    public static string HierarchyPath(Transform transform)
    {
        if (transform == null) return "";
        string path = transform.name;
        for (Transform parent = transform.parent; parent != null; parent = parent.parent) path = parent.name + "/" + path;
        return path;
    }
}
