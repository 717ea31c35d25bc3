/*
 * The shared melee, whoosh and slash sounds, loaded from the assets folder on first use.
 */
using GojoSatoruMod.Content;
using UnityEngine;

namespace GojoSatoruMod
{
    /// <summary>Sound cues shared by every character's attacks; a missing file plays nothing.</summary>
    internal static class JujutsuSfxAssets
    {
        /// <summary>
        /// Load sets this before reading any sound, so the loading runs at most once; the cue
        /// fields stay null until then.
        /// </summary>
        static bool loaded;
        static GojoAssets.DecodedAttackSound meleeLight, meleeHeavy, heavyWhoosh;
        static GojoAssets.DecodedAttackSound[] slashes;

        internal static NativePcmPlayer.PlaybackHandle PlayMeleeLight(Vector3 position)
        {
            Load();
            // The player's handle goes back to the caller, and it is null when the light cue did
            // not load.
            return Play(meleeLight, position, 1f);
        }

        internal static void PlayMeleeHeavy(Vector3 position)
        {
            Load();
            Play(meleeHeavy, position, 1f);
        }

        internal static void PlayHeavyWhoosh(Vector3 position, float volume = 1f)
        {
            Load();
            Play(heavyWhoosh, position, volume);
        }

        /// <summary>One of the slash sounds, chosen by index (wrapping).</summary>
        internal static void PlaySlashVariant(int index, Vector3 position, float volume)
        {
            Load();
            // Mathf.Abs keeps negative indices in range: with three slashes, index -4 gives 4 % 3
            // = 1, the second file.
            Play(slashes[Mathf.Abs(index) % slashes.Length], position, volume);
        }

        /// <summary>
        /// The caller's volume is scaled by the cue's own Volume, so a volume of 0.5 on a cue of
        /// 0.8 plays at 0.4.
        /// </summary>
        static NativePcmPlayer.PlaybackHandle Play(GojoAssets.DecodedAttackSound sound, Vector3 position, float volume) =>
            sound == null ? null : NativePcmPlayer.Play(sound, position, volume * sound.Volume);

        static void Load()
        {
            if (loaded) return;
            loaded = true;
            meleeLight = GojoAssets.LoadSound("melee-light.mp3", 1f, null, 0f);
            meleeHeavy = GojoAssets.LoadSound("melee-heavy.mp3", 1f, null, 0f);
            heavyWhoosh = GojoAssets.LoadSound("whoosh-heavy.mp3", 1f, null, 0f);
            // The order here sets which file each PlaySlashVariant index reaches.
            slashes = new[]
            {
                GojoAssets.LoadSound("slash1.mp3", 1f, null, 0f),
                GojoAssets.LoadSound("slash2.mp3", 1f, null, 0f),
                GojoAssets.LoadSound("slash3.mp3", 1f, null, 0f)
            };
        }
    }
}
