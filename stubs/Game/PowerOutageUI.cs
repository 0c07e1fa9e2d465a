// Stand-in for the game's PowerOutageUI (host program, not rebuilt): the HUD line that counts down to
// the power coming back; the plug-in only keeps it and switches it on.
using UnityEngine;

public class PowerOutageUI : MonoBehaviour
{
}
