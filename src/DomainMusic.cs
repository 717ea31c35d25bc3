/*
 * The domain's rank and its music: the rank is the run's stages cleared, and the theme plays while
 * any domain is open and stops when the last one closes.
 */
using System.Collections.Generic;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod
{
    /// <summary>How deep the run is, which sizes the domains: the stages cleared.</summary>
    internal static class DomainDepth
    {
        internal static int Rank => Run.instance ? Run.instance.stageClearCount : 0;
    }

    /// <summary>The domain theme, one for all the domains open at a time.</summary>
    internal static class DomainMusic
    {
        internal const float ThemeVolume = 0.8f;

        static readonly HashSet<Component> open = new HashSet<Component>();
        static Vector3 themeAt;
        static NativePcmPlayer.PlaybackHandle playing;

        /// <summary>
        /// Counts <paramref name="owner"/>'s domain open; true when it was not already. The theme plays
        /// at the centre when one is given with its room's radius, otherwise at the owner.
        /// </summary>
        internal static bool Open(Component owner, Vector3 centre = default, float radius = 0f)
        {
            if (!owner) return false;
            themeAt = radius > 0f ? centre : owner.transform.position;
            return open.Add(owner);
        }

        /// <summary>Starts the looping theme while a domain is open and none plays yet.</summary>
        internal static void PlayTheme(GojoAssets.DecodedAttackSound theme, float volume)
        {
            open.RemoveWhere(owner => !owner);
            if (theme == null || open.Count == 0 || playing != null) return;
            playing = NativePcmPlayer.Play(theme, themeAt, volume, true);
        }

        /// <summary>Closes <paramref name="owner"/>'s domain; the theme stops with the last one.</summary>
        internal static void Stop(Component owner)
        {
            open.Remove(owner);
            open.RemoveWhere(other => !other);
            if (open.Count > 0 || playing == null) return;
            playing.RequestStop();
            playing = null;
        }
    }
}
