// Stand-in for the game's EggShakeEvent (host program, not rebuilt): the scene object whose shake
// coroutines the plug-in stops; nothing here starts a shake.
using UnityEngine;

public class EggShakeEvent : MonoBehaviour
{
    public static EggShakeEvent instance;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}
