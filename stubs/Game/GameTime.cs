// Stand-in for the game's GameTime (host program, not rebuilt): the session clock shared by server
// and clients, read from Mirror's network time.
using Mirror;

public static class GameTime
{
    public static double Now => NetworkTime.time;
}
