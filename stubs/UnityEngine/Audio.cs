// Stand-in for the Unity engine: audio clips, sources and the listener. It plays nothing; a clip
// keeps its samples and a source keeps what the game sets on it.
using System;

namespace UnityEngine
{
    /// <summary>Samples in memory; length in seconds follows from the sample count and frequency.</summary>
    public class AudioClip : Object
    {
        readonly object gate = new object();
        float[] data;

        int samples, channels, frequency;
        public float length { get { return frequency > 0 ? samples / (float)frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        /// <summary>Copies samples in from offsetSamples (safe to call from another thread).</summary>
        public bool SetData(float[] source, int offsetSamples)
        {
            lock (gate)
            {
                int start = offsetSamples * channels;
                int n = Math.Min(source.Length, data.Length - start);
                if (n > 0) Array.Copy(source, 0, data, start, n);
                return true;
            }
        }

    }

    /// <summary>Keeps clip, volume, pitch and the rest; Play/Stop only set isPlaying; PlayOneShot does nothing.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float time { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; time = 0f; }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}

namespace UnityEngine.Audio
{
    /// <summary>Stand-in holder; the game only names the namespace.</summary>
    public class AudioMixer : Object { }
}
