// Stand-in for the game's LoadingScreen (host program, not rebuilt): the overlay shown while a scene
// or save loads.
using UnityEngine;

public class LoadingScreen : MonoBehaviour
{
    public static LoadingScreen Instance { get; private set; }
    bool _covering;

    public bool IsCovering => _covering;

    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }
}
