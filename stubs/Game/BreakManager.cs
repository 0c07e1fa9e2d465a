// Stand-in for the game's BreakManager (host program, not rebuilt): runs the crew's breaks and holds the
// garage door from the lobby to the quarters.
using UnityEngine;

public class BreakManager : MonoBehaviour
{
    [SerializeField] private GarageDoor _quartersLobbyDoor;
}
