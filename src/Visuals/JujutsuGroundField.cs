/*
 * Floor heights measured around a centre so ground effects can follow the terrain. Sample casts
 * straight down at the centre and at evenly spaced angles (angle 0 on +x, turning toward +z) on
 * rings evenly spaced out to the radius. PointAt then blends the measured heights between the
 * nearest angles and rings without casting again; a spot whose cast found nothing takes the
 * centre's height, or the centre's own y when no cast found floor.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal sealed class JujutsuGroundField
    {
        /// <summary>
        /// Each cast starts this far above the centre plus half the radius, and reaches as far
        /// again below it.
        /// </summary>
        private const float Rise = 2f;

        private readonly Vector3 centre;
        private readonly float radius;
        // heights[0][*] is the centre; heights[r][i] is ring r at angle step i.
        private readonly float[][] heights;

        internal bool HasFloor { get; private set; }

        private JujutsuGroundField(Vector3 around, float reach, int points, int rings)
        {
            centre = around;
            radius = Mathf.Max(0.01f, reach);
            heights = new float[rings + 1][];
            float rise = Rise + radius * 0.5f;
            bool[][] found = new bool[rings + 1][];

            for (int r = 0; r <= rings; r++)
            {
                heights[r] = new float[r == 0 ? 1 : points];
                found[r] = new bool[heights[r].Length];

                for (int i = 0; i < heights[r].Length; i++)
                {
                    Vector3 origin = Spot(i * 2f * Mathf.PI / points, radius * r / rings) + Vector3.up * rise;

                    if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, rise * 2f))
                    {
                        heights[r][i] = hit.point.y;
                        found[r][i] = HasFloor = true;
                    }
                }
            }

            float fallback = found[0][0] ? heights[0][0] : centre.y;

            for (int r = 0; r <= rings; r++)
            {
                for (int i = 0; i < heights[r].Length; i++)
                {
                    if (!found[r][i])
                    {
                        heights[r][i] = fallback;
                    }
                }
            }
        }

        /// <summary>
        /// Measures the floor around centre out to radius: points casts (at least 3) on each of
        /// rings rings (at least 1), plus one at the centre. Never null.
        /// </summary>
        internal static JujutsuGroundField Sample(Vector3 centre, float radius, int points, int rings)
        {
            return new JujutsuGroundField(centre, radius, Mathf.Max(3, points), Mathf.Max(1, rings));
        }

        /// <summary>
        /// The world point at angle (radians) and distance from the centre, on the sampled floor
        /// and lift metres above it. Beyond the radius the outer ring's height holds.
        /// </summary>
        internal Vector3 PointAt(float angle, float distance, float lift)
        {
            int rings = heights.Length - 1;
            int points = heights[1].Length;
            float ring = Mathf.Clamp(distance / radius * rings, 0f, rings);
            float step = Mathf.Repeat(angle / (2f * Mathf.PI), 1f) * points;
            int r = Mathf.Min((int)ring, rings - 1);
            int i = (int)step % points;
            int j = (i + 1) % points;
            float across = step - Mathf.Floor(step);
            float near = r == 0 ? heights[0][0] : Mathf.Lerp(heights[r][i], heights[r][j], across);
            float far = Mathf.Lerp(heights[r + 1][i], heights[r + 1][j], across);
            Vector3 point = Spot(angle, distance);
            point.y = Mathf.Lerp(near, far, ring - r) + lift;
            return point;
        }

        // The point at angle and distance from the centre, at the centre's height.
        private Vector3 Spot(float angle, float distance)
        {
            return centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
        }
    }
}
