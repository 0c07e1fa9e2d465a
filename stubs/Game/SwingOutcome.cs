// Stand-in for the game's SwingOutcome (host program, not rebuilt): what one tool swing did.
public enum SwingOutcome
{
    Miss,
    Hit,
    Work,
    Refused
}
