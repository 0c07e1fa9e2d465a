// Stand-in for UnityEngine's AudioSource (host engine, not rebuilt): settings are stored and every play
// is recorded (per source and in AudioSource.Played) so the host's part can read what sounded.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        public struct PlayRecord
        {
            public AudioSource source;
            public AudioClip clip;
            public float volume;
            public bool oneShot;
            public Vector3 position;
            public float time;
        }

        public static readonly List<PlayRecord> Played = new List<PlayRecord>();
        public List<PlayRecord> plays = new List<PlayRecord>();

        internal override void AfterClone() => plays = new List<PlayRecord>();

        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        private void Record(AudioClip sound, float scale, bool oneShot)
        {
            PlayRecord play = new PlayRecord { source = this, clip = sound, volume = volume * scale, oneShot = oneShot, position = transform.position, time = Time.time };
            plays.Add(play);
            Played.Add(play);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            Record(clip, volumeScale, true);
        }
    }
}

// AudioMixerGroup: named so the namespace exists (the plug-in names it in a using directive).
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
