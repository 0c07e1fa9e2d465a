// Stand-in for the game's WorkOrderStep (host program, not rebuilt): one step of the work-order track;
// completing it unlocks the named feature and the listed garage doors.
using System;

[Serializable]
public class WorkOrderStep
{
    public WorkOrderVerb verb;
    public int amount = 1;
    public string unlockNameKey;
    public string[] unlockGarageIds = Array.Empty<string>();
}
