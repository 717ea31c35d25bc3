/*
 * Builds the character's skill icons as procedural flat symbols, loads a portrait and voice clips,
 * and plays those clips under a shared cooldown. Initialize passes each icon name to
 * GojoAssets.LoadIcon along with a lambda that calls Draw. Draw fills a 128×128 texture by mapping
 * every pixel into a -1..1 (u, v) square and asking Sample, with its small geometry helpers, which
 * colour that point gets for the chosen Shape. LoadVoices is an iterator that yields after each
 * clip, so when run as a coroutine the decoding is spread one clip per frame. TryPlayVoice and
 * PlayFlashVoice share one timestamp, so either playing blocks both for nine real seconds, while
 * PlayLowHealthVoice bypasses it.
 */
using System.Collections;
using GojoSatoruMod.Components;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    /// <summary>Yuji's own sprites, drawn as flat one-colour symbols, plus his portrait and voice lines.</summary>
    internal static class YujiAssets
    {
        /// <summary>
        /// Side length in pixels. Draw maps pixel centres into -1..1, so with 128, pixel 0 sits at
        /// u = 0.5/128·2−1 ≈ −0.992.
        /// </summary>
        const int Size = 128;
        /// <summary>
        /// Every pixel inside the square frame that no stroke of the shape covers is painted this
        /// colour.
        /// </summary>
        static readonly Color Backing = new Color(0.1f, 0.03f, 0.03f, 1f);
        internal static readonly Color Ink = new Color(0.95f, 0.42f, 0.32f, 1f);
        static readonly Color Flash = new Color(0.9f, 0.08f, 0.14f, 1f);
        internal static readonly Color Cursed = new Color(0.34f, 0.7f, 0.97f, 1f);     // Gojo's blue
        internal static readonly Color BloodCore = new Color(1f, 0.72f, 0.7f, 1f);
        internal static readonly Color Blood = new Color(0.70f, 0.05f, 0.09f, 1f);
        internal static readonly Color BloodEdge = new Color(0.24f, 0.01f, 0.03f, 0.92f);
        internal static readonly Color BloodJetCore = new Color(1f, 0.42f, 0.38f, 1f);
        internal static readonly Color BloodJet = new Color(0.52f, 0.02f, 0.05f, 1f);
        internal static readonly Color BloodJetHaze = new Color(0.16f, 0f, 0.02f, 0.34f);
        /// <summary>
        /// Each icon stays null until Initialize runs, and is set only there.
        /// </summary>
        internal static Sprite DivergentIcon { get; private set; }
        internal static Sprite KickIcon { get; private set; }
        internal static Sprite RushIcon { get; private set; }
        internal static Sprite FlashIcon { get; private set; }
        internal static Sprite PassiveIcon { get; private set; }
        internal static Sprite BloodIcon { get; private set; }
        internal static Sprite SoulIcon { get; private set; }
        internal static Sprite ScissorsIcon { get; private set; }
        internal static Sprite StanceSukunaIcon { get; private set; }
        internal static Sprite StanceYujiIcon { get; private set; }
        internal static Sprite LeapIcon { get; private set; }
        internal static Sprite FlowIcon { get; private set; }
        internal static Sprite ImpactIcon { get; private set; }
        /// <summary>
        /// Set by LoadVoices as it gets to each clip; null before then.
        /// </summary>
        internal static GojoAssets.DecodedAttackSound DomainVoice { get; private set; }
        internal static GojoAssets.DecodedAttackSound DomainTheme { get; private set; }
        internal static Sprite DomainIcon { get; private set; }
        internal static Texture2D Portrait { get; private set; }

        /// <summary>
        /// Must run before YujiBuffs.Register, which reads FlowIcon. Called after it, the buffs
        /// would get a null icon.
        /// </summary>
        internal static void Initialize()
        {
            DivergentIcon = GojoAssets.LoadIcon("yuji-divergent", () => Draw("texYujiDivergent", Shape.TwoRings, Ink));
            KickIcon = GojoAssets.LoadIcon("yuji-kick", () => Draw("texYujiKick", Shape.ArrowUp, Ink));
            RushIcon = GojoAssets.LoadIcon("yuji-rush", () => Draw("texYujiRush", Shape.ArrowAcross, Ink));
            FlashIcon = GojoAssets.LoadIcon("yuji-flash", () => Draw("texYujiFlash", Shape.Split, Flash));
            PassiveIcon = GojoAssets.LoadIcon("yuji-passive", () => Draw("texYujiPassive", Shape.Vessel, Flash));
            BloodIcon = GojoAssets.LoadIcon("yuji-blood", () => Draw("texYujiBlood", Shape.Lance, Blood));
            SoulIcon = GojoAssets.LoadIcon("yuji-soul", () => Draw("texYujiSoul", Shape.Inner, Ink));
            ScissorsIcon = GojoAssets.LoadIcon("yuji-scissors", () => Draw("texYujiScissors", Shape.Scissors, Ink));
            LeapIcon = GojoAssets.LoadIcon("yuji-leap", () => Draw("texYujiLeap", Shape.ArrowUp, Ink));
            FlowIcon = GojoAssets.LoadIcon("yuji-flow", () => Draw("texYujiFlow", Shape.ArrowUp, Cursed));    // the same up-arrow as Leaping Strike, in Gojo's colour
            ImpactIcon = GojoAssets.LoadIcon("yuji-impact", () => Draw("texYujiImpact", Shape.TwoRings, Ink)); // the same double ring as Divergent Fist
            DomainIcon = GojoAssets.LoadIcon("yuji-domain", () => Draw("texYujiDomain", Shape.Vessel, Ink));
            StanceSukunaIcon = GojoAssets.LoadIcon("yuji-stance-sukuna", () => Draw("texYujiStanceSukuna", Shape.Lance, Blood));
            StanceYujiIcon = GojoAssets.LoadIcon("yuji-stance-yuji", () => Draw("texYujiStanceYuji", Shape.TwoRings, Ink));
            // The test uses Unity's object truthiness, so a failed or destroyed load skips
            // preparation instead of passing it on.
            Portrait = GojoAssets.LoadPersistentTexture("ui/yuji-portrait.png", "texYujiPortrait");
            if (Portrait) GojoAssets.PreparePersistentTexture(Portrait);
        }
        internal static GojoAssets.DecodedAttackSound SpawnVoice { get; private set; }
        internal static GojoAssets.DecodedAttackSound LowHealthVoice { get; private set; }
        internal static GojoAssets.DecodedAttackSound[] VoiceLines { get; private set; }

        /// <summary>
        /// Each yield return null hands control back for a frame, so one clip is decoded per step
        /// rather than all at once.
        /// </summary>
        internal static IEnumerator LoadVoices()
        {
            string[] files = { "yuji-flash1.mp3", "yuji-flash2.mp3", "yuji-flash3.mp3", "yuji-flash4.mp3" };
            // Filled in a local array and published only after the loop. PlayFlashVoice therefore
            // sees either null or the whole set, never a half-filled array; single entries may
            // still be null, and it checks for that.
            var loaded = new GojoAssets.DecodedAttackSound[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                loaded[i] = GojoAssets.LoadSound(files[i], 1f, "Yuji", 0f);
                yield return null;
            }
            flashVoices = loaded;
            SpawnVoice = GojoAssets.LoadSound("yuji-spawn.mp3", 1f, "Yuji", 0f);
            yield return null;
            DomainVoice = GojoAssets.LoadSound("yuji-domain.mp3", 1f, "Yuji", 0f);
            yield return null;
            // This is the only clip loaded with 90 as the last argument rather than 0.
            DomainTheme = GojoAssets.LoadSound("yuji-domain-theme.mp3", 1f, "Yuji", 90f);
            yield return null;
            LowHealthVoice = GojoAssets.LoadSound("yuji-low-health.mp3", 1f, "Yuji", 0f);
            yield return null;
            string[] chatter = { "yuji-voice2.mp3", "spirits-spirits.mp3", "i-will-kill-you.mp3", "yuji-voice3.mp3", "yuji-voice4.mp3", "yuji-voice5.mp3", "yuji-voice6.mp3", "yuji-voice7.mp3" };
            var lines = new GojoAssets.DecodedAttackSound[chatter.Length];
            for (int i = 0; i < chatter.Length; i++)
            {
                lines[i] = GojoAssets.LoadSound(chatter[i], 1f, "Yuji", 0f);
                yield return null;
            }
            // Until this assignment TryPlayVoice returns at its first check, so chatter is silent
            // for the whole load.
            VoiceLines = lines;
        }

        /// <summary>
        /// The cooldown is tested before the random roll, so no roll happens while it runs. The
        /// roll passes when Random.value ≤ clamp(chance): a chance of 0.25 plays about one call in
        /// four, and 1 or more always passes.
        /// </summary>
        internal static void TryPlayVoice(Vector3 position, float chance)
        {
            if (VoiceLines == null || VoiceLines.Length == 0) return;
            if (Time.realtimeSinceStartup < nextVoiceAllowedTime) return;                  // the lines do not repeat every time a cast goes out
            if (Random.value > Mathf.Clamp01(chance)) return;
            // A null pick leaves the cooldown untouched, so the next call may try again at once.
            var sound = GojoAssets.PickVoice(VoiceLines);
            if (sound == null) return;
            GojoAssets.PlayAttackSound(sound, position, VoiceVolume, 0f, "Yuji", true, false);
            // The cooldown restarts only when a clip actually plays; for example, a line at 30 s
            // real time blocks both voice methods until 39 s.
            nextVoiceAllowedTime = Time.realtimeSinceStartup + VoiceInterval;
        }

        /// <summary>
        /// No cooldown check or update here, so this clip can overlap or follow any other line, and
        /// it does not delay them.
        /// </summary>
        internal static void PlayLowHealthVoice(Vector3 position)
        {
            if (LowHealthVoice == null) return;
            GojoAssets.PlayAttackSound(LowHealthVoice, position, VoiceVolume, 0f, "Yuji", true, false);
        }

        /// <summary>
        /// Written only by LoadVoices, once all four clips are loaded.
        /// </summary>
        static GojoAssets.DecodedAttackSound[] flashVoices;

        /// <summary>
        /// Unlike TryPlayVoice there is no chance roll. It plays whenever the shared cooldown has
        /// passed, and it restarts that same cooldown.
        /// </summary>
        internal static void PlayFlashVoice(Vector3 position)
        {
            if (flashVoices == null || flashVoices.Length == 0) return;
            if (Time.realtimeSinceStartup < nextVoiceAllowedTime) return;
            // The integer Random.Range excludes its upper bound, so with four clips the index is
            // 0..3.
            var sound = flashVoices[Random.Range(0, flashVoices.Length)];
            if (sound == null) return;
            GojoAssets.PlayAttackSound(sound, position, VoiceVolume, 0f, "Yuji", true, false);
            nextVoiceAllowedTime = Time.realtimeSinceStartup + VoiceInterval;
        }

        /// <summary>
        /// Measured against Time.realtimeSinceStartup, which ignores timeScale, so the nine seconds
        /// are real seconds even while the game is slowed or paused.
        /// </summary>
        const float VoiceInterval = 9f;
        /// <summary>
        /// Starts at 0, so the first line after startup is never held back.
        /// </summary>
        static float nextVoiceAllowedTime;
        const float VoiceVolume = 1f;

        enum Shape { TwoRings, ArrowUp, ArrowAcross, Split, Vessel, Lance, Inner, Cut, Scissors }

        /// <summary>Draw one symbol, sampling the shape once per pixel.</summary>
        static Sprite Draw(string name, Shape shape, Color ink)
        {
            // Clamp wrapping keeps edge pixels from bleeding across when sampled; the false
            // argument means no mipmaps are generated.
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
            // Row-major with y = 0 as the bottom row, which is the layout SetPixels expects, so v
            // grows upward on screen.
            var pixels = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float u = (x + 0.5f) / Size * 2f - 1f;   // -1..1, across the icon
                    float v = (y + 0.5f) / Size * 2f - 1f;   // -1..1, up the icon
                    pixels[y * Size + x] = Sample(shape, u, v, ink);
                }
            texture.SetPixels(pixels);
            // Apply uploads the written pixels; without it the sprite would not show them.
            texture.Apply();
            // Pivot at the centre; at 100 pixels per unit a 128-pixel icon is 1.28 units across.
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "sprite" + name;
            GojoAssets.PreparePersistentSprite(sprite);
            return sprite;
        }

        /// <summary>
        /// The 0.94 limit leaves a transparent border: u &gt; 0.94 means (x+0.5)/64 − 1 &gt; 0.94,
        /// i.e. x ≥ 124, so four pixels on each side are clear.
        /// </summary>
        static Color Sample(Shape shape, float u, float v, Color ink)
        {
            // Outside the square is transparent.
            if (Mathf.Max(Mathf.Abs(u), Mathf.Abs(v)) > 0.94f) return Color.clear;

            var color = Backing;
            switch (shape)
            {
                // Divergent Fist — two rings, the larger one the thinner one.
                case Shape.TwoRings:
                {
                    float radius = Mathf.Sqrt(u * u + v * v);
                    // The inner ring fills radius 0.29..0.47 and is tested first; the outer,
                    // fainter ring fills 0.67..0.77, with Backing between them.
                    if (Ring(radius, 0.38f, 0.09f)) color = ink;
                    else if (Ring(radius, 0.72f, 0.05f)) color = new Color(ink.r, ink.g, ink.b, 0.85f);
                    break;
                }
                // An up-arrow: a chevron over a bar.
                case Shape.ArrowUp:
                    // The chevron band spans v 0.02..0.72 and the bar spans v −0.62..0.55 at
                    // half-width 0.13; they overlap, and their union is the arrow.
                    if (Chevron(u, v, 0.30f) || Bar(u, v, 0.13f, 0.55f)) color = ink;
                    break;
                // The same arrow, tipped onto its side.
                case Shape.ArrowAcross:
                    // Passing (v, −u) gives the helpers a quarter-turned frame, so the tip points
                    // toward negative u, the left of the icon.
                    if (Chevron(v, -u, 0.30f) || Bar(v, -u, 0.13f, 0.55f)) color = ink;
                    break;
                // Black Flash — a cut that splits down the middle.
                case Shape.Split:
                {
                    // The inner edge moves outward with |v|: at v = 0 the two strokes span |u|
                    // 0.1..0.4, and at |v| = 0.6 they span 0.232..0.532. The strokes bow apart
                    // toward the top and bottom, and stop at |v| 0.62.
                    float inner = 0.1f + 0.22f * Mathf.Abs(v);
                    if (Mathf.Abs(v) < 0.62f && Mathf.Abs(u) > inner && Mathf.Abs(u) < inner + 0.30f) color = ink;
                    break;
                }
                // A ring around a dark, empty interior.
                case Shape.Vessel:
                {
                    float radius = Mathf.Sqrt(u * u + v * v);
                    // The ring fills radius 0.58..0.74 and the core fills below 0.34; the band
                    // between is left as Backing.
                    if (Ring(radius, 0.66f, 0.08f)) color = ink;
                    else if (radius < 0.34f) color = new Color(0.02f, 0f, 0.03f, 1f);
                    break;
                }
                // A faint outer ring with a filled disc inside, split by a dark gap.
                case Shape.Inner:
                {
                    float radius = Mathf.Sqrt(u * u + v * v);
                    // The outer ring covers radius 0.695..0.785; the disc inside ends at 0.40,
                    // leaving Backing between.
                    if (Ring(radius, 0.74f, 0.045f)) color = new Color(ink.r, ink.g, ink.b, 0.7f);
                    else if (radius < 0.40f)
                    {
                        float gap = 0.1f + 0.30f * Mathf.Abs(v);   // narrower at the middle
                        color = Mathf.Abs(u) < gap ? new Color(0.02f, 0f, 0.03f, 1f) : ink;
                    }
                    break;
                }
                // A tapering horizontal cut with two fainter lines above and below.
                case Shape.Cut:
                {
                    // The cut's half-thickness is 0.075 at the centre and shrinks to about 0.015
                    // at |u| = 0.94. The fainter lines sit at |v| = 0.44 ± 0.035 and run only for
                    // |u| < 0.55.
                    float ramp = 0.075f * (1f - Mathf.Abs(u) * 0.85f);
                    if (Mathf.Abs(v) < ramp) color = ink;
                    else if (Mathf.Abs(u) < 0.55f && Mathf.Abs(Mathf.Abs(v) - 0.44f) < 0.035f) color = new Color(ink.r, ink.g, ink.b, 0.6f);
                    break;
                }
                // Scissors — two handle rings, blades crossing at the hinge, and a notched edge.
                case Shape.Scissors:
                {
                    // x counts notch periods of 0.19 from u = −0.86. A pixel is filled while the
                    // fractional part is below 0.62, which gives four teeth over u −0.86..−0.1.
                    float x = (u + 0.86f) / 0.19f;
                    bool notched = u > -0.86f && u < -0.1f && Mathf.Abs(v) < 0.055f && (x - Mathf.FloorToInt(x)) < 0.62f;
                    // The first two strokes cross between (0.54, ∓0.09) and (−0.28, ±0.21) as the
                    // blades. The other two run from near the hinge out to (0.62, ±0.34), toward
                    // the handle rings centred at (0.68, ±0.42).
                    bool blades = Stroke(u, v, 0.54f, -0.09f, -0.28f, 0.21f, 0.045f)
                        || Stroke(u, v, 0.54f, 0.09f, -0.28f, -0.21f, 0.045f)
                        || Stroke(u, v, 0.50f, -0.06f, 0.62f, -0.34f, 0.042f)
                        || Stroke(u, v, 0.50f, 0.06f, 0.62f, 0.34f, 0.042f);
                    // This is a squared distance from (0.30, 0), so < 0.0049 is a disc of radius
                    // 0.07 at the hinge.
                    float knuckle = (u - 0.30f) * (u - 0.30f) + v * v;
                    bool handles = Ring(Reach(u, v, 0.68f, 0.42f), 0.18f, 0.05f) || Ring(Reach(u, v, 0.68f, -0.42f), 0.18f, 0.05f);
                    if (notched || blades || handles || knuckle < 0.0049f) color = ink;
                    break;
                }
                case Shape.Lance:
                {
                    float along = Mathf.Clamp01((u + v + 1.2f) / 2.4f);                               // along the diagonal: 0 at the lower-left, 1 at the tip
                    float across = (u - v) * 0.7071f;                                                 // across it
                    // The half-width tapers from about 0.178 at the butt to 0.018 at the tip. Both
                    // ends are cut square because along must lie strictly inside 0..1, and Clamp01
                    // pushes everything past them onto 0 or 1.
                    if (along > 0f && along < 1f && Mathf.Abs(across) < 0.16f * (1f - along) + 0.018f) color = ink;
                    break;
                }
            }
            return color;
        }

        /// <summary>
        /// The test is strict, so halfWidth is half the band: Ring(r, 0.38, 0.09) covers 0.29 &lt; r
        /// &lt; 0.47.
        /// </summary>
        static bool Ring(float radius, float at, float halfWidth) => Mathf.Abs(radius - at) < halfWidth;
        /// <summary>
        /// The bottom edge is fixed at −0.62 whatever top is passed.
        /// </summary>
        static bool Bar(float u, float v, float halfWidth, float top) => Mathf.Abs(u) < halfWidth && v < top && v > -0.62f;

        /// <summary>Distance in the texture's own (u, v) from one point.</summary>
        static float Reach(float u, float v, float cx, float cy) => Mathf.Sqrt((u - cx) * (u - cx) + (v - cy) * (v - cy));

        /// <summary>Whether (u, v) lies within half of the segment from (ax, ay) to (bx, by), by the clamped projection onto it.</summary>
        static bool Stroke(float u, float v, float ax, float ay, float bx, float by, float half)
        {
            // The denominator is floored at 1e-5, so a zero-length segment cannot divide by zero;
            // t then comes out as 0 and the stroke becomes a disc of radius half at (ax, ay).
            float dx = bx - ax, dy = by - ay;
            float denom = Mathf.Max(1e-5f, dx * dx + dy * dy);
            // Clamping t to 0..1 makes the stroke end in round caps instead of running on as an
            // infinite line.
            float t = Mathf.Clamp01(((u - ax) * dx + (v - ay) * dy) / denom);
            float ex = u - (ax + dx * t), ey = v - (ay + dy * t);
            // Squared distances are compared, which avoids a square root per pixel.
            return ex * ex + ey * ey < half * half;
        }

        /// <summary>The up-arrow from Kick as a glyph: the two flanks, mirrored, cut off in the middle and at the bottom.</summary>
        static bool Chevron(float u, float v, float thickness)
        {
            float flank = Mathf.Abs(Mathf.Abs(u) - (0.62f - v));   // the two chevrons, mirrored in u, as one distance
            // The flanks' centre lines meet at u = 0, v = 0.62 and spread with depth; at v = 0.3
            // they sit at |u| = 0.32. The v limits clip the top of the tip and the open bottom.
            return v > 0.02f && v < 0.72f && flank < thickness * 0.5f;
        }
    }
}
