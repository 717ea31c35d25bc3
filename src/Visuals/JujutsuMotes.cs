/*
 * Small particle motes: continuous emitters attached to a moving part, and one-off bursts at a
 * point. Every size and speed scales with the size passed in (metres); each kind sets its motes'
 * lifetime, speed, size, gravity and count. Motes simulate in world space, so they stay where they
 * were shed, and glow through the line material except ash, which is blended so it can be dark.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal enum JujutsuMoteKind
    {
        Ground,
        Contact,
        Spark,
        Ash,
        Ember
    }

    internal static class JujutsuMotes
    {
        // Per kind, in JujutsuMoteKind order: Ground, Contact, Spark, Ash, Ember.
        private static readonly float[] Lifetime = { 0.7f, 0.35f, 0.3f, 1.4f, 0.9f };
        private static readonly float[] SpeedPerMetre = { 2.2f, 3f, 5.5f, 0.5f, 0.6f };
        private static readonly float[] SizePerMetre = { 0.14f, 0.08f, 0.04f, 0.12f, 0.06f };
        private static readonly float[] Gravity = { 1.5f, 0.3f, 0.9f, -0.05f, -0.15f };
        private static readonly int[] BurstCount = { 12, 10, 14, 10, 8 };
        private static readonly float[] PerSecond = { 10f, 18f, 12f, 6f, 14f };

        /// <summary>
        /// Half-angle in degrees of the cone the motes leave in.
        /// </summary>
        private const float Spread = 35f;

        /// <summary>
        /// A system emitting upward without end under parent, moving with it.
        /// </summary>
        internal static ParticleSystem Attach(Transform parent, Color colour, float size,
            JujutsuMoteKind kind = JujutsuMoteKind.Contact)
        {
            if (!parent)
            {
                return null;
            }

            GameObject item = new GameObject("JujutsuMotes" + kind);
            item.transform.SetParent(parent, false);
            item.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            return Make(item, colour, size, kind, PerSecond[(int)kind]);
        }

        /// <summary>
        /// One burst from point along direction; a count of 0 takes the kind's own count. The
        /// system is destroyed once its motes have lived out.
        /// </summary>
        internal static void Burst(Vector3 point, Vector3 direction, Color colour, float size,
            JujutsuMoteKind kind = JujutsuMoteKind.Contact, int count = 0)
        {
            GameObject item = new GameObject("JujutsuMoteBurst" + kind);
            item.transform.position = point;

            if (direction.sqrMagnitude > 1e-6f)
            {
                item.transform.rotation = Quaternion.LookRotation(direction);
            }

            Make(item, colour, size, kind, 0f).Emit(count > 0 ? count : BurstCount[(int)kind]);
            Object.Destroy(item, Lifetime[(int)kind]);
        }

        /// <summary>
        /// Stops emitting and unparents the system, so the motes already out finish even if the
        /// old parent goes, then destroys it after their lifetime. Null and destroyed systems are
        /// ignored.
        /// </summary>
        internal static void Stop(ParticleSystem system)
        {
            if (!system)
            {
                return;
            }

            system.Stop();
            system.transform.SetParent(null, true);
            Object.Destroy(system.gameObject, system.main.startLifetime.constant);
        }

        private static ParticleSystem Make(GameObject item, Color colour, float size,
            JujutsuMoteKind kind, float perSecond)
        {
            int k = (int)kind;
            size = Mathf.Max(0.01f, size);
            ParticleSystem system = item.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = system.main;
            main.startLifetime = Lifetime[k];
            main.startSpeed = SpeedPerMetre[k] * size;
            main.startSize = SizePerMetre[k] * size;
            main.startColor = colour;
            main.gravityModifier = Gravity[k];
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = perSecond;

            ParticleSystem.ShapeModule shape = system.shape;
            shape.angle = Spread;
            shape.radius = size * 0.2f;

            ParticleSystemRenderer renderer = item.GetComponent<ParticleSystemRenderer>();

            if (renderer)
            {
                JujutsuFxMaterials.PrepareRenderer(renderer);
                Material material = kind == JujutsuMoteKind.Ash
                    ? JujutsuFxMaterials.CreateBlendedMaterial("matJujutsuMotes", Color.white, JujutsuFxTextures.Radial)
                    : JujutsuFxMaterials.CreateLineMaterial("matJujutsuMotes", Color.white,
                        JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Edge), JujutsuFxTextures.Radial);
                renderer.sharedMaterial = material;
                JujutsuFxMaterials.Claim(item, material);
            }

            return system;
        }
    }
}
