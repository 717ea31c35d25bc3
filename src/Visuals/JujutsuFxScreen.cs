/*
 * A full-screen colour flash: an overlay drawn over the whole screen at the colour's alpha,
 * fading to nothing over its seconds, then destroyed.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Flash creates a GameObject holding an Overlay, stamped with the colour, the duration and the
    /// current time, and destroys it after that duration. On each GUI pass the overlay tints a
    /// white texture over the whole screen, its alpha falling linearly with elapsed time.
    /// </summary>
    internal static class JujutsuFxScreen
    {
        internal static void Flash(Color colour, float seconds)
        {
            if (colour.a <= 0f || seconds <= 0f)
            {
                return;
            }

            Overlay overlay = new GameObject("JujutsuFxScreenFlash").AddComponent<Overlay>();
            overlay.colour = colour;
            overlay.seconds = seconds;
            overlay.born = Time.time;
            UnityEngine.Object.Destroy(overlay.gameObject, seconds);
        }

        private sealed class Overlay : MonoBehaviour
        {
            internal Color colour;
            internal float seconds;
            internal float born;

            private void OnGUI()
            {
                Color faded = colour;
                // Halfway through a 0.4-second flash, an alpha of 0.8 is drawn at 0.4; the clamp
                // holds it at zero past the end.
                faded.a *= 1f - Mathf.Clamp01((Time.time - born) / seconds);
                Color previous = GUI.color;
                GUI.color = faded;
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = previous;
            }
        }
    }
}
