/*
 * Each frame, Update checks whether the body holds the Flow buff. While it does, it builds one
 * Palm per hand bone if needed, shows the palms and passes each a flicker level through Drive.
 * When the buff is missing or the component is disabled, the palms are hidden with a scatter of
 * sparks but kept for reuse; OnDestroy discards every object they created. The lit flag here and
 * each Palm's showing flag keep the show and hide effects from repeating, and Drop clears lit so
 * freshly built palms, which start hidden, still get Show(true).
 */
using System;
using BepInEx;
using RoR2;
using UnityEngine;
using GojoSatoruMod.Content;

namespace GojoSatoruMod.Visuals
{
    // The fire at a boxer's hands while Flow is up. Three layered trails hang off each
    // palm, flicker while the buff holds and are gone the instant it drops.
    internal sealed class YujiFlowGlow : MonoBehaviour
    {
        /// <summary>
        /// The length of this array sets how many layers each palm gets. Index i is also cast to
        /// JujutsuFxLayer, so layer 0 is the shortest-lived, narrowest trail.
        /// </summary>
        private static readonly float[] TrailSeconds = { 0.09f, 0.13f, 0.21f };
        /// <summary>
        /// Widths are fractions of the measured palm and are indexed alongside TrailSeconds, so
        /// both arrays must be the same length. With a 0.09 m palm the widths are 0.0234, 0.0468
        /// and 0.0882 m.
        /// </summary>
        private static readonly float[] TrailWidthOfPalm = { 0.26f, 0.52f, 0.98f };
        private const float AlongPalm = 0.5f;
        private const float AssumedPalm = 0.09f;
        /// <summary>
        /// Used as the trail's minVertexDistance, the spacing between new trail points.
        /// </summary>
        private const float TrailStep = 0.02f;
        /// <summary>
        /// Alpha given to the flame colour before it is tinted per layer.
        /// </summary>
        private const float TrailSolidity = 0.32f;
        /// <summary>
        /// FlickerLow and FlickerRate are passed straight to JujutsuEase.FlickerScaled in Drive.
        /// </summary>
        private const float FlickerLow = 0.62f;
        private const float FlickerRate = 9.3f;

        /// <summary>
        /// Static, so it is shared across all instances: the palm measurement is logged once per
        /// process, on the first successful build.
        /// </summary>
        private static bool reported;

        private sealed class Palm
        {
            private Transform hand;
            private TrailRenderer[] trails;
            private Material[] materials;
            private Color[] tints;
            private float[] glows;
            private Transform follower;
            private ParticleSystem embers;
            private float span;
            private bool showing;

            /// <summary>
            /// False once the trail array is gone or Unity has destroyed the hand, the follower or
            /// any trail. Update then rebuilds both palms.
            /// </summary>
            internal bool Alive
            {
                get
                {
                    if (trails == null || !hand || !follower)
                    {
                        return false;
                    }
                    for (int i = 0; i < trails.Length; i++)
                    {
                        if (!trails[i])
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }

            internal static Palm Build(Transform bone, float palm)
            {
                // A missing bone gives null, which Standing treats as not built.
                if (!bone)
                {
                    return null;
                }
                Palm made = new Palm
                {
                    hand = bone,
                    span = palm,
                    trails = new TrailRenderer[TrailSeconds.Length],
                    materials = new Material[TrailSeconds.Length],
                    tints = new Color[TrailSeconds.Length],
                    glows = new float[TrailSeconds.Length]
                };
                Color flame = Color.Lerp(YujiBuffs.Colour, Color.white, 0.12f);
                flame.a = TrailSolidity;
                float handScale = bone.lossyScale.x;
                // Trails are children of the hand, so a world distance is divided by the hand's x
                // scale to get a local one. Example: palm 0.09 and scale 2 give a local radius of
                // 0.0225, which is 0.045 m in the world.
                float radius = handScale > 0.0001f ? palm * AlongPalm / handScale : palm * AlongPalm;
                // Puts the trails halfway from the wrist bone toward the knuckle, in the hand's
                // local space.
                Vector3 offset = PalmDirection(bone) * radius;
                for (int i = 0; i < TrailSeconds.Length; i++)
                {
                    made.MakeTrail(i, (JujutsuFxLayer)i, flame, offset, handScale);
                }
                // The ember anchor is not parented to the hand. Follow and Show copy the hand's
                // position onto it.
                GameObject anchor = new GameObject("YujiFlowEmber");
                anchor.transform.position = bone.position;
                made.follower = anchor.transform;
                return made;
            }

            private void MakeTrail(int layer, JujutsuFxLayer which, Color colour, Vector3 offset, float handScale)
            {
                GameObject host = new GameObject("YujiFlowTrail" + which);
                // Passing false keeps the local offset in the hand's space rather than keeping a
                // world position.
                host.transform.SetParent(hand, false);
                host.transform.localPosition = offset;
                TrailRenderer renderer = host.AddComponent<TrailRenderer>();
                JujutsuFxMaterials.PrepareRenderer(renderer);
                Color tint = YujiFx.LayerTint(colour, which);
                float glow = JujutsuFxMaterials.GlowFor(which);
                Material shared = JujutsuFxMaterials.CreateLineMaterial("matYujiFlowTrail" + which, tint, glow, JujutsuFxTextures.Streak);
                renderer.sharedMaterial = shared;
                if (shared)
                {
                    // Claim is called only when a material was actually created.
                    JujutsuFxMaterials.Claim(host, shared);
                }
                renderer.time = TrailSeconds[layer];
                renderer.minVertexDistance = TrailStep;
                renderer.numCornerVertices = 3;
                renderer.numCapVertices = 3;
                // Keeps the trail object alive when it empties, so it can be hidden and shown
                // again.
                renderer.autodestruct = false;
                renderer.textureMode = LineTextureMode.Stretch;
                renderer.alignment = LineAlignment.View;
                float width = span * TrailWidthOfPalm[layer];
                // Converted to local units the same way as the radius. Example: palm 0.09, outer
                // layer 0.0882, hand scale 2 gives a multiplier of 0.0441.
                renderer.widthMultiplier = handScale > 0.0001f ? width / handScale : width;
                // Width is full at the head and tapers to zero at the tail along 1 - InCubic,
                // built with 8 passed to Curve.
                renderer.widthCurve = JujutsuEase.Curve(delegate(float t) { return 1f - JujutsuEase.InCubic(t); }, 8);
                Gradient gradient = new Gradient();
                // Keys are white so colour comes from the material. Alpha falls from 1 to 0.72 at
                // 35% of the trail and reaches 0 at the tail.
                gradient.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.72f, 0.35f), new GradientAlphaKey(0f, 1f) });
                renderer.colorGradient = gradient;
                trails[layer] = renderer;
                materials[layer] = shared;
                tints[layer] = tint;
                glows[layer] = glow;
            }

