// Stand-in for the game's GolfCartDriverSeat (host program, not rebuilt): the driver's seat of the lab's
// golf cart, entered like any station.
public class GolfCartDriverSeat : InteractionStation
{
}
