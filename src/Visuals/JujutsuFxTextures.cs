/*
 * Effect textures painted at run time from shade functions. The shared ones (a radial glow, a
 * smoke puff and a trail streak) are white with the shape in alpha, so the material gives the
 * colour; each is built on first use and again if something destroyed it.
 */
using System;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxTextures
    {
        private static Texture2D radial;
        private static Texture2D smoke;
        private static Texture2D streak;

        /// <summary>
        /// A soft dot, full at the centre and gone at the rim.
        /// </summary>
        internal static Texture2D Radial => radial ? radial : radial = Build("texJujutsuRadial", 64,
            (u, v) => White(JujutsuEase.InQuad(1f - Rim(u, v))));

        /// <summary>
        /// A cloudy puff: the radial falloff broken up by crossed sine ripples.
        /// </summary>
        internal static Texture2D Smoke => smoke ? smoke : smoke = Build("texJujutsuSmoke", 64,
            (u, v) =>
            {
                float ripple = 0.65f + 0.35f * Mathf.Sin(u * 23f + Mathf.Sin(v * 17f) * 2f)
                    * Mathf.Sin(v * 19f + Mathf.Sin(u * 13f) * 2f);
                return White((1f - Rim(u, v)) * ripple);
            });

        /// <summary>
        /// A line along u, brightest on its centre line in v and fading toward its tail at u = 1.
        /// </summary>
        internal static Texture2D Streak => streak ? streak : streak = Build("texJujutsuStreak", 64,
            (u, v) => White(JujutsuEase.InQuad(1f - Mathf.Abs(v * 2f - 1f)) * (1f - 0.5f * u)));

        /// <summary>
        /// A size by size RGBA texture with Clamp wrapping, pixel (x, y) shaded at the pixel
        /// centre u = (x + 0.5) / size, v = (y + 0.5) / size.
        /// </summary>
        internal static Texture2D Build(string name, int size, Func<float, float, Color32> shade)
        {
            size = Mathf.Max(1, size);
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp
            };
            Color32[] pixels = new Color32[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    pixels[y * size + x] = shade((x + 0.5f) / size, (y + 0.5f) / size);
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Sets the main texture's tiling and offset; a missing material is ignored.
        /// </summary>
        internal static void Tile(Material material, Vector2 scale, Vector2 offset)
        {
            if (!material)
            {
                return;
            }

            material.mainTextureScale = scale;
            material.mainTextureOffset = offset;
        }

        // Distance from the centre, 0 there and 1 at the inscribed circle's rim, clamped.
        private static float Rim(float u, float v)
        {
            float x = u * 2f - 1f;
            float y = v * 2f - 1f;
            return Mathf.Clamp01(Mathf.Sqrt(x * x + y * y));
        }

        private static Color32 White(float alpha)
        {
            return new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha) * 255f));
        }
    }
}
