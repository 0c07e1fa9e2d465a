// Stand-in for the game's EggChuck (host program, not rebuilt): the machine that lowers a new egg
// into the lab's cradle; only its presence in the scene matters here.
using UnityEngine;

public class EggChuck : MonoBehaviour
{
}
