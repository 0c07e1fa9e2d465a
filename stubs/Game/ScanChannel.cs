// Stand-in for the game's ScanChannel (host program, not rebuilt): which scan a screen shows.
public enum ScanChannel
{
    Resource
}
