/*
 * The gameplay-facing impacts: a blow's strike, a blast's detonation, a mark left on a struck
 * surface and the plain cut drawn when dark drawing is unavailable. Each is built from the shared
 * shake, motes, lights and ground marks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuImpact
    {
        private const float StrikeGlow = 6f;
        private const float DetonateGlow = 9f;
        private const float ScarSeconds = 8f;
        private const float SurfaceSeconds = 10f;
        private const float CutSeconds = 0.35f;
        /// <summary>
        /// Widest part of a cut in metres at a weight of 0.5.
        /// </summary>
        private const float CutWidth = 0.2f;
        private static readonly Color SurfaceTint = new Color(0.1f, 0.08f, 0.08f, 0.85f);

        /// <summary>
        /// A blow landing at point: a shake along it (callers that skip the strike shake on their
        /// own) and contact motes; with light, a brief light; with scar, a scar on the floor below.
        /// </summary>
        internal static void Strike(Vector3 point, Vector3 direction, Color colour, float radius,
            float weight, bool light = true, bool scar = false)
        {
            JujutsuFxShake.Directional(point, direction, weight);
            JujutsuMotes.Burst(point, direction, colour, radius, JujutsuMoteKind.Contact, 0);

            if (light)
            {
                JujutsuFxLights.Borrow(point, Color.Lerp(colour, Color.white, 0.35f),
                    StrikeGlow * (0.5f + weight), radius * 2.5f, 0.1f);
            }

            if (scar)
            {
                JujutsuFxScorch.Mark(point, colour, radius * 0.5f, ScarSeconds, true);
            }
        }

        /// <summary>
        /// A radial blast: ground motes and sparks, and with light and scar as Strike. Its shake
        /// is the caller's (JujutsuFxShake.Detonation).
        /// </summary>
        internal static void Detonate(Vector3 centre, Color colour, float radius, float weight,
            bool light, bool scar)
        {
            JujutsuMotes.Burst(centre, Vector3.up, colour, radius, JujutsuMoteKind.Ground, 0);
            JujutsuMotes.Burst(centre, Vector3.up, colour, radius, JujutsuMoteKind.Spark, 0);

            if (light)
            {
                JujutsuFxLights.Borrow(centre, Color.Lerp(colour, Color.white, 0.35f),
                    DetonateGlow * (0.5f + weight), radius * 3f, 0.2f);
            }

            if (scar)
            {
                JujutsuFxScorch.Mark(centre, colour, radius * 0.8f, ScarSeconds, true);
            }
        }

        /// <summary>
        /// A dark mark on the struck surface (server side), fading out when asked.
        /// </summary>
        internal static void Surface(Vector3 point, Vector3 normal, float radius, bool fade)
        {
            JujutsuFxScorch.Scar(point, normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up,
                SurfaceTint, radius * 0.6f, SurfaceSeconds, fade);
        }

        /// <summary>
        /// A straight glowing cut of length from from along direction, widest in the middle and
        /// fading out at once.
        /// </summary>
        internal static void Cut(Vector3 from, Vector3 direction, Color colour, float length, float weight)
        {
            if (direction.sqrMagnitude < 1e-6f || length <= 0f
                || JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Fragments, 1) < 1)
            {
                return;
            }

            Material material = JujutsuFxMaterials.CreateLineMaterial("matJujutsuCut", colour,
                JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Core), null);

            if (!material)
            {
                return;
            }

            GameObject item = JujutsuFxMesh.Object("JujutsuCut", out Mesh mesh, out MeshRenderer renderer);
            item.transform.position = from;
            renderer.sharedMaterial = material;
            JujutsuFxMaterials.Claim(item, material);

            Vector3 span = direction.normalized * length;
            Camera view = Camera.main;
            float width = CutWidth * (0.5f + weight);
            JujutsuFxMesh.Ribbon(mesh,
                new List<Vector3> { Vector3.zero, span * 0.5f, span },
                view ? -view.transform.forward : Vector3.up,
                t => width * Mathf.Sin(Mathf.PI * t),
                t => new Color(1f, 1f, 1f, 0f),
                t => Color.white);

            UnityEngine.Object.Destroy(item, CutSeconds);
            UnityEngine.Object.Destroy(mesh, CutSeconds);
            JujutsuFxBudget.Register(item, JujutsuFxBudget.Kind.Fragments);
            JujutsuFxSequence.Run(CutSeconds).While(delegate (float t)
            {
                JujutsuFxMaterials.SetEnvelope(material, colour, 1f - t,
                    JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Core));
            });
        }
    }
}
