// Stand-in for the game's ScissorLift (host program, not rebuilt): a driveable lift whose platform rises
// and lowers; the deck box is what players stand on.
using Mirror;
using UnityEngine;

public class ScissorLift : NetworkBehaviour
{
    [SerializeField] private Transform _platform;
    [SerializeField] private Collider _deckBox;
}
