/*
 * Holds a console's placement: position, yaw and room name.
 */
using UnityEngine;

namespace EndlessContainment;

internal struct ConsoleAnchor
{
    internal Vector3 position;
    internal float yaw;
    internal string room;
}
