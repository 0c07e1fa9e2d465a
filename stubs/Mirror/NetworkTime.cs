// Stand-in for Mirror's NetworkTime (networking library, replaced by a small working one): in one
// process server and clients share the engine's unscaled clock.
using UnityEngine;

namespace Mirror
{
    public static class NetworkTime
    {
        public static double localTime => Time.unscaledTimeAsDouble;

        public static double time => localTime;
    }
}
