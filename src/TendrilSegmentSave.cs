/*
 * Saves one tendril segment's ends, radii and health; a zero tipRadius makes EndRadius use radius.
 */
using UnityEngine;

namespace EndlessContainment
{
    [System.Serializable]
    public sealed class TendrilSegmentSave
    {
        public Vector3 start;
        public Vector3 end;
        public float radius;
        public float tipRadius;
        public float health;

        internal float EndRadius => tipRadius == 0f ? radius : tipRadius;
    }
}
