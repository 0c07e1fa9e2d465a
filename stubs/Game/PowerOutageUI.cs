// Stand-in for the game's PowerOutageUI (host program, not rebuilt): the HUD line that counts down to
// the power coming back while the director has a restore time.
using UnityEngine;

public class PowerOutageUI : MonoBehaviour
{
    string _text = "";

    public string Text => _text;

    void Update()
    {
        EventDirector director = EventDirector.instance;
        float left = director != null ? director.PowerRestoreSecondsLeft : 0f;
        _text = left > 0f ? "Power returns in " + Mathf.CeilToInt(left) + " s" : "";
    }
}
