/*
 * Short-lived point lights for flashes: each one fades from its intensity to nothing over its
 * seconds and is destroyed; only a few may be lit at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxLights
    {
        /// <summary>
        /// Live lights allowed at once; a borrow beyond it is refused.
        /// </summary>
        private const int Cap = 6;

        private static readonly List<Light> live = new List<Light>();

        internal static void Borrow(Vector3 point, Color colour, float intensity, float range, float seconds)
        {
            live.RemoveAll(item => !item);

            if (live.Count >= Cap || seconds <= 0f)
            {
                return;
            }

            GameObject item = new GameObject("JujutsuFxLight");
            item.transform.position = point;
            Light light = item.AddComponent<Light>();
            light.color = colour;
            light.intensity = intensity;
            light.range = range;
            live.Add(light);

            JujutsuFxSequence.Run(seconds).While(delegate (float t)
            {
                if (light)
                {
                    light.intensity = intensity * (1f - t);
                }
            });
            UnityEngine.Object.Destroy(item, seconds);
        }
    }
}
