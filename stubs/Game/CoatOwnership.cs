// Stand-in for the game's CoatOwnership (host program, not rebuilt): one player's synced coat state:
// the owned bit mask of the first 64 coats and the equipped coat index.
using System;

[Serializable]
public struct CoatOwnership
{
    public ulong steamId;
    public ulong ownedMask;
    public int equipped;
}
