// Stand-in for the game's PuzzleHistory (host program, not rebuilt): remembers how each puzzle went and
// raises its difficulty after a solve, lowers it after a give-up.
using System.Collections.Generic;
using UnityEngine;

public static class PuzzleHistory
{
    private static readonly Dictionary<string, int> s_difficulty = new Dictionary<string, int>();

    public static int NextDifficulty(GameObject prefab)
    {
        if (prefab == null)
            return 1;
        return s_difficulty.TryGetValue(prefab.name, out int level) ? level : 1;
    }

    public static void Record(GameObject prefab, bool solved)
    {
        if (prefab == null)
            return;
        int level = NextDifficulty(prefab) + (solved ? 1 : -1);
        s_difficulty[prefab.name] = Mathf.Clamp(level, 1, 5);
    }
}
