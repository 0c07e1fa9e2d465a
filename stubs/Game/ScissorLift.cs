// Stand-in for the game's ScissorLift (host program, not rebuilt): a driveable lift whose platform rises
// and lowers; the deck box is what players stand on.
using Mirror;
using UnityEngine;

public class ScissorLift : NetworkBehaviour
{
    [SerializeField] private Transform _platform;
    [SerializeField] private Collider _deckBox;
    [SerializeField] private float maxHeight = 4f;
    private float _height;

    public Transform Platform { get => _platform; set => _platform = value; }
    public Collider DeckBox { get => _deckBox; set => _deckBox = value; }
    public float Height => _height;

    public void ServerSetHeight(float height)
    {
        _height = Mathf.Clamp(height, 0f, maxHeight);
        if (_platform != null)
            _platform.localPosition = new Vector3(_platform.localPosition.x, _height, _platform.localPosition.z);
    }
}
