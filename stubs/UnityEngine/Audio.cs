/* Stand-in for the Unity engine's audio: clips keep their samples, sources record what they start
   in AudioSource.Played and play nothing. */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data;

        AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip
        {
            name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels]
        };

        /// <summary>Copies interleaved samples in, from sample frame <paramref name="offsetSamples"/>.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            Array.Copy(data, 0, this.data, at, Math.Max(0, Math.Min(data.Length, this.data.Length - at)));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        // host's: every clip started (Play), in order.
        public static readonly List<AudioClip> Played = new List<AudioClip>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        public void Play()
        {
            if (clip)
            {
                Played.Add(clip);
            }
        }

        void OnEnable()
        {
            if (playOnAwake && clip)
            {
                Play();
            }
        }
    }
}
