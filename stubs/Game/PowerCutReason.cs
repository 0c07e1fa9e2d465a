// Stand-in for the game's PowerCutReason (host program, not rebuilt): why the lab's power is off.
using System;

[Flags]
public enum PowerCutReason
{
    None = 0,
    Outage = 1
}
