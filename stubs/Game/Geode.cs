// Stand-in for the game's Geode (host program, not rebuilt): a freed deposit that is cracked open
// to release its pickup.
using UnityEngine;

public class Geode : FreedDeposit
{
    [SerializeField] private GenericPickup pickup;

    public GenericPickup Pickup
    {
        get { return pickup; }
        set { pickup = value; }
    }
}
