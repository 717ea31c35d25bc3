/*
 * Plays a warning voice once when the player's own body drops below 30% combined health. It
 * re-arms only after health climbs back to 55% or more, and it speaks at most once every 30
 * real-time seconds. For example, a drop to 25% speaks. A rise to 40% and a fall to 20% stays
 * silent. A rise to 60% and a later drop speaks again, provided 30 seconds have passed.
 */
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    internal sealed class YujiLowHealthVoice : MonoBehaviour
    {
        private const float SpeakBelow = 0.3f;
        private const float RearmAt = 0.55f;
        private const float QuietSeconds = 30f;

        private CharacterBody body;
        private bool armed = true;
        private float nextAllowed;

        private void Awake() => body = GetComponent<CharacterBody>();

        private void OnEnable()
        {
            armed = true;
            // A short grace keeps a spawn at low health from speaking straight away.
            nextAllowed = Time.realtimeSinceStartup + 3f;
        }

        private void FixedUpdate()
        {
            // Only the locally controlling player hears this; AI bodies and other players' copies
            // return here.
            if (body == null || body.healthComponent == null || !body.healthComponent.alive || !body.isPlayerControlled || !body.hasEffectiveAuthority) return;

            float fraction = body.healthComponent.combinedHealthFraction;
            if (fraction >= RearmAt)
            {
                armed = true;
                return;
            }

            if (!armed || fraction >= SpeakBelow || Time.realtimeSinceStartup < nextAllowed) return;

            armed = false;
            nextAllowed = Time.realtimeSinceStartup + QuietSeconds;
            YujiAssets.PlayLowHealthVoice(body.corePosition);
        }
    }
}
