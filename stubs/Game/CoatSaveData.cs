// Stand-in for the game's CoatSaveData and CoatPlayerSaveEntry (host program, not rebuilt): the saved
// coats of every player, by coat id.
using System;
using System.Collections.Generic;

[Serializable]
public class CoatSaveData
{
    public List<CoatPlayerSaveEntry> players = new List<CoatPlayerSaveEntry>();
}

[Serializable]
public class CoatPlayerSaveEntry
{
    public ulong steamId;
    public string[] ownedCoatIds = Array.Empty<string>();
    public string equippedCoatId;
}
