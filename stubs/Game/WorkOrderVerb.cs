// Stand-in for the game's WorkOrderVerb (host program, not rebuilt): what a work-order step counts.
public enum WorkOrderVerb
{
    Mine,
    Solve = 3
}
