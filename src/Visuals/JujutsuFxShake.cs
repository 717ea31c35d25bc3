/*
 * Camera shakes through the game's shake emitters: each call leaves an emitter at the point that
 * shakes cameras within its reach for its seconds, with an amplitude taken from the strength,
 * weight or radius it is given.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxShake
    {
        private const float Frequency = 24f;
        private const float TierAmplitude = 4f;
        private const float TierReach = 30f;
        private const float HitAmplitude = 3f;
        private const float HitReach = 25f;
        private const float DomainAmplitude = 2.5f;

        /// <summary>
        /// A shake of a tier's strength (0..1).
        /// </summary>
        internal static void Tier(Vector3 point, float strength)
        {
            Emit(point, TierAmplitude * strength, 0.3f, TierReach);
        }

        /// <summary>
        /// A blast's shake: an amplitude of 0.4 a metre of radius (1..8), reaching four radii.
        /// </summary>
        internal static void Detonation(Vector3 centre, float radius)
        {
            Emit(centre, Mathf.Clamp(radius * 0.4f, 1f, 8f), 0.45f, Mathf.Max(20f, radius * 4f));
        }

        /// <summary>
        /// A blow's shake, scaled by its weight. The game's simple emitter shakes the view in
        /// every direction, so the blow's direction does not change it.
        /// </summary>
        internal static void Directional(Vector3 point, Vector3 direction, float weight)
        {
            Emit(point, HitAmplitude * weight, 0.15f + 0.15f * weight, HitReach);
        }

        /// <summary>
        /// A long, low rumble over the domain and twice its radius around.
        /// </summary>
        internal static void Domain(Vector3 centre, float radius)
        {
            Emit(centre, DomainAmplitude, 1.2f, radius * 2f);
        }

        private static void Emit(Vector3 point, float amplitude, float seconds, float reach)
        {
            if (amplitude <= 0f)
            {
                return;
            }

            ShakeEmitter.CreateSimpleShakeEmitter(point,
                new Wave { amplitude = amplitude, frequency = Frequency, cycleOffset = 0f },
                seconds, reach, true);
        }
    }
}
