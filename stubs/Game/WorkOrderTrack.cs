// Stand-in for the game's WorkOrderTrack (host program, not rebuilt): the ordered list of work-order
// steps, kept as an asset.
using System;
using UnityEngine;

public class WorkOrderTrack : ScriptableObject
{
    public WorkOrderStep[] steps = Array.Empty<WorkOrderStep>();
}
