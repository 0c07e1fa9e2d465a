// Stand-in for the game's EggHealDirector (host program, not rebuilt): says whether the terrain's heal pass
// (filling dug tunnels back in) is under way, as the passes tell it.
using UnityEngine;

public class EggHealDirector : MonoBehaviour
{
    public static EggHealDirector instance;

    private int _running;

    public bool IsHealing => _running > 0;

    internal void Track(int passes) => _running += passes;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}
