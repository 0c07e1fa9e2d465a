// Stand-in for the game's EggScanDisplay (host program, not rebuilt): the story mode's display of the egg scan.
using UnityEngine;

public class EggScanDisplay : MonoBehaviour
{
}
