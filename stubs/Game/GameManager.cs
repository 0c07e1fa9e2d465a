// Stand-in for the game's GameManager (host program, not rebuilt): knows the session's player
// controllers and how many crew are playing.
using System.Collections.Generic;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    static readonly List<PlayerController> controllers = new List<PlayerController>();

    public static int PlayerCount => controllers.Count;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public List<PlayerController> GetAllPlayerControllers() => new List<PlayerController>(controllers);

    internal static void Register(PlayerController controller)
    {
        if (!controllers.Contains(controller)) controllers.Add(controller);
    }

    internal static void Unregister(PlayerController controller) => controllers.Remove(controller);
}
