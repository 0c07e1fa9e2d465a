// Stand-in for the game's StoryOnly (host program, not rebuilt): marks objects that exist only in the
// story mode; incremental setup removes them.
using UnityEngine;

public class StoryOnly : MonoBehaviour
{
}
