/*
 * Debris: a burst of dark ground chips thrown from a point, through the mote bursts.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxDebris
    {
        /// <summary>
        /// Throws count chips from point along direction turned toward up by lift (0 keeps the
        /// direction, 1 throws straight up), in colour darkened toward black by darkness (0..1).
        /// </summary>
        internal static void Throw(Vector3 point, Vector3 direction, Color colour, float radius,
            int count, float lift, float darkness)
        {
            Vector3 way = Vector3.Slerp(direction.normalized, Vector3.up, Mathf.Clamp01(lift));
            JujutsuMotes.Burst(point, way, Color.Lerp(colour, Color.black, darkness), radius,
                JujutsuMoteKind.Ground, count);
        }
    }
}
