// Stand-in for the game's SoundFX (host program, not rebuilt): plays a sound cue at a point; the
// stand-in records each play (cue, clip, position, volume, pitch, delay) instead of mixing audio.
using System.Collections.Generic;
using UnityEngine;

public static class SoundFX
{
    public struct Play
    {
        public SoundDefinition sound;
        public AudioClip clip;
        public Vector3 position;
        public float volume, pitch, delay;
    }

    static readonly List<Play> played = new List<Play>();
    public static IReadOnlyList<Play> Played => played;

    public static void PlayAt(SoundDefinition sound, Vector3 position, float volume, float pitch, float delay)
    {
        if (sound == null) return;
        played.Add(new Play { sound = sound, clip = sound.PickClip(), position = position, volume = volume * sound.volume, pitch = pitch, delay = delay });
        if (played.Count > 256) played.RemoveAt(0);
    }
}
