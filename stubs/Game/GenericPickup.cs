// Stand-in for the game's GenericPickup (host program, not rebuilt): a loose item worth one
// resource (geode loot, energy components).
using UnityEngine;

public class GenericPickup : HeldItem
{
    [SerializeField] private ResourceType resource;

    public ResourceType Resource
    {
        get { return resource; }
        set { resource = value; }
    }
}
