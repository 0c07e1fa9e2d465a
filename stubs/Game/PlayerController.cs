// Stand-in for the game's PlayerController (host program, not rebuilt): the per-connection player
// record on the player object: its Player, Steam id (taken from Steam's sign-in when the player spawns)
// and crew index.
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

    public override void OnStartServer() => steamId = Steam.IdOf(connectionToClient);

    void OnEnable() => GameManager.Register(this);
    void OnDisable() => GameManager.Unregister(this);
}
