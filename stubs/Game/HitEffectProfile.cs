// Stand-in for the game's HitEffectProfile (host program, not rebuilt): the sound and particles a
// hit plays.
using UnityEngine;

public class HitEffectProfile : ScriptableObject
{
    public SoundDefinition sound;
    public GameObject particles;

    public SoundDefinition Sound => sound;
}
