/*
 * The Black Flash shared by the jujutsu characters: the roll a blow makes before it lands, the check
 * that a blow has something to land on, the caption with the character's flash line, and the
 * black-and-red burst where a flash lands.
 */
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod
{
    /// <summary>
    /// A blow that rolls a Black Flash lands as a forced critical carrying the configured multiplier.
    /// </summary>
    internal static class BlackFlash
    {
        /// <summary>The chat caption, in the flash's red.</summary>
        const string Caption = "<color=#f21a29><b>BLACK FLASH</b></color>";
        static readonly Color Red = new Color(0.95f, 0.1f, 0.16f, 1f);
        static readonly Color Black = new Color(0.02f, 0f, 0.02f, 1f);

        /// <summary>One blow's roll, made before the blow lands.</summary>
        internal struct Prepared
        {
            internal bool Landed;
            /// <summary>The damage multiplier: the configured one when landed, otherwise 1.</summary>
            internal float Multiplier;
        }

        /// <summary>Rolls the configured chance in per cent times <paramref name="chanceScale"/>.</summary>
        internal static Prepared Roll(float chanceScale, CharacterBody body)
        {
            bool landed = Util.CheckRoll(JujutsuConfig.BlackFlashChance.Value * chanceScale,
                0f, body ? body.master : null);
            return new Prepared
            {
                Landed = landed,
                Multiplier = landed ? JujutsuConfig.BlackFlashMultiplier.Value : 1f
            };
        }

        /// <summary>
        /// Whether a living enemy of <paramref name="team"/> has its core inside the sphere, as
        /// <see cref="GojoMeleeAttackUtility.Fire"/> counts its hits.
        /// </summary>
        internal static bool AnythingToHit(TeamIndex team, Vector3 point, float radius)
            => JujutsuDamageUtility.LivingEnemies(team)
                .Exists(body => (body.corePosition - point).sqrMagnitude <= radius * radius);

        /// <summary>The caption in chat and the character's flash line.</summary>
        internal static void Announce(Vector3 position, string characterKey)
        {
            Chat.AddMessage(Caption);
            JujutsuCharacters.ForKey(characterKey)?.FlashVoice?.Invoke(position);
        }

        /// <summary>
        /// The burst where a flash lands: the screen blinks black and a red light flares at the point.
        /// A <paramref name="rolled"/> flash, one an ordinary blow rolled, is smaller than the
        /// guaranteed skill's.
        /// </summary>
        internal static void Land(Vector3 point, bool rolled)
        {
            var black = Black;
            black.a = rolled ? 0.25f : 0.4f;
            JujutsuFxScreen.Flash(black, 0.12f);
            JujutsuFxLights.Borrow(point, Red, rolled ? 10f : 16f, rolled ? 8f : 14f, 0.14f);
        }

        /// <summary>The burst with the caption and the flash line, for a flash not announced yet.</summary>
        internal static void Land(Vector3 point, string characterKey, bool rolled)
        {
            Land(point, rolled);
            Announce(point, characterKey);
        }
    }
}
