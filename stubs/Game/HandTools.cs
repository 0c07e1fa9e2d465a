// Stand-in for the game's hand tools (host program, not rebuilt): Pickaxe, Shovel, Maddock, Hammer,
// Chisel and Grab are held items told apart by type only.
public class Pickaxe : HeldItem
{
    public float HitThreshold = 0.34f;
}

public class Shovel : HeldItem
{
    public float DigRadius = 0.3f;
    public float DigStrength = 0.7f;
}

public class Maddock : HeldItem
{
}

public class Hammer : HeldItem
{
}

public class Chisel : HeldItem
{
}

public class Grab : HeldItem
{
}
