/*
 * The registry of playable characters: each one's key, body name prefix, hints, survivor and the
 * voice and reward hooks that the shared code calls for it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod
{
    /// <summary>One playable character, as the shared systems see it.</summary>
    internal sealed class JujutsuCharacter
    {
        internal string Key { get; set; }
        /// <summary>Bodies whose name starts with this belong to the character.</summary>
        internal string BodyPrefix { get; set; }
        /// <summary>Place in the registry: lower comes first.</summary>
        internal int MenuOrder { get; set; }
        internal string[] Hints { get; set; }
        internal SurvivorDef Survivor { get; set; }
        /// <summary>The line played when the body spawns (may give null).</summary>
        internal Func<GojoAssets.DecodedAttackSound> SpawnLine { get; set; }
        /// <summary>Played when a Black Flash is announced or lands for the character.</summary>
        internal Action<Vector3> FlashVoice { get; set; }
        /// <summary>An effort line at a point, played with the given chance.</summary>
        internal Action<Vector3, float> EffortVoice { get; set; }
        /// <summary>Rewards a body for the given number of Black Flash hits landed by shared code.</summary>
        internal Action<CharacterBody, int> RewardFlash { get; set; }
    }

    /// <summary>The registered characters, ordered by MenuOrder.</summary>
    internal static class JujutsuCharacters
    {
        static readonly List<JujutsuCharacter> characters = new List<JujutsuCharacter>();

        /// <summary>Replaces an earlier registration under the same key.</summary>
        internal static void Register(JujutsuCharacter character)
        {
            characters.RemoveAll(c => c.Key == character.Key);
            int at = characters.FindIndex(c => c.MenuOrder > character.MenuOrder);
            characters.Insert(at < 0 ? characters.Count : at, character);
        }

        internal static JujutsuCharacter ForBody(CharacterBody body)
        {
            if (!body) return null;
            return characters.Find(c => !string.IsNullOrEmpty(c.BodyPrefix)
                && body.name.StartsWith(c.BodyPrefix, StringComparison.Ordinal));
        }

        internal static JujutsuCharacter ForKey(string key) => characters.Find(c => c.Key == key);
    }
}
