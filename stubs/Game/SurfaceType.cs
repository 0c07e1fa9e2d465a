// Stand-in for the game's SurfaceType (host program, not rebuilt): what kind of surface a tool or
// impact hit, for choosing its effects.
public enum SurfaceType
{
    Default,
    Terrain,
    SoftStone = 5
}
