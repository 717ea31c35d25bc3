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

        public bool GetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            Array.Copy(this.data, at, data, 0, Math.Max(0, Math.Min(data.Length, this.data.Length - at)));
            return true;
        }
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom
    }

    public sealed class AudioSource : Behaviour
    {
        // host's: every clip started (Play, PlayOneShot, PlayClipAtPoint), in order.
        public static readonly List<AudioClip> Played = new List<AudioClip>();

        double start, oneShotEnd = -1;
        bool playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        double Elapsed => (HostLoop.now - start) * Math.Abs(pitch);

        public bool isPlaying => isActiveAndEnabled && ((playing && clip && (loop || Elapsed < clip.length)) || HostLoop.now < oneShotEnd);

        public float time
        {
            get => playing && clip && clip.length > 0f ? (float)(Elapsed % clip.length) : 0f;
            set => start = HostLoop.now - value / Math.Max(Math.Abs(pitch), 1e-6f);
        }

        public void Play()
        {
            if (clip)
            {
                start = HostLoop.now;
                playing = true;
                Played.Add(clip);
            }
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip)
            {
                oneShotEnd = Math.Max(oneShotEnd, HostLoop.now + clip.length / Math.Max(Math.Abs(pitch), 1e-6f));
                Played.Add(clip);
            }
        }

        public void Stop()
        {
            playing = false;
            oneShotEnd = -1;
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            var holder = new GameObject("One shot audio");
            holder.transform.position = position;
            AudioSource source = holder.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.spatialBlend = 1f;
            source.Play();
            Destroy(holder, clip ? clip.length : 0f);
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
