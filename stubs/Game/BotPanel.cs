// Stand-in for the game's BotPanel (host program, not rebuilt): the robot fleet panel a player opens
// at the garage terminal.
using UnityEngine;

public class BotPanel : MonoBehaviour
{
    public static BotPanel Instance { get; private set; }
    bool _open;

    public bool IsOpen => _open;

    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }
}
