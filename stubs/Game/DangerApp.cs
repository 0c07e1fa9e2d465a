// Stand-in for the game's DangerApp (host program, not rebuilt): the wall board's danger readout, a UI panel.
using UnityEngine;

public class DangerApp : MonoBehaviour
{
}
