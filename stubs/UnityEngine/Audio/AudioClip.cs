// Stand-in for UnityEngine's AudioClip (host engine, not rebuilt): real sample storage (interleaved
// floats); Create makes a loaded, decompressed clip.
using System;

namespace UnityEngine
{
    public enum AudioClipLoadType
    {
        DecompressOnLoad = 0,
        Streaming = 2
    }

    public enum AudioDataLoadState
    {
        Loaded = 2
    }

    public sealed class AudioClip : Object
    {
        private float[] data = new float[0];

        private AudioClip()
        {
        }

        internal override void AfterClone() => data = (float[])data.Clone();

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public AudioClipLoadType loadType { get; set; } = AudioClipLoadType.DecompressOnLoad;
        public AudioDataLoadState loadState { get; set; } = AudioDataLoadState.Loaded;
        public int loadRequests { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[Math.Max(0, lengthSamples * channels)], loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad };

        public bool LoadAudioData()
        {
            loadRequests++;
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (loadState != AudioDataLoadState.Loaded || data == null) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = this.data.Length == 0 ? 0f : this.data[(start + i) % this.data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length && this.data.Length > 0; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }
    }
}
