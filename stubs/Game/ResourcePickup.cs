// Stand-in for the game's ResourcePickup (host program, not rebuilt): a small chunk of mined
// material lying in the world (what beetles eat).
using UnityEngine;

public class ResourcePickup : MonoBehaviour
{
    [SerializeField] private ResourceType type;
    public float units = 1f;

    public ResourceType Type
    {
        get { return type; }
        set { type = value; }
    }
}
