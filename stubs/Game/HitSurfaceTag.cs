// Stand-in for the game's HitSurfaceTag (host program, not rebuilt): marks an object's colliders as
// a given surface type for hit effects and tool damage.
using UnityEngine;

public class HitSurfaceTag : MonoBehaviour
{
    public SurfaceType surface;
    public bool effective;

    public static HitSurfaceTag Add(GameObject target, SurfaceType surface, bool effective)
    {
        HitSurfaceTag tag = target.GetComponent<HitSurfaceTag>();
        if (tag == null) tag = target.AddComponent<HitSurfaceTag>();
        tag.surface = surface;
        tag.effective = effective;
        return tag;
    }
}
