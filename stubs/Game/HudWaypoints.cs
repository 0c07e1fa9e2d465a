// Stand-in for the game's HudWaypoints (host program, not rebuilt): the HUD's world markers, each
// under a key, with a position, scale, colour and whether it shows through walls.
using System.Collections.Generic;
using UnityEngine;

public class HudWaypoints : MonoBehaviour
{
    public struct Waypoint
    {
        public Vector3 position;
        public float scale;
        public Color color;
        public bool throughWalls;
    }

    public static HudWaypoints instance;
    static readonly Dictionary<string, Waypoint> shown = new Dictionary<string, Waypoint>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static void Show(string key, Vector3 position, float scale, Color color, bool throughWalls = false)
    {
        if (string.IsNullOrEmpty(key)) return;
        shown[key] = new Waypoint { position = position, scale = scale, color = color, throughWalls = throughWalls };
    }

    public static void Clear(string key)
    {
        if (key != null) shown.Remove(key);
    }
}
