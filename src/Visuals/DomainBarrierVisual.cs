/*
 * The seal a domain opens with: a ring on the floor that spreads out to the domain's radius and
 * fades within a second, rougher or cleaner by the technique's style.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Whose technique an effect is drawn for.
    /// </summary>
    internal enum GojoTechniqueStyle
    {
        Yuji,
        Sukuna,
        Cleave
    }

    internal static class DomainBarrierVisual
    {
        private const float SealSeconds = 0.9f;

        internal static void SpawnSeal(Vector3 centre, Color colour, float radius, GojoTechniqueStyle style)
        {
            JujutsuFxScorch.FindFloor(centre, radius, out Vector3 floor);
            Material material = JujutsuFxMaterials.CreateLineMaterial("matJujutsuDomainSeal", colour,
                JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Core), null);
            GameObject item = JujutsuFxScorch.Lay("JujutsuDomainSeal", floor, Vector3.up, material,
                radius * 0.86f, radius, Roughness(style), SealSeconds);

            if (!item)
            {
                return;
            }

            System.Action<float> draw = delegate (float t)
            {
                if (item)
                {
                    item.transform.localScale = Vector3.one * Mathf.Lerp(0.15f, 1f, JujutsuEase.OutCubic(t));
                    JujutsuFxMaterials.SetEnvelope(material, colour, 1f - t,
                        JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Core));
                }
            };
            draw(0f);
            JujutsuFxSequence.Run(SealSeconds).While(draw);
        }

        // Yuji's seal is clean, Sukuna's jagged, a cleave's torn.
        private static float Roughness(GojoTechniqueStyle style)
        {
            switch (style)
            {
                case GojoTechniqueStyle.Yuji:
                    return 0.1f;
                case GojoTechniqueStyle.Cleave:
                    return 0.6f;
                default:
                    return 0.38f;
            }
        }
    }
}
