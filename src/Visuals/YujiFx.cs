/*
 * Builds the fighter's short-lived visual effects from billboard flares, dark billboards and
 * per-frame ring or ribbon meshes, then animates them through JujutsuFxSequence runners. Each
 * public entry point first checks the shared rest window. It then builds its pieces through Flare,
 * Shadow, Shape or Silhouette, which respect the fragment budget and may return null. Next it
 * draws the first frame by hand and hands the same draw delegate to a runner for the rest. Any
 * exception goes to Fail, which logs once and pauses every entry point that checks Resting for
 * FailureRest seconds; gameplay calls such as strikes, detonations and surface marks are outside
 * that guard in Divergent, Quake and Lance. Wake and Knot are components the caller keeps and
 * closes, while the scissor strokes share a few static width fields and a path buffer while they
 * draw.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Visuals
{
    internal static class YujiFx
    {
        /// <summary>
        /// Length of each pause in seconds. Every call to Fail sets restingUntil to now plus this
        /// value, so a failure during a pause pushes the pause further out.
        /// </summary>
        private const float FailureRest = 20f;
        /// <summary>
        /// Time.time before which Resting reports true. It starts at zero, so effects run from the
        /// first frame until something fails.
        /// </summary>
        private static float restingUntil;
        /// <summary>
        /// Set by the first failure and never cleared, so at most one warning is written however
        /// often Fail runs.
        /// </summary>
        private static bool failureLogged;

        internal const float JabWeight = 0.16f;
        internal const float DivergentLift = 0.38f;
        internal const float DivergentCeiling = 0.68f;

        // Camera distances at which the screen flash is full and gone.
        private const float ScreenFull = 14f;
        /// <summary>
        /// Nearness reads these two distances. Below ScreenFull it returns 1, at or beyond
        /// ScreenNone it returns 0, and the 41 m between them is eased.
        /// </summary>
        private const float ScreenNone = 55f;

        private const float SnipLife = 0.62f;
        private const float SnipSweep = 0.62f;
        /// <summary>
        /// Start offset of the second stroke's window in Advance. With this value the first stroke
        /// cuts over 0 to 0.62 of the run and the second over 0.11 to 0.73, so the two overlap.
        /// </summary>
        private const float SnipLead = 0.11f;
        /// <summary>
        /// Metres of cut per repeat of the dash texture. Advance divides the remaining and the
        /// finished lengths by it for the tiling of the marks.
        /// </summary>
        private const float SnipPitch = 1.15f;
        private const float SnipCount = 4f;
        /// <summary>
        /// Widest blade angle in degrees. Advance swings each blade between 4 and this value as it
        /// travels.
        /// </summary>
        private const float SnipOpen = 22f;
        private const float SnipShut = 4f;
        /// <summary>
        /// Shortest stretch in metres that Advance will still rebuild as a ribbon. A shorter
        /// stretch of marks or seam is faded to zero instead of being drawn.
        /// </summary>
        private const float SnipStub = 0.08f;
        private const float DashFill = 0.62f;

        // Core brightens toward white, haze darkens and thins; edge keeps
        // the colour as given.
        internal static Color LayerTint(Color colour, JujutsuFxLayer layer)
        {
            // Only colour channels change; alpha is kept for Core and scaled for Haze. For
            // example, opaque red (1,0,0,1) gives a Core of (1,0.78,0.78,1) and a Haze of
            // (0.85,0,0,0.45).
            switch (layer)
            {
                case JujutsuFxLayer.Core:
                    Color core = Color.Lerp(colour, Color.white, 0.78f);
                    core.a = colour.a;
                    return core;
                case JujutsuFxLayer.Haze:
                    Color haze = Color.Lerp(colour, Color.black, 0.15f);
                    haze.a = colour.a * 0.45f;
                    return haze;
                default:
                    return colour;
            }
        }

        // A spinning billboard quad in the layer's glow.
        private static Piece Flare(string name, Vector3 position, Color colour,
            JujutsuFxLayer layer, float spin, float life)
        {
            // Checks the fragment budget before building anything, so no object is created when
            // the budget is spent. Callers must cope with a null result.
            if (JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Fragments, 1) < 1)
            {
                return null;
            }

            GameObject item = JujutsuPrimitives.Quad(name, position, false);

            // The primitive builder may return nothing; in that case nothing else has been
            // allocated yet.
            if (!item)
            {
                return null;
            }

            // The billboard keeps the quad facing the view, spinning at the given rate; a negative
            // spin turns it the other way.
            item.AddComponent<JujutsuBillboard>().spin = spin;
            MeshRenderer renderer = item.GetComponent<MeshRenderer>();
            JujutsuFxMaterials.PrepareRenderer(renderer);
            Color tint = LayerTint(colour, layer);
            float glow = JujutsuFxMaterials.GlowFor(layer);
            // The tint and glow go both into the material and into the returned Piece, so that
            // later Fade calls can rebuild the same envelope.
            Material material = JujutsuFxMaterials.CreateLineMaterial(
                name + "Material", tint, glow, JujutsuFxTextures.Radial);

            // On failure the quad is destroyed at once, so no untracked object is left in the
            // scene.
            if (!renderer || !material)
            {
                UnityEngine.Object.Destroy(item);
                return null;
            }

            renderer.sharedMaterial = material;
            // Claim ties the runtime material to the object.
            JujutsuFxMaterials.Claim(item, material);

            // A life of zero or less sets no timer. The caller then owns the lifetime, as Gather
            // and Knot do by parenting the flare under an object that ends.
            if (life > 0f)
            {
                UnityEngine.Object.Destroy(item, life);
            }

            // Registration happens only after everything succeeded, so the budget counts only
            // live, fully built pieces.
            JujutsuFxBudget.Register(item, JujutsuFxBudget.Kind.Fragments);

            return new Piece
            {
                Item = item,
                Material = material,
                Tint = tint,
                Glow = glow
            };
        }

        // A spinning dark billboard; only where dark geometry may be drawn.
        private static Piece Shadow(string name, Vector3 position, Color colour,
            float spin, float life)
        {
            // Dark pieces need both the dark-drawing capability and budget room. Without either,
            // the effect simply goes without its void and returns null.
            if (!JujutsuFxMaterials.CanDrawDark
                || JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Fragments, 1) < 1)
            {
                return null;
            }

            GameObject item = JujutsuPrimitives.Quad(name, position, false);

            if (!item)
            {
                return null;
            }

            item.AddComponent<JujutsuBillboard>().spin = spin;
            MeshRenderer renderer = item.GetComponent<MeshRenderer>();
            JujutsuFxMaterials.PrepareRenderer(renderer);
            // A blended material rather than the glowing line material, so this piece can darken
            // what is behind it.
            Material material = JujutsuFxMaterials.CreateBlendedMaterial(
                name + "Material", colour, JujutsuFxTextures.Radial);

            if (!renderer || !material)
            {
                UnityEngine.Object.Destroy(item);
                return null;
            }

            renderer.sharedMaterial = material;
            JujutsuFxMaterials.Claim(item, material);

            if (life > 0f)
            {
                UnityEngine.Object.Destroy(item, life);
            }

            JujutsuFxBudget.Register(item, JujutsuFxBudget.Kind.Fragments);

            // Glow is fixed at 1 for blended pieces; Fade passes it on to SetEnvelope unchanged.
            return new Piece
            {
                Item = item,
                Material = material,
                Tint = colour,
                Glow = 1f
            };
        }

        // A mesh piece redrawn per frame (rings and ribbons).
        private static Piece Shape(string name, Vector3 position, Quaternion rotation,
            Color tint, float glow, bool dark, Texture2D texture, float life)
        {
            // A dark shape is refused up front when dark geometry cannot be drawn, before any
            // budget check.
            if (dark && !JujutsuFxMaterials.CanDrawDark)
            {
                return null;
            }

            if (JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Fragments, 1) < 1)
            {
                return null;
            }

            Mesh mesh;
            MeshRenderer renderer;
            // The object comes back with its own mesh and renderer. The mesh belongs to this piece
            // and is rewritten each frame by Band, Sheet or Line.
            GameObject item = JujutsuFxMesh.Object(name, out mesh, out renderer);
            item.transform.SetPositionAndRotation(position, rotation);

            Material material = dark
                ? JujutsuFxMaterials.CreateBlendedMaterial("mat" + name, tint, texture)
                : JujutsuFxMaterials.CreateLineMaterial("mat" + name, tint, glow, texture);

            // The mesh is destroyed by hand here because the MeshKeeper that would otherwise
            // release it has not been added yet.
            if (!material)
            {
                UnityEngine.Object.Destroy(item);
                UnityEngine.Object.Destroy(mesh);
                return null;
            }

            renderer.sharedMaterial = material;
            JujutsuFxMaterials.Claim(item, material);
            // From here on, destroying the object also destroys its mesh.
            item.AddComponent<MeshKeeper>().Own(mesh);

            if (life > 0f)
            {
                UnityEngine.Object.Destroy(item, life);
            }

            JujutsuFxBudget.Register(item, JujutsuFxBudget.Kind.Fragments);

            // Dark shapes keep a glow of 1 whatever the caller passed, matching Shadow.
            return new Piece
            {
                Item = item,
                Mesh = mesh,
                Material = material,
                Tint = tint,
                Glow = dark ? 1f : glow
            };
        }

        internal static void Ignite(Vector3 point, Color colour, float radius, float life = 0.30f)
        {
            // While resting, the whole effect is skipped, including its motes.
            if (Resting())
            {
                return;
            }

            try
            {
                // The core spins fast one way and the haze slowly the other; both share the same
                // life as the sequence.
                Piece core = Flare("YujiIgniteCore", point, colour,
                    JujutsuFxLayer.Core, 150f, life);
                Piece haze = Flare("YujiIgniteHaze", point, colour,
                    JujutsuFxLayer.Haze, -60f, life);

                // The core pops large and settles, the haze swells out
                // behind it.
                Action<float> draw = delegate(float t)
                {
                    // pop is eased over the first 35% of the run only, so the core reaches its
                    // size early and holds it while it fades.
                    float pop = JujutsuEase.OutBack(
                        JujutsuEase.Window(t, 0f, 0.35f), 0.55f);
                    float fade = JujutsuEase.Snap(t, 0.18f);

                    if (core != null)
                    {
                        // The core is 0.55 radius times pop. The haze is 0.6 radius plus 0.9
                        // radius times pop, so at full pop a radius of 2 gives a core of 1.1 and a
                        // haze of 3.
                        core.Size(radius * 0.55f * pop);
                        core.Fade(fade);
                    }

                    if (haze != null)
                    {
                        haze.Size(radius * (0.6f + 0.9f * pop));
                        haze.Fade(fade * 0.85f);
                    }
                };

                // Drawing the first frame by hand sets sizes and alpha before any frame renders,
                // so the quads never show at their default scale.
                draw(0f);
                JujutsuFxSequence.Run(life).While(draw);
                // The seven ground motes fire at once, not on the sequence, so they still appear
                // if both flares were refused by the budget.
                JujutsuMotes.Burst(point, Vector3.up, colour, radius,
                    JujutsuMoteKind.Ground, 7);
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        // A charge at the anchor: the haze converges inward while the core
        // grows. The sequence follows the anchor.
        internal static void Gather(Transform anchor, Color colour,
            float radius, float seconds)
        {
            // A missing anchor or a window of 0.01 s or less is ignored. There would be nothing to
            // follow, or no time to converge.
            if (Resting() || !anchor || seconds <= 0.01f)
            {
                return;
            }

            try
            {
                // The runner is created before the flares, so an early return leaves no flare
                // without a lifetime; these flares are made with life 0.
                JujutsuFxSequenceRunner run = JujutsuFxSequence.Run(seconds, anchor);

                if (!run)
                {
                    return;
                }

                Piece haze = Flare("YujiGatherHaze", anchor.position, colour,
                    JujutsuFxLayer.Haze, 45f, 0f);
                Piece core = Flare("YujiGatherCore", anchor.position, colour,
                    JujutsuFxLayer.Core, -180f, 0f);

                // Under the runner, so both go when the charge ends.
                if (haze != null)
                {
                    // Under resets the local position to zero, so each flare sits at the runner's
                    // origin and moves with it.
                    haze.Under(run.transform);
                }

                if (core != null)
                {
                    core.Under(run.transform);
                }

                Action<float> draw = delegate(float t)
                {
                    float inward = JujutsuEase.InCubic(t);
                    float swell = JujutsuEase.InQuad(t);

                    if (haze != null)
                    {
                        // The haze shrinks from 2.3 to 0.7 radius while the core grows from 0.05
                        // to 0.5 radius, so the two meet near half a radius at the end.
                        haze.Size(radius * Mathf.Lerp(2.3f, 0.7f, inward));
                        haze.Fade(swell * 0.9f);
                    }

                    if (core != null)
                    {
                        core.Size(radius * Mathf.Lerp(0.05f, 0.5f, swell));
                        core.Fade(swell);
                    }
                };

                draw(0f);
                run.While(draw);
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        // A warning: a dark void and a small spark grow over the window and
        // are swept away when it ends.
        internal static void Tell(Vector3 point, Color colour,
            float radius, float seconds)
        {
            // Windows of 0.02 s or less are skipped, since the void would not have time to grow.
            if (Resting() || seconds <= 0.02f)
            {
                return;
            }

            try
            {
                // Both pieces get a timer 0.25 s longer than the window. The Then callback below
                // normally removes them at the end, and the timer removes them even if it does not
                // run.
                float life = seconds + 0.25f;

                // The void always uses FlashVoid, whatever the caller's colour; only the spark
                // carries that colour.
                Piece knot = Shadow("YujiDivergentKnot", point, FlashVoid,
                    25f, life);
                Piece spark = Flare("YujiDivergentSpark", point, colour,
                    JujutsuFxLayer.Core, 220f, life);

                Action<float> draw = delegate(float t)
                {
                    float charge = JujutsuEase.InQuad(t);

                    if (knot != null)
                    {
                        // The void grows from 0.15 to 0.85 radius, while the spark stays under a
                        // fifth of a radius at 0.18 radius times charge.
                        knot.Size(radius * Mathf.Lerp(0.15f, 0.85f, charge));
                        knot.Fade(charge);
                    }

                    if (spark != null)
                    {
                        spark.Size(radius * 0.18f * charge);
                        spark.Fade(charge * 0.8f);
                    }
                };

                draw(0f);
                JujutsuFxSequence.Run(seconds).While(draw).Then(
                    delegate
                    {
                        // Sweep ignores null or already destroyed pieces, so a missing void or
                        // spark is harmless here.
                        Sweep(knot);
                        Sweep(spark);
                    });
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        // The hit response, then the ground answers a beat later.
        internal static void Divergent(Vector3 point, Vector3 aim,
            Color colour, float radius, float weight)
        {
            // The strike runs before the rest check and outside the try block, so the hit response
            // always plays; only the delayed ground burst is subject to resting.
            JujutsuImpact.Strike(point, aim, colour, radius, weight, true, false);

            if (Resting())
            {
                return;
            }

            try
            {
                // The burst passes 0 as its count, as every contact burst here does.
                JujutsuFxSequence.Run(0.42f).At(0.28f, delegate
                {
                    JujutsuMotes.Burst(point, Vector3.up, colour,
                        radius * 0.8f, JujutsuMoteKind.Contact, 0);
                });
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        // The flash landing: a brief hitstop, a screen flash when near, a
        // borrowed light, a dark void with a bright heart and an expanding
        // ring of three bands, then motes, debris and (major) a scorch.
        internal static void Flash(CharacterBody caster, Vector3 point,
            Vector3 aim, float radius, bool major = false)
        {
            if (Resting())
            {
                return;
            }

            try
            {
                // Hitstop comes first so the freeze starts on the landing frame: 0.09 for a major
                // landing, 0.06 otherwise.
                JujutsuFxHitStop.Hold(caster, major ? 0.09f : 0.06f, false);

                float near = Nearness(point);

                // Only major landings flash the screen, and only when the camera is close enough
                // that Nearness is above 0.01. The flash alpha is 0.6 times nearness, for example
                // 0.3 at a nearness of 0.5.
                if (major && near > 0.01f)
                {
                    Color breath = FlashCore;
                    breath.a = 0.60f * near;
                    JujutsuFxScreen.Flash(breath, 0.20f);
                }

                // The light's range is radius times 3.2 clamped to 4..40, so radius 5 gives 16 and
                // radius 20 is capped at 40.
                JujutsuFxLights.Borrow(point,
                    Color.Lerp(FlashEdge, Color.white, 0.45f),
                    major ? 17f : 11f,
                    Mathf.Clamp(radius * 3.2f, 4f, 40f),
                    major ? 0.16f : 0.12f);

                float life = major ? 0.62f : 0.44f;
                // Steady guarantees a unit axis, so a zero or non-finite aim lays the ring flat
                // with its normal straight up.
                Quaternion disc = Quaternion.FromToRotation(Vector3.up, Steady(aim));

                Piece hollow = Shadow("YujiFlashVoid", point, FlashVoid,
                    18f, life);
                Piece heart = Flare("YujiFlashHeart", point, FlashCore,
                    JujutsuFxLayer.Core, 200f, life);

                // The three bands are separate shapes: two glowing edges around a dark gap. The
                // gap needs dark drawing, so it may be null while the edges still show.
                Piece innerEdge = Shape("YujiFlashInnerEdge", point, disc,
                    LayerTint(FlashCore, JujutsuFxLayer.Core),
                    JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Core), false,
                    null, life);
                Piece gap = Shape("YujiFlashGap", point, disc, FlashVoid,
                    1f, true, null, life);
                Piece outerEdge = Shape("YujiFlashOuterEdge", point, disc,
                    LayerTint(FlashEdge, JujutsuFxLayer.Edge),
                    JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Edge), false,
                    null, life);

                // One position seed per landing; each band adds its own offset, 0, 5 or 11, so
                // their irregularities differ.
                int salt = Seed(point);
                // Segments are 4 per metre of radius plus 30, clamped to 36..96. Radius 1 gives
                // 34, raised to 36; radius 2 gives 38; radius 20 gives 110, capped at 96.
                int segments = Mathf.Clamp(
                    Mathf.RoundToInt(radius * 4f) + 30, 36, 96);

                Action<float> draw = delegate(float t)
                {
                    float spread = JujutsuEase.OutExpo(
                        JujutsuEase.Window(t, 0.05f, 1f));
                    // reach is the band centre, travelling from 0.22 to 1.5 radius, while pulse,
                    // the band thickness scale, narrows from 0.40 to 0.11 radius.
                    float reach = radius * Mathf.Lerp(0.22f, 1.50f, spread);
                    float pulse = radius * Mathf.Lerp(0.40f, 0.11f,
                        JujutsuEase.OutCubic(spread));
                    float massing = JujutsuEase.Snap(t, 0.16f);
                    float evicted = JujutsuEase.Snap(t, 0.34f);

                    if (hollow != null)
                    {
                        hollow.Size(radius * Mathf.Lerp(0.5f, 1.9f, spread));
                        hollow.Fade(evicted);
                    }

                    if (heart != null)
                    {
                        heart.Size(radius * Mathf.Lerp(0.75f, 0.30f,
                            JujutsuEase.OutCubic(t)));
                        heart.Fade(JujutsuEase.Snap(t, 0.10f));
                    }

                    // The gap extends 0.04 pulse into each edge band, so no seam of background
                    // shows between them. At full spread with radius 4 the inner edge spans
                    // 5.34..5.73, the gap 5.71..6.29 and the outer edge 6.26..6.66.
                    Band(innerEdge, reach - pulse * 1.5f,
                        reach - pulse * 0.62f, segments, salt, massing);
                    Band(gap, reach - pulse * 0.66f, reach + pulse * 0.66f,
                        segments, salt + 5, evicted);
                    Band(outerEdge, reach + pulse * 0.58f,
                        reach + pulse * 1.5f, segments, salt + 11,
                        massing * 0.95f);
                };

                draw(0f);

                // The first At callback throws the ground motes and debris; the second adds
                // contact and spark motes, plus ash and a scorch for major landings.
                JujutsuFxSequence.Run(life).While(draw).At(0.10f, delegate
                {
                    JujutsuMotes.Burst(point, aim, FlashEdge, radius,
                        JujutsuMoteKind.Ground, major ? 34 : 22);
                    JujutsuFxDebris.Throw(point, aim, FlashEdge, radius,
                        major ? 22 : 12, 0f, 0.85f);
                }).At(0.34f, delegate
                {
                    JujutsuMotes.Burst(point, Vector3.up, FlashEdge, radius,
                        JujutsuMoteKind.Contact, 0);
                    JujutsuMotes.Burst(point, Vector3.up, FlashVoid, radius,
                        JujutsuMoteKind.Spark, 0);

                    if (major)
                    {
                        JujutsuMotes.Burst(point, Vector3.up, FlashVoid,
                            radius, JujutsuMoteKind.Ash, 0);

                        // A ground scar the size of the declared radius.
                        JujutsuFxScorch.Mark(point, FlashEdge, radius * 0.9f,
                            12f, true);
                    }
                });
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        // One band of a ring, redrawn per frame.
        private static void Band(Piece piece, float inner, float outer,
            int segments, int seed, float alpha)
        {
            // A piece that was refused, or whose mesh is already gone, is skipped, so draw
            // delegates need no checks of their own.
            if (piece == null || !piece.Mesh)
            {
                return;
            }

            // Inner and outer are floored at 0.01 and 0.02, so early frames whose computed inner
            // edge is negative still build a valid ring. Clear, Solid, Clear makes the band fade
            // out at both edges.
            JujutsuFxMesh.Ring(piece.Mesh,
                Mathf.Max(0.01f, inner), Mathf.Max(0.02f, outer),
                Clear, Solid, Clear, segments, 0.38f, seed, null);
            piece.Fade(alpha);
        }

        // Three rings on offset axes tighten inward over a dark well, and a
        // core arrives at the close with shake, hitstop, light and a strike.
        internal static void Inward(CharacterBody caster, Vector3 point,
            Color colour, float radius)
        {
            if (Resting())
            {
                return;
            }

            try
            {
                // All pieces share the same 0.46 s life as the sequence, so nothing outlives the
                // climax.
                Piece well = Shadow("YujiSoulWell", point, FlashVoid,
                    -30f, 0.46f);
                Piece arrival = Flare("YujiSoulArrival", point, colour,
                    JujutsuFxLayer.Core, 260f, 0.46f);
                // Each ring tilts on a different axis, 0, 62 degrees about x and 58 degrees about
                // z, and uses a different layer tint, so the three read as separate orbits.
                Piece[] rings = new Piece[]
                {
                    Shape("YujiSoulRingA", point, Quaternion.identity,
                        LayerTint(colour, JujutsuFxLayer.Core),
                        JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Core),
                        false, null, 0.46f),
                    Shape("YujiSoulRingB", point,
                        Quaternion.Euler(62f, 0f, 0f),
                        LayerTint(colour, JujutsuFxLayer.Edge),
                        JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Edge),
                        false, null, 0.46f),
                    Shape("YujiSoulRingC", point,
                        Quaternion.Euler(0f, 0f, 58f),
                        LayerTint(colour, JujutsuFxLayer.Haze),
                        JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Haze),
                        false, null, 0.46f)
                };

                int salt = Seed(point);

                Action<float> draw = delegate(float t)
                {
                    for (int i = 0; i < rings.Length; i++)
                    {
                        // The windows stagger: ring 0 runs over 0..0.78, ring 1 over 0.09..0.84
                        // and ring 2 over 0.18..0.90, so the rings land one after another just
                        // before the 0.68..1 arrival.
                        float settle = JujutsuEase.Window(t, i * 0.09f, 0.78f + i * 0.06f);
                        float into = JujutsuEase.InCubic(settle);
                        // Outer rings start wider, at 1.25, 1.6 and 1.95 radius, and all close to
                        // 0.08 radius, thickening from 0.05 to 0.2 radius as they fall in.
                        float reach = radius * Mathf.Lerp(1.25f + i * 0.35f, 0.08f, into);
                        float girth = radius * Mathf.Lerp(0.05f, 0.20f, into);

                        // Ramps in within its own window, then thins to
                        // nothing as it lands.
                        Band(rings[i], reach - girth, reach + girth * 0.5f,
                            40, salt + i * 13,
                            JujutsuEase.InOut(Mathf.Min(1f, settle * 4f))
                                * (1f - JujutsuEase.InQuad(settle)));
                    }

                    if (well != null)
                    {
                        well.Size(radius * Mathf.Lerp(0.1f, 0.9f,
                            JujutsuEase.OutCubic(JujutsuEase.Window(t, 0f, 0.7f))));
                        // The well fades against a full-length window, in contrast to its size,
                        // which is eased over the first 70% only.
                        well.Fade(JujutsuEase.Snap(JujutsuEase.Window(t, 0f, 1f), 0.5f));
                    }

                    if (arrival != null)
                    {
                        // The core is hidden until 0.68 of the run, the same moment the At
                        // callback below fires the climax.
                        float hit = JujutsuEase.Window(t, 0.68f, 1f);
                        arrival.Size(radius * 0.9f * JujutsuEase.OutExpo(hit));
                        arrival.Fade(JujutsuEase.Snap(hit, 0.12f));
                    }
                };

                draw(0f);

                // The climax adds camera shake, a second hitstop for the caster, a light whose
                // range is radius times 2.4 clamped to 3..28, a small strike of 0.3 radius, and
                // contact motes.
                JujutsuFxSequence.Run(0.46f).While(draw).At(0.68f, delegate
                {
                    JujutsuFxShake.Tier(point, 0.62f);
                    JujutsuFxHitStop.Hold(caster, 0.06f, false);

                    JujutsuFxLights.Borrow(point,
                        Color.Lerp(colour, Color.white, 0.30f),
                        9f, Mathf.Clamp(radius * 2.4f, 3f, 28f), 0.14f);
                    JujutsuImpact.Strike(point, Vector3.up, colour,
                        radius * 0.3f, 0.34f, true, true);
                    JujutsuMotes.Burst(point, Vector3.up, colour,
                        radius * 0.8f, JujutsuMoteKind.Contact, 0);
                });
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        // A ground shockwave: the detonation itself, then, where there is
        // measured floor, three bands running outward over the terrain and
        // motes behind them.
        internal static void Quake(Vector3 centre, Color colour,
            float radius, float weight, bool mark)
        {
            // Shake and the detonation run before the rest check and outside the try block, so the
            // gameplay-facing burst is never skipped by a failure.
            JujutsuFxShake.Detonation(centre, radius);
            JujutsuImpact.Detonate(centre, colour, radius, weight, true, false);

            if (Resting())
            {
                return;
            }

            try
            {
                // The surface call runs only on the server.
                if (NetworkServer.active)
                {
                    JujutsuImpact.Surface(centre, Vector3.up, radius, true);
                }

                // The ground is sampled with radius plus 8 points, clamped to 12..28. Radius 2
                // gives 10, raised to 12; radius 6 gives 14; radius 30 is capped at 28.
                JujutsuGroundField field = JujutsuGroundField.Sample(
                    centre, radius,
                    Mathf.Clamp(Mathf.RoundToInt(radius) + 8, 12, 28), 3);

                // No floor, no ground bands.
                if (!field.HasFloor)
                {
                    return;
                }

                // Crest and body glow in Core and Edge tints; the dust is a dark smoke-textured
                // sheet and needs dark drawing.
                Piece crest = Shape("YujiQuakeCrest", centre, Quaternion.identity,
                    LayerTint(colour, JujutsuFxLayer.Core),
                    JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Core),
                    false, null, 0.62f);
                Piece body = Shape("YujiQuakeBody", centre, Quaternion.identity,
                    LayerTint(colour, JujutsuFxLayer.Edge),
                    JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Edge),
                    false, null, 0.62f);
                Piece dust = Shape("YujiQuakeShadow", centre, Quaternion.identity,
                    new Color(0.06f, 0.04f, 0.04f, 0.6f),
                    1f, true, JujutsuFxTextures.Smoke, 0.62f);
                // One GroundRing is shared by all three sheets and rewritten per frame, so its
                // Reach and Lift must be set before each Sheet that reads them.
                GroundRing follow = new GroundRing(field, centre);
                int salt = Seed(centre);

                Action<float> draw = delegate(float t)
                {
                    float spread = JujutsuEase.OutExpo(t);

                    // The front travels from 0.12 radius to the full radius while the band width
                    // narrows from 0.26 to 0.05 radius.
                    follow.Reach = radius * Mathf.Lerp(0.12f, 1f, spread);
                    follow.Lift = 0.14f;

                    float width = radius * Mathf.Lerp(0.26f, 0.05f,
                        JujutsuEase.OutCubic(spread));
                    float alpha = JujutsuEase.Snap(t, 0.12f);

                    // Crest leads, body follows under it, shadow dust
                    // trails behind the body.
                    Sheet(crest, follow.Reach - width * 0.50f,
                        follow.Reach + width * 0.25f,
                        salt, alpha, follow);
                    Sheet(body, follow.Reach - width * 1.60f,
                        follow.Reach + width * 0.60f,
                        salt + 3, alpha * 0.9f, follow);
                    // Lift is raised only for the dust, after the crest and body have been drawn
                    // at 0.14. The next frame sets it back to 0.14 first.
                    follow.Lift = 0.22f;
                    Sheet(dust, follow.Reach - width * 3.4f,
                        follow.Reach - width * 0.4f,
                        salt + 7, JujutsuEase.Snap(t, 0.4f) * 0.75f, follow);
                };

                draw(0f);

                JujutsuFxSequence.Run(0.62f).While(draw).At(0.14f, delegate
                {
                    // Three spark bursts sit 120 degrees apart on the ground at 0.55 radius. Each
                    // is aimed outward from the centre with 0.7 of upward tilt added after
                    // normalising.
                    for (int i = 0; i < 3; i++)
                    {
                        float angle = i * (2f * Mathf.PI / 3f);
                        Vector3 spot = field.PointAt(angle, radius * 0.55f, 0.10f);
                        Vector3 aim = (spot - centre).normalized + Vector3.up * 0.7f;

                        JujutsuMotes.Burst(spot, aim, colour,
                            radius * 0.4f, JujutsuMoteKind.Spark, 0);
                    }
                }).At(0.34f, delegate
                {
                    JujutsuMotes.Burst(centre, Vector3.up, colour,
                        radius * 0.5f, JujutsuMoteKind.Ash, 0);

                    // The scorch is left only when the caller asks for it with mark.
                    if (mark)
                    {
                        JujutsuFxScorch.Mark(centre, colour, radius * 0.7f,
                            16f, true);
                    }
                });
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        // The shockwave's warning: a ground rim that converges from the
        // declared reach on the centre over the window.
        internal static void QuakeTell(Vector3 centre, Color colour,
            float radius, float seconds)
        {
            if (Resting() || seconds <= 0.02f)
            {
                return;
            }

            try
            {
                // A coarser sample than the detonation, 16 points with a final argument of 2,
                // since the warning draws only one thin rim.
                JujutsuGroundField field = JujutsuGroundField.Sample(centre, radius, 16, 2);

                // Same rule as the detonation: no floor, no band.
                if (!field.HasFloor)
                {
                    return;
                }

                Piece rim = Shape("YujiQuakeTell", centre, Quaternion.identity,
                    LayerTint(colour, JujutsuFxLayer.Edge),
                    JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Edge),
                    false, null, seconds);
                GroundRing follow = new GroundRing(field, centre);
                // Adding 29 keeps the warning's ring noise from matching the detonation's at the
                // same centre.
                int salt = Seed(centre) + 29;

                Action<float> draw = delegate(float t)
                {
                    float infall = JujutsuEase.InCubic(t);
                    float strength = JujutsuEase.InQuad(t);

                    // The rim falls in from the full radius to 0.18 radius; its band is 0.08
                    // radius thick, for example 0.8 m at radius 10.
                    follow.Reach = radius * Mathf.Lerp(1f, 0.18f, infall);
                    follow.Lift = 0.12f;
                    Sheet(rim, follow.Reach - radius * 0.05f,
                        follow.Reach + radius * 0.03f, salt, strength * 0.9f, follow);
                };

                draw(0f);

                // The rim also has a timer of exactly the window, so it is gone when the window
                // ends even if the Then callback does not fire.
                JujutsuFxSequence.Run(seconds).While(draw).Then(delegate
                {
                    Sweep(rim);
                });

                // Six sparks fire immediately at the centre, independent of the ground sequence.
                JujutsuMotes.Burst(centre, Vector3.up, colour,
                    radius * 0.25f, JujutsuMoteKind.Spark, 6);
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        // A block on the body: shake, hitstop, light, and a lens that grows
        // and fades with a dark shell and haze riding it.
        internal static void Guard(CharacterBody body, Color colour)
        {
            if (Resting() || !body)
            {
                return;
            }

            try
            {
                // The centre and the radius both come from the body's own scale, so larger bodies
                // get a larger guard.
                Vector3 point = JujutsuFxScale.Core(body);
                float radius = JujutsuFxScale.Of(body, 1.8f);

                JujutsuFxShake.Tier(point, 0.42f);
                JujutsuFxHitStop.Hold(body, 0.06f, false);
                // The light's range is radius times 2.6 clamped to 3..24.
                JujutsuFxLights.Borrow(point,
                    Color.Lerp(colour, Color.white, 0.4f),
                    8f, Mathf.Clamp(radius * 2.6f, 3f, 24f), 0.12f);

                Piece shell = Shadow("YujiGuardShell", point, FlashVoid,
                    12f, 0.40f);
                Piece rim = Shape("YujiGuardRim", point, Quaternion.identity,
                    LayerTint(colour, JujutsuFxLayer.Core),
                    JujutsuFxMaterials.GlowFor(JujutsuFxLayer.Core),
                    false, null, 0.40f);
                Piece haze = Flare("YujiGuardHaze", point, colour,
                    JujutsuFxLayer.Haze, -40f, 0.40f);
                int salt = Seed(point);

                Action<float> draw = delegate(float t)
                {
                    float swell = JujutsuEase.OutBack(
                        JujutsuEase.Window(t, 0f, 0.45f), 0.5f);
                    float fade = JujutsuEase.Snap(t, 0.30f);
                    // reach overshoots slightly through OutBack and settles, growing from 0.35 to
                    // 1 radius over the first 45% of the run.
                    float reach = radius * Mathf.Lerp(0.35f, 1.0f, swell);

                    // The rim is 0.14 radius thick and sits a little inside reach: 0.09 inside and
                    // 0.05 outside. The shell and haze are scaled from the same reach.
                    Band(rim, reach - radius * 0.09f,
                        reach + radius * 0.05f, 48, salt, fade);

                    if (shell != null)
                    {
                        shell.Size(reach * 1.7f);
                        shell.Fade(fade * 0.85f);
                    }

                    if (haze != null)
                    {
                        haze.Size(reach * 2.1f);
                        haze.Fade(fade * 0.7f);
                    }
                };

                draw(0f);

                JujutsuFxSequence.Run(0.40f).While(draw).At(0.12f, delegate
                {
                    JujutsuMotes.Burst(point, Vector3.up, colour,
                        radius, JujutsuMoteKind.Ground, 16);
                });
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        // A dash trail following the caster; the caller may close it early.
        internal static Wake Streak(CharacterBody caster, Color colour,
            float width, float seconds)
        {
            // Returns null when resting, when the caster is missing, or when building throws, so
            // callers must check before calling Close.
            if (Resting() || !caster)
            {
                return null;
            }

            try
            {
                return Wake.Open(caster, colour, width, seconds);
            }
            catch (Exception exception)
            {
                Fail(exception);
                return null;
            }
        }

        // A held charge at a point, owned by the caller.
        internal static Knot Hold(Vector3 point, Color colour, float radius)
        {
            if (Resting())
            {
                return null;
            }

            try
            {
                // The returned knot belongs to the caller, who must eventually call CloseAndBurst
                // or destroy it; it has no timer of its own.
                return Knot.Open(point, colour, radius);
            }
            catch (Exception exception)
            {
                Fail(exception);
                return null;
            }
        }

        // A strike, and on the server a surface mark where asked.
        internal static void Lance(Vector3 point, Vector3 aim, Vector3 normal,
            Color colour, float radius, bool onSurface)
        {
            // No rest check and no try block, so the strike always plays. The surface mark needs
            // both the request and an active server.
            JujutsuImpact.Strike(point, aim, colour, radius, 0.18f, true, true);

            if (onSurface && NetworkServer.active)
            {
                JujutsuImpact.Surface(point, normal, radius, true);
            }
        }

        // A mark pixel: dark and opaque inside, light toward the rim.
        private static Color32 Marked(float inside, float rimmed)
        {
            // inside is the dark core amount; rimmed is raised to at least inside, so the alpha
            // never falls below the darkness.
            inside = Mathf.Clamp01(inside);
            rimmed = Mathf.Clamp01(Mathf.Max(inside, rimmed));
            // Grey runs from 255 when inside is 0 down to 8 when inside is 1. So (1, any) gives
            // (8,8,8,255), and (0, 0.4) gives a light pixel (255,255,255,102).
            byte grey = (byte)Mathf.RoundToInt(
                Mathf.Lerp(1f, 0.03f, inside) * 255f);
            return new Color32(grey, grey, grey,
                (byte)Mathf.RoundToInt(rimmed * 255f));
        }

        private static Texture2D dashMark;

        private static Texture2D DashMark
        {
            get
            {
                // Unity's object test also treats a destroyed texture as missing, so the texture
                // is rebuilt the next time it is read.
                return dashMark
                    ? dashMark
                    : dashMark = BuildDashMark();
            }
        }

        private static Texture2D BuildDashMark()
        {
            Texture2D mark = JujutsuFxTextures.Build("texYujiDashMark", 64,
                (u, v) =>
                {
                    // u and v are folded about the centre, so each dash is symmetric on both axes.
                    float sx = Mathf.Abs(u - 0.5f);
                    float sy = Mathf.Abs(v - 0.5f);

                    // Steep ramps give soft edges: the dash is full out to about 0.27 from the
                    // centre in u and 0.26 in v, and gone at 0.31 and 0.34.
                    float tips = Mathf.Clamp01((0.31f - sx) * 26f);
                    float band = Mathf.Clamp01((0.34f - sy) * 13f);

                    float inner = tips * band;
                    // The outer shape reaches a little further, to 0.338 and 0.43, and feeds
                    // Marked's rim, giving each dash a light halo around its dark body.
                    float outer = Mathf.Clamp01((0.338f - sx) * 26f)
                        * Mathf.Clamp01((0.43f - sy) * 13f);

                    return Marked(inner, outer);
                });
            // Repeat wrapping lets Advance tile the dash many times along the cut.
            mark.wrapMode = TextureWrapMode.Repeat;
            return mark;
        }

        private static Texture2D cutMark;

        private static Texture2D CutMark
        {
            get
            {
                return cutMark
                    ? cutMark
                    : cutMark = JujutsuFxTextures.Build("texYujiCutMark",
                        64, (u, v) =>
                        {
                            // A single horizontal line: dark within about 0.26 of the centre line
                            // and haloed out to 0.43, the same profile as the dash band.
                            float line = Mathf.Abs(v - 0.5f);
                            return Marked(
                                Mathf.Clamp01((0.34f - line) * 13f),
                                Mathf.Clamp01((0.43f - line) * 13f));
                        });
            }
        }

        // One blade of the scissors; the other half mirrors it.
        private static Texture2D scissorHalf;

        private static Texture2D ScissorHalf
        {
            get
            {
                // Built at 192 pixels, larger than the marks, because the blade outline has thin
                // parts.
                return scissorHalf
                    ? scissorHalf
                    : scissorHalf = JujutsuFxTextures.Build(
                        "texYujiScissorHalf", 192, ScissorPixel);
            }
        }

        // One pixel of the blade: a thinning stem, a ring around the pivot,
        // a tail segment and a handle loop.
        private static Color32 ScissorPixel(float u, float v)
        {
            // Maps the texture to -1..1 with the pivot at the centre, where the blades are rotated
            // in Half.
            float px = (u - 0.5f) * 2f;
            float py = (v - 0.5f) * 2f;

            // Body: thinning toward the point.
            float at = Mathf.InverseLerp(0.02f, 0.95f, px);
            float thin = Mathf.Lerp(0.185f, 0.026f, JujutsuEase.InQuad(at));

            // Each term is positive inside the stem and negative outside, so the minimum is a
            // signed inside distance for the tapering strip from x 0.02 to 0.95, between y -0.014
            // and thin.
            float stem = Mathf.Min(Mathf.Min(px - 0.02f, 0.95f - px),
                Mathf.Min(py + 0.014f, thin - py));

            // Pivot disc at the centre.
            float ring = 0.105f -
                Mathf.Sqrt(px * px + py * py);

            // Shank from the pivot toward the handle.
            float shank = 0.072f - Segment(px, py, 0f, 0f, -0.48f, -0.33f);

            // Handle loop.
            float loop = 0.068f -
                Mathf.Abs(Distance(px, py, -0.64f, -0.44f) - 0.215f);

            // The max of the signed terms joins the four shapes into one outline.
            float alpha = Mathf.Max(Mathf.Max(stem, ring),
                Mathf.Max(shank, loop));

            // Scaling by 58 makes the core saturate once a pixel is about 0.017 inside the shape.
            // The extra 0.016 extends a light rim just outside it: an edge pixel at alpha 0 gets
            // rim alpha 0.928, about 237.
            return Marked(alpha * 58f, (alpha + 0.016f) * 58f);
        }

        private static float Distance(float ax, float ay, float bx, float by)
        {
            float dx = ax - bx;
            float dy = ay - by;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        // Distance from a point to the closed segment a-b.
        private static float Segment(float px, float py, float ax, float ay,
            float bx, float by)
        {
            float ex = bx - ax;
            float ey = by - ay;
            // The floor keeps the division finite when both ends coincide; the result is then the
            // distance to that end.
            float len2 = Mathf.Max(1e-6f, ex * ex + ey * ey);
            // t is the clamped projection onto the segment. For example, point (1,1) against
            // (0,0)-(2,0) projects to t 0.5, and the distance is 1.
            float t = Mathf.Clamp01(((px - ax) * ex + (py - ay) * ey) / len2);
            return Distance(px, py, ax + ex * t, ay + ey * t);
        }

        // One blade quad with its own blended material.
        private static Piece Silhouette(string name, Texture2D texture)
        {
            if (JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Fragments, 1) < 1)
            {
                return null;
            }

            // Created at the origin with no timer: the blade is parented under a rig that is
            // destroyed after 0.62 s, and Under moves it onto that rig.
            GameObject item = JujutsuPrimitives.Quad(name, Vector3.zero, false);

            if (!item)
            {
                return null;
            }

            MeshRenderer renderer = item.GetComponent<MeshRenderer>();
            JujutsuFxMaterials.PrepareRenderer(renderer);
            Material material = JujutsuFxMaterials.CreateBlendedMaterial(
                name + "Material", SnipPaper, texture);

            if (!renderer || !material)
            {
                UnityEngine.Object.Destroy(item);
                return null;
            }

            renderer.sharedMaterial = material;
            JujutsuFxMaterials.Claim(item, material);
            JujutsuFxBudget.Register(item, JujutsuFxBudget.Kind.Fragments);

            return new Piece
            {
                Item = item,
                Material = material,
                Tint = SnipPaper,
                Glow = 1f
            };
        }

        // One cut line: the marks ahead of the blades, the seam behind
        // them, and the two blades on a shared rig.
        private sealed class Snip
        {
            /// <summary>
            /// Marks and Seam are mesh ribbons redrawn per frame; Upper and Lower are quads
            /// parented to Rig.
            /// </summary>
            internal Piece Marks;
            internal Piece Seam;
            internal Piece Upper;
            internal Piece Lower;
            internal Transform Rig;
            /// <summary>
            /// From is the start of the line, Run its unit direction, Face the lift axis, and Lead
            /// the offset of the stroke's window.
            /// </summary>
            internal Vector3 From;
            internal Vector3 Run;
            internal Vector3 Face;
            internal float Lead;
        }

        // Two scissor strokes cutting along two lines through the centre;
        // where dark geometry can't be drawn, a plain cut instead.
        internal static void Scissors(Vector3 centre, Vector3 facing,
            Vector3 first, Vector3 second, Color colour,
            float half, float thickness, float depth, float weight)
        {
            if (Resting())
            {
                return;
            }

            // Without dark drawing, the stroke falls back to a plain cut along the first line
            // only, over the full length of twice half.
            if (!JujutsuFxMaterials.CanDrawDark)
            {
                JujutsuImpact.Cut(centre - first * half, first, colour,
                    half * 2f, weight);
                return;
            }

            try
            {
                // The length is at least 0.6 and the thickness at least 0.2, so tiny inputs still
                // give visible strokes.
                float length = Mathf.Max(0.6f, half * 2f);
                thickness = Mathf.Max(0.2f, thickness);
                Vector3 up = Steady(facing);
                Vector3 aFirst = Steady(first);
                Vector3 aSecond = Steady(second);

                // A facing within about 5.7 degrees of vertical is replaced by a horizontal axis
                // at right angles to the first line.
                if (Mathf.Abs(Vector3.Dot(up, Vector3.up)) > 0.995f)
                {
                    up = Vector3.Cross(aFirst, Vector3.up);
                }

                // Both lines start half a length behind the centre and run through it; only the
                // second is delayed by SnipLead.
                Snip[] strokes = new Snip[]
                {
                    Cutline(centre - aFirst * half, aFirst, up, 0f),
                    Cutline(centre - aSecond * half, aSecond, up, SnipLead)
                };

                float blades = thickness * 0.95f;
                // These statics are read by the shared width funcs and are shared by every cut
                // being drawn, so each call sets them for all. With thickness 1 the marks are 0.17
                // wide and the seam widens from 0.12 to 0.19.
                snipMarkWidth = thickness * 0.17f;
                snipSeamTail = thickness * 0.12f;
                snipSeamHead = thickness * 0.19f;
                float travel = Mathf.Max(0f, depth);

                Action<float> draw = delegate(float t)
                {
                    for (int i = 0; i < strokes.Length; i++)
                    {
                        Advance(strokes[i], t, length, thickness, travel, blades);
                    }
                };

                draw(0f);

                // Ash motes along the cut at staggered times.
                JujutsuFxSequenceRunner run = JujutsuFxSequence.Run(SnipLife).While(draw);

                // The run check stops the loop when no runner was made. For i of -1, 0 and 1 the
                // bursts fire at 0.155, 0.31 and 0.465, at offsets of ±0.55 half along the first
                // line and ±0.32 depth along up.
                for (int i = -1; run && i <= 1; i++)
                {
                    Vector3 side = centre + aFirst * (half * 0.55f * i)
                        + up * (travel * 0.32f * i);

                    run.At(SnipSweep * (0.5f + i * 0.25f), delegate
                    {
                        JujutsuMotes.Burst(side, Vector3.up, Ink, thickness * 0.45f,
                            JujutsuMoteKind.Ash, 4);
                    });
                }

                // The shake runs once, straight away, along the first line.
                JujutsuFxShake.Directional(centre, aFirst, weight);
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        private static Snip Cutline(Vector3 from, Vector3 run, Vector3 face, float lead)
        {
            // Each stroke makes its own marks, seam and two blade quads; any of them may be null
            // under budget or capability limits.
            Snip stroke = new Snip
            {
                From = from,
                Run = run,
                Face = face,
                Lead = lead,
                Marks = Shape("YujiScissorsMarks", from, Quaternion.identity,
                    SnipPaper, 1f, true, DashMark, SnipLife),
                Seam = Shape("YujiScissorsSeam", from, Quaternion.identity,
                    SnipPaper, 1f, true, CutMark, SnipLife),
                Upper = Silhouette("YujiScissorsUpper", ScissorHalf),
                Lower = Silhouette("YujiScissorsLower", ScissorHalf)
            };

            // One rig carries both blades.
            if (stroke.Upper != null || stroke.Lower != null)
            {
                // The rig is made only when at least one blade exists. Its forward is face and its
                // up is face crossed with run, and its 0.62 s timer also removes the blades
                // parented under it.
                GameObject rigItem = new GameObject("YujiScissors");
                rigItem.transform.SetPositionAndRotation(from,
                    Quaternion.LookRotation(face, Vector3.Cross(face, run)));
                UnityEngine.Object.Destroy(rigItem, SnipLife);
                stroke.Rig = rigItem.transform;

                if (stroke.Upper != null)
                {
                    stroke.Upper.Under(stroke.Rig);
                }

                if (stroke.Lower != null)
                {
                    stroke.Lower.Under(stroke.Rig);
                }
            }

            return stroke;
        }

        private static void Advance(Snip snip, float t, float length,
            float thickness, float depth, float blades)
        {
            if (snip == null)
            {
                return;
            }

            // The stroke moves within Lead..Lead+0.62 and settles after that; for the second
            // stroke that is 0.11..0.73, then 0.73..1.
            float open = snip.Lead;
            float close = snip.Lead + SnipSweep;
            float moving = JujutsuEase.InOut(JujutsuEase.Window(t, open, close));
            float settle = JujutsuEase.Window(t, close, 1f);
            float fade = JujutsuEase.Snap(t, close);

            // done is the metres already cut and left the metres still ahead. For example, length
            // 3 with moving 0.4 gives 1.2 done and 1.8 left.
            float done = length * moving;
            float left = length - done;

            // The whole stroke rises along Face from -0.5 to +0.5 depth while cutting, then
            // another 0.12 depth while settling.
            Vector3 lift = snip.Face * (Mathf.Lerp(-0.5f, 0.5f, moving) * depth
                + depth * 0.12f * settle);

            if (snip.Marks != null)
            {
                // The marks cover what is still to be cut.
                if (snip.Marks.Item)
                {
                    snip.Marks.Item.transform.position = snip.From + lift;
                }

                // The marks span done..length, so they shrink from the start as the blades pass.
                // The tiling repeats left over SnipPitch times, offset by done over SnipPitch.
                if (left > SnipStub)
                {
                    Line(snip.Marks, snip.Run, snip.Face,
                        done, length, 2, 0f,
                        SnipMarkWidthOf, SnipMarkShadeOf, SnipMarkShadeOf);
                    snip.Marks.Fade(fade);
                    JujutsuFxTextures.Tile(snip.Marks.Material,
                        new Vector2(left / SnipPitch, 1f),
                        new Vector2(done / SnipPitch, 0f));
                }
                else
                {
                    snip.Marks.Fade(0f);
                }
            }

            if (snip.Seam != null)
            {
                // The seam covers what has been cut.
                if (snip.Seam.Item)
                {
                    snip.Seam.Item.transform.position = snip.From + lift;
                }

                if (done > SnipStub)
                {
                    // The seam spans 0..done with 10 segments and a small sideways waver of 0.02
                    // thickness, while the marks need only 2 segments.
                    Line(snip.Seam, snip.Run, snip.Face,
                        0f, done, 10, thickness * 0.02f,
                        SnipSeamWidthOf, SnipMarkShadeOf, SnipMarkShadeOf);
                    snip.Seam.Fade(fade);
                }
                else
                {
                    snip.Seam.Fade(0f);
                }
            }

            if (snip.Rig)
            {
                // The rig rides at the cut front and keeps going 7% of the length past the end
                // while settling.
                snip.Rig.position = snip.From + lift + snip.Run
                    * (done + length * 0.07f * settle);
            }

            // The blades open and shut as they travel.
            float opening = Mathf.Abs(Mathf.Cos(moving * Mathf.PI * SnipCount));
            float gap = Mathf.Lerp(SnipShut, SnipOpen, opening);
            float shut = 1f - JujutsuEase.InQuad(settle);

            Half(snip.Upper, gap, blades, 1f, shut);
            // The lower blade turns the other way and is flipped in y by the -1 mirror, so the
            // single blade texture serves as both halves.
            Half(snip.Lower, -gap, blades, -1f, shut);
        }

        // A ribbon along the run from near to far, with an optional waver.
        private static void Line(Piece piece, Vector3 run, Vector3 face,
            float near, float far, int points, float waver,
            Func<float, float> width, Func<float, Color> edge,
            Func<float, Color> spine)
        {
            if (piece == null || !piece.Mesh)
            {
                return;
            }

            // side lies across the ribbon, at right angles to both run and face; the waver pushes
            // points along it.
            Vector3 side = Vector3.Cross(run, face).normalized;

            // snipPath is a shared buffer that is cleared on each call; Ribbon reads it before any
            // other Line call can refill it.
            snipPath.Clear();
            for (int i = 0; i <= points; i++)
            {
                // points + 1 vertices are evenly spaced from near to far; with 2 points they fall
                // at near, the midpoint and far.
                float k = (float)i / points;
                float travel = Mathf.Lerp(near, far, k);

                snipPath.Add(run * travel + side * (Mathf.Sin(travel * 2.7f) * waver));
            }

            JujutsuFxMesh.Ribbon(piece.Mesh, snipPath, face, width, edge, spine);
        }

        private static void Half(Piece piece, float degrees, float size,
            float mirror, float alpha)
        {
            if (piece == null || !piece.Item)
            {
                return;
            }

            Transform blade = piece.Item.transform;
            // Rotates about the quad's local z, which lies along the rig's forward, the face axis.
            blade.localRotation = Quaternion.Euler(0f, 0f, degrees);
            blade.localScale = new Vector3(size, size * mirror, size);
            piece.Fade(alpha);
        }

        // A ring band whose height follows the sampled ground.
        private static void Sheet(Piece piece, float inner, float outer,
            int seed, float alpha, GroundRing follow)
        {
            if (piece == null || !piece.Mesh)
            {
                return;
            }

            // Same band profile as Band, but with a fixed 48 segments. Follow's Height lifts each
            // vertex to the ground at the current Reach and Lift.
            JujutsuFxMesh.Ring(piece.Mesh, Mathf.Max(0.01f, inner),
                Mathf.Max(0.02f, outer), Clear, Solid, Clear,
                48, 0.34f, seed, follow.Height);
            piece.Fade(alpha);
        }

        private static void Sweep(Piece piece)
        {
            // Unity's object test skips pieces that their timers have already destroyed.
            if (piece != null && piece.Item)
            {
                UnityEngine.Object.Destroy(piece.Item);
            }
        }

        // 1 within ScreenFull of the camera, easing to 0 at ScreenNone.
        private static float Nearness(Vector3 point)
        {
            Camera camera = Camera.main;

            if (!camera)
            {
                return 0f;
            }

            float distance = Vector3.Distance(camera.transform.position, point);

            // The negated test also sends a NaN distance to 0.
            if (!(distance < ScreenNone))
            {
                return 0f;
            }

            if (distance <= ScreenFull)
            {
                return 1f;
            }

            return 1f - JujutsuEase.InOut((distance - ScreenFull) / (ScreenNone - ScreenFull));
        }

        // A normalized direction, or up when the input is degenerate.
        private static Vector3 Steady(Vector3 aim)
        {
            float sqrLength = aim.sqrMagnitude;

            // The negated bounds send NaN, near-zero and overflowing lengths alike to straight up.
            if (!(sqrLength > 1e-6f) || !(sqrLength < 1e12f))
            {
                return Vector3.up;
            }

            return aim.normalized;
        }

        private static int Seed(Vector3 point)
        {
            // Each axis is rounded to centimetres, so points within the same centimetre share a
            // seed. For example, (0.01,0,0) gives 73856093. Larger products wrap silently in the
            // default unchecked context.
            return Mathf.RoundToInt(point.x * 100f) * 73856093
                ^ Mathf.RoundToInt(point.y * 100f) * 19349663
                ^ Mathf.RoundToInt(point.z * 100f) * 83492791;
        }

        private static bool Resting()
        {
            // Time.time is game time, so the rest period runs on game time.
            return Time.time < restingUntil;
        }

        // Logs the first failure once and pauses the effects for a while.
        private static void Fail(Exception exception)
        {
            // The rest window is renewed on every failure, even after the first one has been
            // logged.
            restingUntil = Time.time + FailureRest;

            if (failureLogged)
            {
                return;
            }

            failureLogged = true;

            ManualLogSource log = GojoSatoruMod.Plugin.Log;

            // The plugin's log may not be set; the warning is then dropped, and the failure still
            // counts as logged.
            if (log != null)
            {
                log.LogWarning("Yuji's effects failed and are resting for "
                    + FailureRest + " seconds at a time; gameplay is unaffected: "
                    + exception);
            }
        }

        /// <summary>
        /// FlashVoid is a near-black, almost opaque violet; it is shared by the dark pieces of
        /// several effects.
        /// </summary>
        internal static readonly Color FlashVoid = new Color(0.015f, 0f, 0.02f, 0.94f);
        internal static readonly Color FlashEdge = new Color(0.95f, 0.1f, 0.16f, 1f);
        internal static readonly Color FlashCore = new Color(1f, 0.88f, 0.84f, 1f);

        // Edge, middle and edge colours of every ring band.
        private static readonly Color Clear = new Color(1f, 1f, 1f, 0f);
        /// <summary>
        /// Transparent and opaque white carry only alpha, so each band's colour comes from its
        /// material tint.
        /// </summary>
        private static readonly Color Solid = new Color(1f, 1f, 1f, 1f);

        internal static readonly Color Ink = new Color(0.05f, 0.032f, 0.038f, 0.97f);

        private static readonly Color SnipPaper = new Color(1f, 0.97f, 0.95f, 0.97f);

        /// <summary>
        /// The capacity of 16 covers the seam's 11 points without growing the list.
        /// </summary>
        private static readonly List<Vector3> snipPath = new List<Vector3>(16);

        // Mark width and the seam's two ends, set where the scissors are
        // drawn and read by the shared funcs.
        private static float snipMarkWidth = 0.3f;

        private static float snipSeamTail = 0.1f;

        private static float snipSeamHead = 0.6f;

        /// <summary>
        /// The width and shade funcs are made once and read the statics, so the ribbon calls
        /// allocate no new delegates per frame.
        /// </summary>
        private static readonly Func<float, float> SnipMarkWidthOf =
            delegate(float t) { return snipMarkWidth; };

        private static readonly Func<float, Color> SnipMarkShadeOf =
            delegate(float t) { return Solid; };

        private static readonly Func<float, float> SnipSeamWidthOf =
            delegate(float t) { return Mathf.Lerp(snipSeamTail, snipSeamHead,
                Mathf.Clamp01(t)); };

        private sealed class Piece
        {
            internal GameObject Item;
            internal Mesh Mesh;
            internal Material Material;
            /// <summary>
            /// Tint and Glow are kept so that Fade can re-apply the full envelope with a new alpha
            /// alone.
            /// </summary>
            internal Color Tint;

            internal float Glow;

            internal void Fade(float alpha)
            {
                if (!Material)
                {
                    return;
                }

                // A missing material makes fading a no-op, so draw code need not check for
                // destroyed pieces.
                JujutsuFxMaterials.SetEnvelope(Material, Tint, alpha, Glow);
            }

            internal void Size(float metres)
            {
                if (!Item)
                {
                    return;
                }

                // The floor of 0.0001 avoids a zero scale.
                Item.transform.localScale = Vector3.one * Mathf.Max(0.0001f, metres);
            }

            internal void Under(Transform parent)
            {
                if (!Item || !parent)
                {
                    return;
                }

                // Parenting without keeping the world position, plus the reset to zero, centres
                // the piece on its parent whatever its previous position.
                Item.transform.SetParent(parent, false);
                Item.transform.localPosition = Vector3.zero;
            }
        }

        // A disposable mesh is destroyed with its effect object.
        private sealed class MeshKeeper : MonoBehaviour
        {
            private Mesh mesh;

            internal void Own(Mesh owned)
            {
                mesh = owned;
            }

            /// <summary>
            /// A runtime mesh is not destroyed along with its GameObject, so this hook releases it
            /// when the effect object goes.
            /// </summary>
            private void OnDestroy()
            {
                if (mesh)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
            }
        }

        // Ground heights around the centre at the current reach and lift.
        private sealed class GroundRing
        {
            private readonly JujutsuGroundField field;
            private readonly Vector3 centre;

            internal float Reach;

            internal float Lift;

            /// <summary>
            /// Bound once to Sample, so a single delegate is passed each frame and reads Reach and
            /// Lift as they are when it is called.
            /// </summary>
            internal Func<float, float> Height { get; }

            internal GroundRing(JujutsuGroundField sampled, Vector3 around)
            {
                field = sampled;
                centre = around;
                Height = Sample;
            }

            private float Sample(float angle)
            {
                // Heights are relative to the centre's y, which suits a ring mesh placed at the
                // centre; with no field the ring lies flat.
                return field == null
                    ? 0f
                    : field.PointAt(angle, Reach, Lift).y - centre.y;
            }
        }

        // Three trails and attached motes following the caster until the
        // time runs out or it is closed, then dimming out.
        internal sealed class Wake : MonoBehaviour
        {
            private CharacterBody body;
            private Material[] materials;
            private Color[] tints;
            private float[] glows;
            private ParticleSystem embers;

            /// <summary>
            /// until is when the trail closes by itself, drain the fade length after closing, and
            /// closedAt when Close ran.
            /// </summary>
            private float until;
            private float drain;
            private float closedAt;
            private bool closed;

            internal static Wake Open(CharacterBody caster, Color colour,
                float width, float seconds)
            {
                GameObject item = new GameObject("YujiWake");
                item.transform.position = caster.corePosition;

                Wake wake = item.AddComponent<Wake>();
                wake.body = caster;
                // Even a zero or negative duration gets 0.05 s before the trail closes.
                wake.until = Time.time + Mathf.Max(0.05f, seconds);
                wake.materials = new Material[3];
                wake.tints = new Color[3];
                wake.glows = new float[3];

                // Shorter and thinner trails for the inner layers, longer and wider for the haze.
                // A width of 1 gives trails of 0.34, 0.70 and 1.25 m.
                float[] times = new float[] { 0.14f, 0.20f, 0.30f };
                float[] widths = new float[] { 0.34f, 0.70f, 1.25f };

                for (int i = 0; i < 3; i++)
                {
                    // One trail per layer.
                    GameObject line = new GameObject("YujiWakeLayer" + i);
                    line.transform.SetParent(item.transform, false);

                    TrailRenderer trail = line.AddComponent<TrailRenderer>();
                    JujutsuFxMaterials.PrepareRenderer(trail);
                    // The index is cast straight to the layer, so trail i takes the layer numbered
                    // i.
                    JujutsuFxLayer which = (JujutsuFxLayer)i;
                    Color tint = YujiFx.LayerTint(colour, which);
                    float glow = JujutsuFxMaterials.GlowFor(which);
                    Material material = JujutsuFxMaterials.CreateLineMaterial(
                        "matYujiWake" + which, tint, glow, JujutsuFxTextures.Streak);
                    trail.sharedMaterial = material;

                    // A failed material is left unclaimed, and Dim skips it.
                    if (material)
                    {
                        JujutsuFxMaterials.Claim(line, material);
                    }

                    trail.time = times[i];
                    trail.minVertexDistance = 0.12f;
                    trail.numCornerVertices = 2;
                    trail.numCapVertices = 3;
                    // The trail must not destroy itself when it runs out of points; its object is
                    // destroyed by Close's timer instead.
                    trail.autodestruct = false;
                    trail.textureMode = LineTextureMode.Stretch;
                    trail.alignment = LineAlignment.View;
                    trail.widthMultiplier = width * widths[i];
                    trail.widthCurve = JujutsuEase.Curve(delegate(float k)
                    {
                        return 1f - JujutsuEase.InCubic(k);
                    }, 8);

                    // The vertex colours stay white, so only the material tints the trail; alpha
                    // falls from 1 at the head to 0.6 at 0.4 of the length, and to 0 at the tail.
                    Gradient fade = new Gradient();
                    fade.SetKeys(
                        new GradientColorKey[]
                        {
                            new GradientColorKey(Color.white, 0f),
                            new GradientColorKey(Color.white, 1f)
                        },
                        new GradientAlphaKey[]
                        {
                            new GradientAlphaKey(1f, 0f),
                            new GradientAlphaKey(0.6f, 0.4f),
                            new GradientAlphaKey(0f, 1f)
                        });
                    trail.colorGradient = fade;

                    wake.materials[i] = material;
                    wake.tints[i] = tint;
                    wake.glows[i] = glow;

                    // The drain lasts as long as the longest trail.
                    wake.drain = Mathf.Max(wake.drain, times[i]);
                }

                // The motes travel with the wake object, which LateUpdate moves to the caster's
                // core each frame.
                wake.embers = JujutsuMotes.Attach(item.transform, colour,
                    Mathf.Max(0.4f, width * 2f), JujutsuMoteKind.Contact);

                return wake;
            }

            internal void Close()
            {
                // Close may be called by the caller and by LateUpdate; only the first call has any
                // effect.
                if (closed)
                {
                    return;
                }

                closed = true;
                closedAt = Time.time;

                // Emission stops; the object outlives the last trail point
                // by a breath.
                JujutsuMotes.Stop(embers);
                embers = null;

                // With the longest trail at 0.30 s, the object goes 0.45 s after closing, once the
                // last trail point has expired.
                UnityEngine.Object.Destroy(gameObject, drain + 0.15f);
            }

            private void LateUpdate()
            {
                if (closed)
                {
                    Dim();
                    return;
                }

                // A lost caster or an expired time closes the wake. After closing, the object no
                // longer moves, so the trails drain in place.
                if (!body || Time.time >= until)
                {
                    Close();
                    return;
                }

                transform.position = body.corePosition;
            }

            // One shared fade over the drain for every trail.
            private void Dim()
            {
                if (materials == null)
                {
                    return;
                }

                // fade goes from 1 to 0 over drain seconds after closing, with drain floored at
                // 0.05 s to keep the division finite.
                float fade = 1f - JujutsuEase.InQuad(
                    Mathf.Clamp01((Time.time - closedAt)
                        / Mathf.Max(0.05f, drain)));

                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i])
                    {
                        JujutsuFxMaterials.SetEnvelope(materials[i],
                            tints[i], fade, glows[i]);
                    }
                }
            }

            private void OnDestroy()
            {
                // Stops the motes again in case the object is destroyed without Close having run.
                JujutsuMotes.Stop(embers);
                embers = null;
            }
        }

        // A held charge: core, body and haze flares with attached motes,
        // moved and resized by the caller, punched on Snap and burst on
        // release.
        internal sealed class Knot : MonoBehaviour
        {
            private Piece core;
            private Piece body;
            private Piece haze;
            private ParticleSystem embers;

            private float radius;
            /// <summary>
            /// An old time stamp leaves the punch term at its resting value until Snap is first
            /// called.
            /// </summary>
            private float snappedAt = -999f;

            internal static Knot Open(Vector3 point, Color colour, float startRadius)
            {
                GameObject item = new GameObject("YujiHeldKnot");
                item.transform.position = point;

                Knot knot = item.AddComponent<Knot>();
                // The radius is floored at 0.02, both here and in SetRadius.
                knot.radius = Mathf.Max(0.02f, startRadius);

                // All three flares have life 0 and are parented under the knot, so they last
                // exactly as long as the knot object.
                knot.haze = Flare("YujiKnotHaze", point, colour,
                    JujutsuFxLayer.Haze, -35f, 0f);
                knot.body = Flare("YujiKnotBody", point, colour,
                    JujutsuFxLayer.Edge, 70f, 0f);
                knot.core = Flare("YujiKnotCore", point, colour,
                    JujutsuFxLayer.Core, -190f, 0f);

                if (knot.haze != null)
                {
                    knot.haze.Under(item.transform);
                }

                if (knot.body != null)
                {
                    knot.body.Under(item.transform);
                }

                if (knot.core != null)
                {
                    knot.core.Under(item.transform);
                }

                knot.embers = JujutsuMotes.Attach(item.transform, colour,
                    Mathf.Max(0.3f, startRadius * 2f), JujutsuMoteKind.Contact);

                return knot;
            }

            internal void Move(Vector3 point)
            {
                transform.position = point;
            }

            internal void SetRadius(float metres)
            {
                radius = Mathf.Max(0.02f, metres);
            }

            internal void Snap()
            {
                snappedAt = Time.time;
            }

            // Release: a burst of motes and an ignition at the charge, then
            // the charge ends.
            internal void CloseAndBurst(Vector3 aim, Color colour)
            {
                // The motes are stopped before the burst so the attached emitter adds nothing
                // more.
                JujutsuMotes.Stop(embers);
                embers = null;

                JujutsuMotes.Burst(transform.position, aim, colour,
                    Mathf.Max(0.3f, radius * 4f), JujutsuMoteKind.Ground, 14);
                // The ignition is five times the held radius and lasts 0.22 s; for example, a
                // radius of 0.1 gives a radius 0.5 ignition and a 0.4 mote burst.
                Ignite(transform.position, colour, radius * 5f, 0.22f);
                // Destroying the knot also removes its child flares.
                UnityEngine.Object.Destroy(gameObject);
            }

            private void LateUpdate()
            {
                float flicker = JujutsuEase.FlickerScaled(
                    Time.time, 0.7f, 14f);

                // A short punch in size after Snap.
                float punch = 1f + 2.2f * JujutsuEase.Snap(
                    Mathf.Clamp01((Time.time - snappedAt) / 0.16f), 0.1f);

                if (core != null)
                {
                    core.Size(radius * 1.5f * punch);
                    core.Fade(flicker);
                }

                if (body != null)
                {
                    body.Size(radius * 2.6f * punch);
                    body.Fade(flicker * 0.9f);
                }

                if (haze != null)
                {
                    haze.Size(radius * 4.4f * punch);
                    // The haze alpha moves against the flicker: when the core brightens the haze
                    // dims. A flicker of 1 gives 0.385, and 0.5 gives 0.66.
                    haze.Fade((1.7f - flicker) * 0.55f);
                }
            }

            private void OnDestroy()
            {
                JujutsuMotes.Stop(embers);
                embers = null;
            }
        }
    }
}
