// Stand-in for the game's SoundDefinition (host program, not rebuilt): a sound cue asset: its clips,
// of which one is picked at random per play, and whether it loops.
using UnityEngine;

public class SoundDefinition : ScriptableObject
{
    public AudioClip[] clips = new AudioClip[0];
    public bool loop;
    public float volume = 1f;

    public AudioClip PickClip()
    {
        if (clips == null || clips.Length == 0) return null;
        return clips[Random.Range(0, clips.Length)];
    }
}
