// Stand-in for the game's WorldSaveData (host program, not rebuilt): the root of a world save as
// JsonUtility writes it: the format version and the mode.
using System;

[Serializable]
public class WorldSaveData
{
    public int version = 1;
    public GameModeKind mode;
}
