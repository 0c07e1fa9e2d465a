// Stand-in for the game's CarvePrimitive (host program, not rebuilt): one carve shape in terrain
// local space; only the sphere form is used.
using System;
using UnityEngine;

[Serializable]
public struct CarvePrimitive
{
    public enum Kind
    {
        Sphere
    }

    public Kind kind;
    public Vector3 centre;
    public float radius;

    public static CarvePrimitive Sphere(Vector3 centre, float radius)
    {
        return new CarvePrimitive { kind = Kind.Sphere, centre = centre, radius = radius };
    }

    public bool Contains(Vector3 point)
    {
        return (point - centre).sqrMagnitude <= radius * radius;
    }
}
