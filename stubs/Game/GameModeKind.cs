// Stand-in for the game's GameModeKind (host program, not rebuilt): the two ways a session is played.
public enum GameModeKind : byte
{
    Story = 0,
    Incremental = 1
}
