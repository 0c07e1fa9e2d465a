// Stand-in for the game's TankKey (host program, not rebuilt): packs a resource and a terrain layer
// id into the int key a tank entry is stored under.
public static class TankKey
{
    public static int Of(ResourceType resource, int layer)
    {
        return ((int)resource << 8) | (layer & 0xFF);
    }

    public static ResourceType TypeOf(int key)
    {
        return (ResourceType)(key >> 8);
    }
}
