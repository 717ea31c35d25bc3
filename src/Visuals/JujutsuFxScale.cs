/*
 * Effect sizes and weights taken from the body that makes them. Of multiplies a size by the scale
 * of the body's model (its lossy y scale, 1 when it has no model), so a model drawn 1.2 times
 * larger gets 1.2 times larger effects. Weight maps a damage coefficient onto the 0.16..0.68
 * range the effects read as how hard a hit lands.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxScale
    {
        private const float LightestWeight = 0.16f;
        private const float HeaviestWeight = 0.68f;
        /// <summary>
        /// Weight gained per unit of coefficient: 1.15 gives 0.19, 6.8 gives 0.36, 12 gives 0.52
        /// and 18 reaches the heaviest weight.
        /// </summary>
        private const float WeightPerCoefficient = 0.03f;

        internal static float Of(CharacterBody body, float size)
        {
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            float scale = model ? model.lossyScale.y : 1f;
            return size * (scale > 0.01f ? scale : 1f);
        }

        internal static float Weight(float coefficient)
        {
            return Mathf.Clamp(LightestWeight + coefficient * WeightPerCoefficient,
                LightestWeight, HeaviestWeight);
        }

        /// <summary>
        /// The body's core position, or the origin when the body is gone.
        /// </summary>
        internal static Vector3 Core(CharacterBody body)
        {
            return body ? body.corePosition : Vector3.zero;
        }
    }
}
