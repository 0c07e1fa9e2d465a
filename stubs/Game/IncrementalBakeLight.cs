// Stand-in for the game's IncrementalBakeLight (host program, not rebuilt): a ceiling fixture of the
// endless lab; its Light children are the room's lamps.
using UnityEngine;

public class IncrementalBakeLight : MonoBehaviour
{
}
