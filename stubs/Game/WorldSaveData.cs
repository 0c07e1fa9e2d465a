// Stand-in for the game's WorldSaveData (host program, not rebuilt): the root of a world save as
// JsonUtility writes it: the format version, the mode, the day and the crew's money.
using System;

[Serializable]
public class WorldSaveData
{
    public int version = 1;
    public GameModeKind mode;
    public int day;
    public long money;
}
