// Stand-in for the game's PlayerController (host program, not rebuilt): the per-connection player
// record on the player object: its Player, Steam id (taken from Steam's sign-in when the player spawns)
// and crew index (the lowest one no other player holds, given when it spawns); when the player spawns it
// is made the owner of the player's body model.
using Mirror;

public class PlayerController : NetworkBehaviour
{
    public Player player;
    public ulong steamId;
    public int index;
    public string displayName;

    void Awake()
    {
        if (player == null) player = GetComponent<Player>();
    }

    public override void OnStartServer()
    {
        steamId = Steam.IdOf(connectionToClient);
        while (GameManager.instance.GetAllPlayerControllers().Exists(other => other != this && other.index == index)) index++;
    }

    public override void OnStartClient() => GetComponentInChildren<PlayerCharacterModel>().SetOwner(this);

    void OnEnable() => GameManager.Register(this);
    void OnDisable() => GameManager.Unregister(this);
}
