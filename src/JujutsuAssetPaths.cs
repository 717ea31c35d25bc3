/*
 * Finds files beside the plugins: every plugin adds its folder, and a lookup returns the first
 * folder that holds the path.
 */
using System.Collections.Generic;
using System.IO;

namespace GojoSatoruMod
{
    /// <summary>The plugin folders that asset lookups search, in the order they were added.</summary>
    internal static class JujutsuAssetPaths
    {
        static readonly List<string> folders = new List<string>();

        internal static void AddPlugin(string pluginDirectory)
        {
            if (!folders.Contains(pluginDirectory)) folders.Add(pluginDirectory);
        }

        /// <summary>
        /// The path under the first folder that holds it; otherwise the path under the first folder
        /// (or the relative path when none was added), which callers test with File.Exists.
        /// </summary>
        internal static string Find(params string[] parts)
        {
            string relative = Path.Combine(parts);
            foreach (string folder in folders)
            {
                string path = Path.Combine(folder, relative);
                if (File.Exists(path) || Directory.Exists(path)) return path;
            }
            return folders.Count > 0 ? Path.Combine(folders[0], relative) : relative;
        }
    }
}
