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
        private bool playing;

        internal override void AfterClone() => plays = new List<PlayRecord>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float time { get; set; }
        public bool isPlaying => playing && isActiveAndEnabled;

        private void Record(AudioClip sound, float scale, bool oneShot)
        {
            PlayRecord play = new PlayRecord { source = this, clip = sound, volume = volume * scale, oneShot = oneShot, position = transform.position, time = Time.time };
            plays.Add(play);
            Played.Add(play);
        }

        public void Play()
        {
            if (clip == null) return;
            playing = true;
            Record(clip, 1f, false);
        }

        public void Stop() => playing = false;

        public void Pause() => playing = false;

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            Record(clip, volumeScale, true);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
