/*
 * Plays decoded PCM through a Unity AudioClip on an AudioSource of its own GameObject, which is
 * destroyed when the clip ends or the playback is stopped.
 */
using UnityEngine;

namespace GojoSatoruMod.Content
{
    /// <summary>Plays decoded sounds at a point.</summary>
    internal static class NativePcmPlayer
    {
        /// <summary>One playing sound.</summary>
        internal sealed class PlaybackHandle
        {
            readonly GameObject holder;

            internal PlaybackHandle(GameObject holder)
            {
                this.holder = holder;
            }

            /// <summary>Stops the sound; nothing happens once it has ended.</summary>
            internal void RequestStop()
            {
                if (holder) Object.Destroy(holder);
            }
        }

        /// <summary>A looping sound plays until RequestStop.</summary>
        internal static PlaybackHandle Play(GojoAssets.DecodedAttackSound sound, Vector3 position, float volume, bool loop = false, float pitch = 1f)
        {
            if (!sound.Clip)
            {
                sound.Clip = AudioClip.Create(sound.Name, sound.Samples.Length / sound.Channels, sound.Channels, sound.SampleRate, false);
                sound.Clip.SetData(sound.Samples, 0);
            }
            var holder = new GameObject("Sound " + sound.Name);
            holder.transform.position = position;
            var source = holder.AddComponent<AudioSource>();
            source.clip = sound.Clip;
            source.volume = volume;
            source.pitch = pitch;
            source.loop = loop;
            source.Play();
            if (!loop) Object.Destroy(holder, sound.Clip.length / Mathf.Max(0.01f, pitch));
            return new PlaybackHandle(holder);
        }
    }
}
