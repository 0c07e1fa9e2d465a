// Stand-in for the game's EggShakeEvent (host program, not rebuilt): the egg shakes, and when the
// shake ends one of the director's shake consequences (a power cut, or an event marked as a shake
// consequence) begins as caused by the shake.
using System.Collections;
using System.Linq;
using Mirror;
using UnityEngine;

public class EggShakeEvent : MonoBehaviour
{
    public static EggShakeEvent instance;

    [SerializeField] float shakeSeconds = 3f;
    bool _shaking;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    IEnumerator Shake()
    {
        _shaking = true;
        yield return new WaitForSeconds(shakeSeconds);
        _shaking = false;
        EventDirector director = EventDirector.instance;
        if (director == null || director.RunningCount > 0) yield break;
        WorldEvent[] consequences = director.Events
            .Where(e => e != null && !e.IsRunning && (e.ShakeConsequence || e is PowerCutEvent) && e.ServerCanRun()).ToArray();
        if (consequences.Length > 0) consequences[Random.Range(0, consequences.Length)].ServerBegin(false, true);
    }
}
