// Stand-in for the game's GameMode (host program, not rebuilt): the mode chosen for the current
// session; the host picks it from a save slot, a client takes it from the mode message.
public static class GameMode
{
    public static GameModeKind Current = GameModeKind.Story;

    public static bool IsIncremental => Current == GameModeKind.Incremental;

    public static void Set(GameModeKind mode) => Current = mode;
}
