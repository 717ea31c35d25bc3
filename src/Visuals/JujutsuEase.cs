/*
 * Easing shapes over a normalised time of 0..1, the envelopes built from them, and a time-based
 * flicker. Inputs outside 0..1 are clamped.
 */
using System;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuEase
    {
        /// <summary>
        /// Maps t from start..end onto 0..1, clamped.
        /// </summary>
        internal static float Window(float t, float start, float end)
        {
            return Mathf.InverseLerp(start, end, t);
        }

        /// <summary>
        /// An alpha envelope: snaps up along OutCubic to 1 at peak, then falls along InQuad to
        /// 0 at t = 1. Snap(0, k) and Snap(1, k) are both 0.
        /// </summary>
        internal static float Snap(float t, float peak)
        {
            t = Mathf.Clamp01(t);

            if (t >= 1f)
            {
                return 0f;
            }

            return t < peak
                ? OutCubic(t / peak)
                : 1f - InQuad(Window(t, peak, 1f));
        }

        /// <summary>
        /// Eases out past 1 by an amount set by overshoot, then settles on 1.
        /// </summary>
        internal static float OutBack(float t, float overshoot)
        {
            float k = Mathf.Clamp01(t) - 1f;
            return 1f + (overshoot + 1f) * k * k * k + overshoot * k * k;
        }

        internal static float InCubic(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * t;
        }

        internal static float InQuad(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t;
        }

        internal static float OutCubic(float t)
        {
            float k = 1f - Mathf.Clamp01(t);
            return 1f - k * k * k;
        }

        internal static float OutExpo(float t)
        {
            t = Mathf.Clamp01(t);
            return t >= 1f ? 1f : 1f - Mathf.Pow(2f, -10f * t);
        }

        /// <summary>
        /// Smoothstep: slow at both ends, symmetric about the middle.
        /// </summary>
        internal static float InOut(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// An AnimationCurve through samples evenly spaced points of shape over 0..1 (at least
        /// two).
        /// </summary>
        internal static AnimationCurve Curve(Func<float, float> shape, int samples)
        {
            samples = Mathf.Max(2, samples);
            Keyframe[] keys = new Keyframe[samples];

            for (int i = 0; i < samples; i++)
            {
                float t = (float)i / (samples - 1);
                keys[i] = new Keyframe(t, shape(t));
            }

            return new AnimationCurve(keys);
        }

        /// <summary>
        /// A flicker between low and 1: two sines, the base one at rate cycles per second and
        /// a faster one out of step with it.
        /// </summary>
        internal static float FlickerScaled(float time, float low, float rate)
        {
            float phase = time * rate * 2f * Mathf.PI;
            float wave = 0.5f + 0.3f * Mathf.Sin(phase) + 0.2f * Mathf.Sin(phase * 2.3f + 1.7f);
            return Mathf.Lerp(low, 1f, wave);
        }
    }
}