            /// <summary>
            /// Called every frame while the buff holds, once Show(true) has run.
            /// </summary>
            internal void Follow(float level)
            {
                if (follower && hand)
                {
                    follower.position = hand.position;
                }
                if (materials == null)
                {
                    return;
                }
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i])
                    {
                        // Each layer keeps its own tint and glow; only level varies from frame to
                        // frame.
                        JujutsuFxMaterials.SetEnvelope(materials[i], tints[i], level, glows[i]);
                    }
                }
            }

            internal void Show(bool on)
            {
                if (showing == on)
                {
                    return;
                }
                showing = on;
                if (trails != null)
                {
                    for (int i = 0; i < trails.Length; i++)
                    {
                        if (trails[i])
                        {
                            trails[i].gameObject.SetActive(on);
                            if (on)
                            {
                                // Clearing on show keeps a streak from joining the hand's old
                                // position to where it is now.
                                trails[i].Clear();
                            }
                        }
                    }
                }
                if (!hand)
                {
                    return;
                }
                if (on)
                {
                    // The flash scales with the palm but has a floor. Example: a 0.09 palm gives
                    // 0.405; a palm under about 0.049 gives 0.22.
                    YujiFx.Ignite(hand.position, YujiBuffs.Colour, Mathf.Max(0.22f, span * 4.5f), 0.3f);
                    if (follower)
                    {
                        follower.position = hand.position;
                        embers = JujutsuMotes.Attach(follower, YujiBuffs.Colour, Mathf.Max(0.25f, span * 3f), JujutsuMoteKind.Ember);
                    }
                    return;
                }
                // On hide, attached embers stop and a one-off burst of 6 sparks goes upward from
                // the hand.
                JujutsuMotes.Stop(embers);
                embers = null;
                JujutsuMotes.Burst(hand.position, Vector3.up, YujiBuffs.Colour, Mathf.Max(0.25f, span * 3f), JujutsuMoteKind.Ember, 6);
            }

            /// <summary>
            /// Destroys the trail hosts and the ember anchor. After this Alive is false, so the
            /// Palm must be replaced, not reused.
            /// </summary>
            internal void Discard()
            {
                JujutsuMotes.Stop(embers);
                embers = null;
                if (trails != null)
                {
                    for (int i = 0; i < trails.Length; i++)
                    {
                        if (trails[i])
                        {
                            UnityEngine.Object.Destroy(trails[i].gameObject);
                        }
                    }
                }
                trails = null;
                materials = null;
                if (follower)
                {
                    UnityEngine.Object.Destroy(follower.gameObject);
                }
                follower = null;
                showing = false;
            }
        }

        private CharacterBody body;
        private Palm left;
        private Palm right;
        /// <summary>
        /// True while the palms have last been told to show.
        /// </summary>
        private bool lit;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void OnDisable()
        {
            // Hides the palms, with their burst, but keeps them so re-enabling can reuse them.
            Show(false);
        }

        private void OnDestroy()
        {
            Drop();
        }

        private void Update()
        {
            // Also false when the buff definition itself is missing, so nothing is ever built
            // then.
            bool hasFlow = body && YujiBuffs.Flow && body.HasBuff(YujiBuffs.Flow);
            if (!hasFlow)
            {
                Show(false);
                return;
            }
            // Rebuilds both palms even if only one broke, so both share one measurement.
            if (!Standing(left) || !Standing(right))
            {
                Drop();
                if (!Build())
                {
                    // A failed hand lookup leaves nothing shown and is retried next frame.
                    return;
                }
            }
            Show(true);
            Drive();
        }

        private void Drive()
        {
            float now = Time.time;
            Glow(left, JujutsuEase.FlickerScaled(now, FlickerLow, FlickerRate));
            // The 0.37 s offset keeps the two hands from flickering in step.
            Glow(right, JujutsuEase.FlickerScaled(now + 0.37f, FlickerLow, FlickerRate));
        }

        private static void Glow(Palm palm, float level)
        {
            if (palm != null)
            {
                palm.Follow(level);
            }
        }

        private bool Build()
        {
            Transform leftHand;
            Transform rightHand;
            // The palm is measured on the first hand only and the same span is used for both.
            if (!JujutsuBones.TryFindHands(body, out leftHand, out rightHand))
            {
                return false;
            }
            float span = MeasurePalm(leftHand);
            left = Palm.Build(leftHand, span);
            right = Palm.Build(rightHand, span);
            if (!reported)
            {
                reported = true;
                Transform knuckle = Knuckle(leftHand);
                Plugin.Log.LogInfo(
                    $"Yuji flow trail: palm measured at {span:0.000} m from " +
                    $"'{leftHand.name}' to '{(knuckle ? knuckle.name : "nothing")}', three layers " +
                    $"up to {span * TrailWidthOfPalm[2]:0.000} m wide hung " +
                    $"{span * AlongPalm:0.000} m along it at " +
                    $"{PalmDirection(leftHand)} in the bone's space.");
            }
            // False if either bone was missing. Update then skips showing and retries next frame.
            return Standing(left) && Standing(right);
        }

        private static bool Standing(Palm palm)
        {
            return palm != null && palm.Alive;
        }

        private static float MeasurePalm(Transform hand)
        {
            Transform knuckle = Knuckle(hand);
            float measured = knuckle ? Vector3.Distance(hand.position, knuckle.position) : 0f;
            // A knuckle closer than 0.001 m counts as no measurement.
            if (measured > 0.001f)
            {
                return measured;
            }
            Plugin.Log.LogWarning(
                $"Yuji flow trail: '{hand.name}' has no finger to measure the " +
                $"palm with, so {AssumedPalm:0.000} m is assumed. The trail " +
                $"will be the wrong width on a rig scaled differently.");
            return AssumedPalm;
        }

        // The middle finger, looked up by name first; failing that, the first child
        // that stands off from the hand.
        private static Transform Knuckle(Transform hand)
        {
            Transform offset = null;
            for (int i = 0; i < hand.childCount; i++)
            {
                Transform child = hand.GetChild(i);
                // A name match wins even after an offset child has been found, because the loop
                // keeps scanning.
                if (child.name.IndexOf("Middle", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return child;
                }
                // 0.000001 squared is 0.001 m, so children sitting on the hand's origin are
                // skipped.
                if (!offset && child.localPosition.sqrMagnitude > 0.000001f)
                {
                    offset = child;
                }
            }
            return offset;
        }

        private static Vector3 PalmDirection(Transform hand)
        {
            Transform knuckle = Knuckle(hand);
            Vector3 along = knuckle ? knuckle.localPosition : Vector3.zero;
            // The direction is in the hand's local space. It falls back to local up when no
            // knuckle stands off from the hand.
            return along.sqrMagnitude > 0.000001f ? along.normalized : Vector3.up;
        }

        private void Show(bool on)
        {
            // Repeated calls with the same value do nothing, so hiding on every frame without the
            // buff costs nothing.
            if (lit == on)
            {
                return;
            }
            lit = on;
            Switch(left, on);
            Switch(right, on);
        }

        private static void Switch(Palm palm, bool on)
        {
            if (palm != null)
            {
                palm.Show(on);
            }
        }

        private void Drop()
        {
            // Both palms are discarded. Clearing lit means the next Show(true) reaches the new
            // palms.
            if (left != null)
            {
                left.Discard();
                left = null;
            }
            if (right != null)
            {
                right.Discard();
                right = null;
            }
            lit = false;
        }
    }
}
