// Stand-in for the game's DepositCarveShape (host program, not rebuilt): helpers for the carve
// shapes deposits leave in the terrain.
using UnityEngine;

public static class DepositCarveShape
{
    // Smallest sphere around the centres, grown to hold every primitive.
    public static void BoundingSphere(CarvePrimitive[] shape, out Vector3 center, out float radius)
    {
        center = Vector3.zero;
        radius = 0f;
        if (shape == null || shape.Length == 0) return;
        Vector3 sum = Vector3.zero;
        foreach (CarvePrimitive primitive in shape) sum += primitive.centre;
        center = sum / shape.Length;
        foreach (CarvePrimitive primitive in shape)
            radius = Mathf.Max(radius, Vector3.Distance(center, primitive.centre) + primitive.radius);
    }
}
