// Stand-in for the game's ImpactSurface (host program, not rebuilt): the surface a hit landed on,
// its terrain layer if any, and whether the hit did work.
public struct ImpactSurface
{
    public SurfaceType surface;
    public TerrainType layer;
    public bool effective;

    public ImpactSurface(SurfaceType surface, TerrainType layer, bool effective)
    {
        this.surface = surface;
        this.layer = layer;
        this.effective = effective;
    }
}
