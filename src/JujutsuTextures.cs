/*
 * Decodes png files into textures, and keeps a record of which texture files were looked up.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace GojoSatoruMod
{
    /// <summary>Textures read from image files.</summary>
    internal static class JujutsuTextures
    {
        /// <summary>The image at path as a texture of that name; null when it cannot be read or decoded.</summary>
        internal static Texture2D Load(string path, string name, TextureWrapMode wrapMode, bool linear)
        {
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (IOException)
            {
                return null;
            }
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear) { name = name, wrapMode = wrapMode };
            if (texture.LoadImage(bytes)) return texture;
            Object.Destroy(texture);
            return null;
        }
    }

    /// <summary>
    /// Which texture files were looked up and whether each was there, for one summary line; a
    /// missing one is logged once.
    /// </summary>
    internal static class TextureAudit
    {
        static readonly Dictionary<string, bool> entries = new Dictionary<string, bool>();
        static bool summarized;

        internal static void Record(string directory, string textureName, bool available)
        {
            string key = directory + "/" + textureName;
            if (!available && (!entries.TryGetValue(key, out bool was) || was)) Plugin.Log.LogInfo("Texture audit: " + key + " is missing.");
            entries[key] = available;
        }

        /// <summary>Logs how many of the textures looked up were found, and which were not; the first time only.</summary>
        internal static void LogSummary()
        {
            if (summarized) return;
            summarized = true;
            string[] missing = entries.Where(entry => !entry.Value).Select(entry => entry.Key).ToArray();
            Plugin.Log.LogInfo("Texture audit: " + (entries.Count - missing.Length) + " of " + entries.Count + " textures found"
                + (missing.Length > 0 ? ", missing " + string.Join(", ", missing) : "") + ".");
        }
    }
}
