// Stand-in for the game's BoardedDoor (host program, not rebuilt): planks nailed across a swing door;
// each nail needs hitsPerNail hits, and the door stays locked until every nail is out.
using Mirror;
using UnityEngine;

public class BoardedDoor : NetworkBehaviour
{
    [SerializeField] private SwingDoor door;
    [SerializeField] private int nailCount = 4;
    [SerializeField] private int hitsPerNail = 3;
    private readonly SyncList<byte> _nailHits = new SyncList<byte>();

    public SwingDoor SwingDoor { get => door; set => door = value; }

    public bool IsCleared
    {
        get
        {
            if (_nailHits.Count == 0)
                return nailCount <= 0;
            for (int i = 0; i < _nailHits.Count; i++)
                if (_nailHits[i] < hitsPerNail)
                    return false;
            return true;
        }
    }

    private void Awake()
    {
        while (_nailHits.Count < nailCount)
            _nailHits.Add(0);
    }

    private void Update()
    {
        if (door != null)
            door.Locked = !IsCleared;
    }
}
