// Stand-in for the game's HitEffectProfile (host program, not rebuilt): the sound a hit plays.
using UnityEngine;

public class HitEffectProfile : ScriptableObject
{
    public SoundDefinition sound;

    public SoundDefinition Sound => sound;
}
