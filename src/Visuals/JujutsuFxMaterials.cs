/*
 * Runtime materials and renderer settings for effects. Glowing pieces use an additive particle
 * shader, dark pieces an alpha-blended one; both are tinted through _TintColor, whose colour
 * carries the glow and whose alpha is the piece's visibility. A claimed material is destroyed
 * together with its owner.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxMaterials
    {
        private const string LineShader = "Legacy Shaders/Particles/Additive";
        private const string BlendedShader = "Legacy Shaders/Particles/Alpha Blended";
        private const string Tint = "_TintColor";

        /// <summary>
        /// True when the blended shader exists, so dark pieces can darken what lies behind them.
        /// </summary>
        internal static bool CanDrawDark => Shader.Find(BlendedShader);

        /// <summary>
        /// Turns off shadows and probes, which effects neither cast nor need. Null is ignored.
        /// </summary>
        internal static void PrepareRenderer(Renderer renderer)
        {
            if (!renderer)
            {
                return;
            }

            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// Brightness multiplier of a layer: the core burns hottest, the haze is dimmest.
        /// </summary>
        internal static float GlowFor(JujutsuFxLayer layer)
        {
            switch (layer)
            {
                case JujutsuFxLayer.Core:
                    return 2.2f;
                case JujutsuFxLayer.Haze:
                    return 0.8f;
                default:
                    return 1.4f;
            }
        }

        /// <summary>
        /// A glowing material, or null when the shader is missing. The texture may be null.
        /// </summary>
        internal static Material CreateLineMaterial(string name, Color tint, float glow, Texture2D texture)
        {
            return Create(LineShader, name, tint, glow, texture);
        }

        /// <summary>
        /// An alpha-blended material that can darken, or null when the shader is missing. The
        /// texture may be null.
        /// </summary>
        internal static Material CreateBlendedMaterial(string name, Color tint, Texture2D texture)
        {
            return Create(BlendedShader, name, tint, 1f, texture);
        }

        internal static void Claim(GameObject owner, Material material)
        {
            if (owner && material)
            {
                owner.AddComponent<Claimed>().material = material;
            }
        }

        /// <summary>
        /// Applies tint times glow with the tint's alpha times alpha (clamped to 0..1, 0 hides).
        /// </summary>
        internal static void SetEnvelope(Material material, Color tint, float alpha, float glow = 1f)
        {
            if (!material)
            {
                return;
            }

            material.SetColor(Tint, new Color(tint.r * glow, tint.g * glow, tint.b * glow,
                tint.a * Mathf.Clamp01(alpha)));
        }

        private static Material Create(string shaderName, string name, Color tint, float glow, Texture2D texture)
        {
            Shader shader = Shader.Find(shaderName);

            if (!shader)
            {
                return null;
            }

            Material material = new Material(shader) { name = name };

            if (texture)
            {
                material.mainTexture = texture;
            }

            SetEnvelope(material, tint, 1f, glow);
            return material;
        }

        // Destroys its material when the owner goes.
        private sealed class Claimed : MonoBehaviour
        {
            internal Material material;

            private void OnDestroy()
            {
                if (material)
                {
                    Destroy(material);
                }
            }
        }
    }
}
