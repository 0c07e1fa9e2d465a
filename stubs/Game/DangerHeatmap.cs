// Stand-in for the game's DangerHeatmap (host program, not rebuilt): the story mode's heatmap of danger around the egg.
using UnityEngine;

public class DangerHeatmap : MonoBehaviour
{
}
