/*
 * Loads and plays the assets that sit beside the plugin: png icons and textures, and mp3 sounds
 * decoded to PCM with NLayer. Drawn icons stand in where no png is found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GojoSatoruMod.Content;
using NLayer;
using UnityEngine;

namespace GojoSatoruMod
{
    /// <summary>Icons, textures and decoded sounds from the plugin's assets folder.</summary>
    internal static class GojoAssets
    {
        /// <summary>An mp3 decoded to interleaved float samples.</summary>
        internal sealed class DecodedAttackSound
        {
            internal string Name;
            internal float[] Samples;
            internal int Channels;
            internal int SampleRate;
            /// <summary>The level the sound was loaded at; playback multiplies by it.</summary>
            internal float Volume;
            /// <summary>The character the sound belongs to.</summary>
            internal string Key;
            /// <summary>Made on first play and reused.</summary>
            internal AudioClip Clip;

            internal float Duration => Samples.Length / (float)(Channels * SampleRate);
        }

        const int SkinIconSize = 64;
        static readonly Dictionary<string, NativePcmPlayer.PlaybackHandle> voices = new Dictionary<string, NativePcmPlayer.PlaybackHandle>();

        /// <summary>assets/icons/&lt;name&gt;.png when it is there and decodes, else the fallback's sprite.</summary>
        internal static Sprite LoadIcon(string name, Func<Sprite> fallback)
        {
            string path = JujutsuAssetPaths.Find("assets", "icons", name + ".png");
            Texture2D texture = File.Exists(path) ? JujutsuTextures.Load(path, "tex" + name, TextureWrapMode.Clamp, false) : null;
            if (!texture) return fallback();
            PreparePersistentTexture(texture);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "sprite" + name;
            PreparePersistentSprite(sprite);
            return sprite;
        }

        /// <summary>A skin selector icon: a foreground disc on a background square.</summary>
        internal static Sprite CreateSkinIcon(string textureName, Color background, Color foreground)
        {
            var texture = new Texture2D(SkinIconSize, SkinIconSize, TextureFormat.RGBA32, false) { name = textureName, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[SkinIconSize * SkinIconSize];
            float centre = SkinIconSize / 2f;
            for (int y = 0; y < SkinIconSize; y++)
                for (int x = 0; x < SkinIconSize; x++)
                {
                    float dx = x + 0.5f - centre, dy = y + 0.5f - centre;
                    pixels[y * SkinIconSize + x] = dx * dx + dy * dy < centre * centre * 0.36f ? foreground : background;
                }
            texture.SetPixels(pixels);
            texture.Apply();
            PreparePersistentTexture(texture);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, SkinIconSize, SkinIconSize), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "sprite" + textureName;
            PreparePersistentSprite(sprite);
            return sprite;
        }

        /// <summary>A png under assets/ (e.g. "ui/yuji-portrait.png"); null when absent or undecodable.</summary>
        internal static Texture2D LoadPersistentTexture(string relativePath, string textureName)
        {
            string path = JujutsuAssetPaths.Find("assets", relativePath);
            return File.Exists(path) ? JujutsuTextures.Load(path, textureName, TextureWrapMode.Clamp, false) : null;
        }

        /// <summary>Keeps the texture when unused assets are unloaded.</summary>
        internal static void PreparePersistentTexture(Texture2D texture)
        {
            texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        }

        internal static void PreparePersistentSprite(Sprite sprite)
        {
            sprite.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            if (sprite.texture) PreparePersistentTexture(sprite.texture);
        }

        /// <summary>
        /// The mp3 under assets/, cut to maxSeconds when that is above 0; null when the file is
        /// absent or does not decode.
        /// </summary>
        internal static DecodedAttackSound LoadSound(string fileName, float volume, string voiceKey, float maxSeconds)
        {
            string path = JujutsuAssetPaths.Find("assets", fileName);
            if (!File.Exists(path)) return null;
            try
            {
                using (var mpeg = new MpegFile(path))
                {
                    int channels = mpeg.Channels, rate = mpeg.SampleRate;
                    long limit = maxSeconds > 0f ? (long)(maxSeconds * rate) * channels : long.MaxValue;
                    var samples = new List<float>();
                    var buffer = new float[4096 * channels];
                    int read;
                    while (samples.Count < limit && (read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0)
                    {
                        for (int i = 0; i < read && samples.Count < limit; i++) samples.Add(buffer[i]);
                    }
                    if (samples.Count == 0) throw new InvalidDataException("no audio frames");
                    return new DecodedAttackSound
                    {
                        Name = Path.GetFileNameWithoutExtension(fileName), Samples = samples.ToArray(),
                        Channels = channels, SampleRate = rate, Volume = volume, Key = voiceKey
                    };
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Sound " + path + " could not be decoded: " + e.Message);
                return null;
            }
        }

        /// <summary>A random non-null line, or null when there is none.</summary>
        internal static DecodedAttackSound PickVoice(DecodedAttackSound[] lines)
        {
            if (lines == null) return null;
            var present = new List<DecodedAttackSound>();
            foreach (DecodedAttackSound line in lines)
                if (line != null) present.Add(line);
            return present.Count == 0 ? null : present[UnityEngine.Random.Range(0, present.Count)];
        }

        /// <summary>
        /// Plays the sound at a point, its pitch varied at random by up to pitchSpread either way.
        /// A voice line stops the line still playing for the same voice key, so one character
        /// never says two things at once.
        /// </summary>
        internal static NativePcmPlayer.PlaybackHandle PlayAttackSound(DecodedAttackSound sound, Vector3 position, float volume,
            float pitchSpread, string voiceKey, bool isVoice, bool loop)
        {
            if (sound == null) return null;
            float pitch = 1f + UnityEngine.Random.Range(-pitchSpread, pitchSpread);
            var handle = NativePcmPlayer.Play(sound, position, volume * sound.Volume, loop, pitch);
            if (isVoice && voiceKey != null)
            {
                if (voices.TryGetValue(voiceKey, out var previous)) previous.RequestStop();
                voices[voiceKey] = handle;
            }
            return handle;
        }
    }
}
