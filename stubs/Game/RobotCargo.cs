// Stand-in for the game's RobotCargo (host program, not rebuilt): items collector robots are
// carrying at the moment.
using System.Collections.Generic;

public static class RobotCargo
{
    private static readonly HashSet<HeldItem> carried = new HashSet<HeldItem>();

    public static bool IsCarried(HeldItem item) => item != null && carried.Contains(item);
}
