/*
 * The domain's visual: a translucent shell over the centre and a glowing ring where it meets the
 * floor, faded in on opening and out before its duration ends, when it destroys itself.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class RuntimeVisuals
    {
        /// <summary>
        /// Schedules the root's destruction at duration, the span Open also stores as the lifetime,
        /// so the fade-out in Update reaches zero just as the object goes; the shell and ring band
        /// are children of the root and go with it.
        /// </summary>
        internal static RuntimeDomainVisual CreateDomain(Vector3 centre, float radius, float duration,
            Color colour, Color shellColour)
        {
            GameObject item = new GameObject("JujutsuDomain");
            item.transform.position = centre;
            RuntimeDomainVisual visual = item.AddComponent<RuntimeDomainVisual>();
            visual.Open(radius, duration, colour, shellColour);
            UnityEngine.Object.Destroy(item, duration);
            return visual;
        }
    }

    /// <summary>
    /// Sits on the domain's root; the shell and ring are its children.
    /// </summary>
    internal sealed class RuntimeDomainVisual : MonoBehaviour
    {
        /// <summary>
        /// Seconds of fade in and fade out. When the duration is under their sum of 1.2 the two
        /// overlap and alpha never reaches 1: with duration 1 at age 0.4, alpha is 1 × (1 − 0.4) /
        /// 0.8 = 0.75.
        /// </summary>
        private const float FadeIn = 0.4f;
        private const float FadeOut = 0.8f;

        private Material shell;
        private Material ring;
        private Color shellTint;
        private Color ringTint;
        private float born;
        private float lifetime;

        internal void Open(float radius, float duration, Color colour, Color shellColour)
        {
            born = Time.time;
            lifetime = duration;
            shellTint = shellColour;
            ringTint = colour;

            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere.name = "JujutsuDomainShell";
            // The sphere primitive comes with a collider, and removing it leaves the shell only a
            // renderer.
            Destroy(sphere.GetComponent<Collider>());
            sphere.transform.SetParent(transform, false);
            // Unity's sphere primitive is one metre across, so scaling by twice the radius gives a
            // shell of that radius.
            sphere.transform.localScale = Vector3.one * (radius * 2f);
            MeshRenderer renderer = sphere.GetComponent<MeshRenderer>();
            JujutsuFxMaterials.PrepareRenderer(renderer);
            shell = JujutsuFxMaterials.CreateLineMaterial("matJujutsuDomainShell", shellColour,
                JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Haze), null);

            // When no material comes back, the renderer keeps the primitive's default material.
            if (shell)
            {
                renderer.sharedMaterial = shell;
                JujutsuFxMaterials.Claim(sphere, shell);
            }

            JujutsuFxScorch.FindFloor(transform.position, radius, out Vector3 floor);
            ring = JujutsuFxMaterials.CreateLineMaterial("matJujutsuDomainRing", colour,
                JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Edge), null);
            GameObject band = JujutsuFxScorch.Lay("JujutsuDomainRing", floor, Vector3.up, ring,
                radius * 0.94f, radius, 0.05f, duration);

            if (band)
            {
                // Keeping the world position leaves the band where it was laid on the floor while
                // making it a child, so it is destroyed with the root.
                band.transform.SetParent(transform, true);
            }

            // At age 0 the fade-in factor is 0, so this first call makes both materials fully
            // transparent before any frame draws them.
            Update();
        }

        private void Update()
        {
            float age = Time.time - born;
            float alpha = Mathf.Clamp01(age / FadeIn) * Mathf.Clamp01((lifetime - age) / FadeOut);
            JujutsuFxMaterials.SetEnvelope(shell, shellTint, alpha, JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Haze));
            JujutsuFxMaterials.SetEnvelope(ring, ringTint, alpha, JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Edge));
        }
    }
}
