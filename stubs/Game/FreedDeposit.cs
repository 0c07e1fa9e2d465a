// Stand-in for the game's FreedDeposit (host program, not rebuilt): a deposit dug out of the egg,
// now a loose item of one resource that goes into a player's tank.
using UnityEngine;

public class FreedDeposit : HeldItem
{
    [SerializeField] private ResourceType resource;
    public float units = 1f;

    public ResourceType Resource
    {
        get { return resource; }
        set { resource = value; }
    }
}
