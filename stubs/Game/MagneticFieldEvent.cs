// Stand-in for the game's MagneticFieldEvent (host program, not rebuilt): the egg pulls metal toward
// itself; the ripple shows the pull and the start and release sounds play at the egg.
using UnityEngine;

public class MagneticFieldEvent : WorldEvent
{
    [SerializeField] MagneticFieldRipple ripple;
    [SerializeField] EggMeshGenerator egg;
    [SerializeField] SoundDefinition startSound;
    [SerializeField] SoundDefinition releaseSound;

    protected override void OnEventStarted()
    {
        if (ripple != null) ripple.Begin();
        if (startSound != null && egg != null) SoundFX.PlayAt(startSound, egg.transform.position, 1f, 1f, 0f);
    }

    protected override void OnEventStopped()
    {
        if (releaseSound != null && egg != null) SoundFX.PlayAt(releaseSound, egg.transform.position, 1f, 1f, 0f);
    }
}
