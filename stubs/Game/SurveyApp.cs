// Stand-in for the game's SurveyApp (host program, not rebuilt): the wall board's survey readout, a UI panel.
using UnityEngine;

public class SurveyApp : MonoBehaviour
{
}
