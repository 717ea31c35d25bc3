/*
 * Procedurally paints the Flow aura's three RGBA textures and caches each one in a static field
 * the first time its property is read. BuildFlat paints the shell ramp here, and
 * JujutsuFxTextures.Build paints the other two. Each texture comes from a per-pixel shading
 * function of normalised (u, v). Those functions mix colour and alpha with the Hermite Step and
 * the narrow Gauss bump, so every band has soft edges.
 */
using System;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// The Flow's three textures, built once on first use from the shading functions below.
    /// </summary>
    internal static class YujiFlowAuraTextures
    {
        private static Texture2D shellRamp;
        private static Texture2D inkTongue;
        private static Texture2D smear;

        /// <summary>
        /// Unity's bool test on the field makes a destroyed texture read as missing, so it is
        /// painted again; otherwise the cached texture is returned.
        /// </summary>
        internal static Texture2D ShellRamp =>
            shellRamp ? shellRamp : shellRamp = BuildFlat("texYujiFlowShellRamp", 64, ShadeShell);

        internal static Texture2D InkTongue =>
            inkTongue ? inkTongue : inkTongue = JujutsuFxTextures.Build("texYujiFlowInkTongue", 128, ShadeInk);

        internal static Texture2D Smear =>
            smear ? smear : smear = JujutsuFxTextures.Build("texYujiFlowSmear", 128, ShadeSmear);

        private static Texture2D BuildFlat(string name, int size, Func<float, float, Color32> shade)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                // Samples pixel centres, so with size 64 the first row has v = 0.5/64 ≈ 0.0078 and
                // no row lands exactly on 0 or 1.
                float v = (y + 0.5f) / size;
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size;
                    // Row-major layout: pixel (x, y) is stored at y * size + x, with v following
                    // the row.
                    pixels[y * size + x] = shade(u, v);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return texture;
        }

        /// <summary>
        /// u picks three bands: fill below about 0.32, rim colour from 0.38 and ink from 0.53, with
        /// alpha rising 0.3, 0.62, 0.86. YujiFlowShell writes its Fresnel rim into u and its
        /// position along the arm into v. Faces seen head-on therefore get fill, and silhouettes
        /// get rim and then ink.
        /// </summary>
        private static Color32 ShadeShell(float u, float v)
        {
            float rim = Step(0.32f, 0.38f, u);
            float ink = Step(0.47f, 0.53f, u);
            // Scales the fill from 0.9 at v = 0 up to 1.1 at v = 1.
            float fillScale = 0.9f + 0.2f * v;
            Color colour = Color.Lerp(new Color(
                YujiFlowGlow.ShellFill.r * fillScale, YujiFlowGlow.ShellFill.g * fillScale, YujiFlowGlow.ShellFill.b * fillScale, 1f),
                YujiFlowGlow.ShellRim, rim);
            colour = Color.Lerp(colour, YujiFlowGlow.ShellInk, ink);
            float alpha = 0.3f * (1f - rim) + 0.62f * rim;
            alpha = alpha * (1f - ink) + 0.86f * ink;
            return new Color(Mathf.Clamp01(colour.r), Mathf.Clamp01(colour.g), Mathf.Clamp01(colour.b),
                Mathf.Clamp01(alpha));
        }

        private static Color32 ShadeInk(float u, float v)
        {
            // fromCentre is the distance from the centre line: 0 at v = 0.5 and 1 at either edge.
            float fromCentre = Mathf.Abs(v - 0.5f) * 2f;
            // Wavy edge that narrows toward u = 1, where the 1 − 0.4u² factor shrinks it to 60%.
            float boundary = (0.9f
                              + 0.06f * Mathf.Sin(u * 5f + 1f)
                              + 0.04f * Mathf.Sin(u * 9f + 2.3f))
                             * (1f - 0.4f * u * u);
            // From and to are reversed, so this is 1 inside the boundary and falls to 0 across the
            // last 0.05 before it.
            float inside = Step(boundary, boundary - 0.05f, fromCentre);
            float rim = Step(boundary - 0.22f - 0.04f, boundary - 0.22f + 0.04f, fromCentre);
            float tip = Step(0.25f, 0.6f, u);
            Color colour = Color.Lerp(Color.Lerp(YujiFlowGlow.ShellFill, YujiFlowGlow.TongueInk, tip), YujiFlowGlow.ShellRim, rim);
            float alpha = (0.55f * (1f - tip) + 0.88f * tip) * (1f - rim) + 0.92f * rim;
            alpha *= inside;
            // Fades in over the first tenth of u and out over the last 0.14.
            alpha *= Step(0f, 0.1f, u) * (1f - Step(0.86f, 1f, u));
            return new Color(Mathf.Clamp01(colour.r), Mathf.Clamp01(colour.g), Mathf.Clamp01(colour.b),
                Mathf.Clamp01(alpha));
        }

        private static Color32 ShadeSmear(float u, float v)
        {
            float fromCentre = Mathf.Abs(v - 0.5f) * 2f;
            // Reversed band: 1 for fromCentre below 0.9 and 0 beyond 0.94, which trims the outer edge.
            float shell = Step(0.94f, 0.9f, fromCentre);
            float ink = Step(0.83000004f, 0.89f, fromCentre);
            float rim = Step(0.64f, 0.72f, fromCentre);
            Color colour = Color.Lerp(YujiFlowGlow.ShellFill, YujiFlowGlow.ShellRim, rim);
            colour = Color.Lerp(colour, YujiFlowGlow.ShellInk, ink);
            // Two thin bright lines at fromCentre = 0.22 and 0.48, held back inside the rim band.
            float split = Gauss(fromCentre - 0.22f) + Gauss(fromCentre - 0.48f);
            split *= (1f - rim) * 0.55f;
            colour = Color.Lerp(colour, YujiFlowGlow.ShellRim, split);
            float alpha = 0.34f * (1f - rim) + 0.62f * rim;
            alpha = alpha * (1f - ink) + 0.72f * ink;
            alpha += split * 0.25f;
            alpha *= shell * Step(0f, 0.05f, u) * (1f - Step(0.95f, 1f, u));
            return new Color(Mathf.Clamp01(colour.r), Mathf.Clamp01(colour.g), Mathf.Clamp01(colour.b),
                Mathf.Clamp01(alpha));
        }

        private static float Gauss(float offset)
        {
            // Width 0.05: an offset of 0.05 gives e^-1 ≈ 0.37, and 0.1 gives about 0.02.
            float scaled = offset / 0.05f;
            return Mathf.Exp(-scaled * scaled);
        }

        /// <summary>Hermite ease from <paramref name="from"/> to <paramref name="to"/>, 0 at the first.</summary>
        private static float Step(float from, float to, float x)
        {
            float width = to - from;
            // A zero-width band would divide by zero; with the width clamped to 1e-6 it becomes a
            // hard step at from.
            if (Mathf.Abs(width) < 1e-6f)
            {
                width = 1e-6f;
            }
            float t = Mathf.Clamp01((x - from) / width);
            return t * t * (3f - 2f * t);
        }
    }
}
