/* Stand-in for BepInEx: the chainloader, which starts the plugins of a folder in dependency order. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static readonly List<string> Libraries = new List<string>();

        /// <summary>Every plugin started, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// host's: loads every dll in the folder tree (an assembly already loaded under the same name
        /// is reused; a plugin's own libraries resolve from the folder), then gives each plugin whose
        /// dependencies have started, at their minimum version or newer, a GameObject with its component.
        /// </summary>
        public static void LoadPlugins(string folder)
        {
            string[] files = Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories);
            if (Libraries.Count == 0) AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            Libraries.AddRange(files);

            List<PluginInfo> found = new List<PluginInfo>();
            foreach (string file in files)
            {
                foreach (Type type in TypesOf(Load(file)))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata != null && typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    {
                        found.Add(new PluginInfo
                        {
                            Metadata = metadata,
                            Location = file,
                            Type = type,
                            Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray()
                        });
                    }
                }
            }

            List<PluginInfo> order = new List<PluginInfo>();
            HashSet<PluginInfo> seen = new HashSet<PluginInfo>();
            foreach (PluginInfo plugin in found)
            {
                Visit(plugin, found, seen, order);
            }
            foreach (PluginInfo plugin in order)
            {
                Start(plugin);
            }
        }

        private static void Visit(PluginInfo plugin, List<PluginInfo> found, HashSet<PluginInfo> seen, List<PluginInfo> order)
        {
            if (!seen.Add(plugin)) return;
            foreach (BepInDependency dependency in plugin.Dependencies)
            {
                PluginInfo first = found.Find(other => other.Metadata.GUID == dependency.DependencyGUID);
                if (first != null) Visit(first, found, seen, order);
            }
            order.Add(plugin);
        }

        private static void Start(PluginInfo plugin)
        {
            foreach (BepInDependency dependency in plugin.Dependencies)
            {
                string needed = dependency.DependencyGUID + " " + dependency.MinimumVersion + " or newer";
                if (!PluginInfos.TryGetValue(dependency.DependencyGUID, out PluginInfo started))
                {
                    Log.LogError($"Could not load [{plugin}]: it needs {needed}, which is missing.");
                    return;
                }
                if (started.Metadata.Version < dependency.MinimumVersion)
                {
                    Log.LogError($"Could not load [{plugin}]: it needs {needed}, and [{started}] is older.");
                    return;
                }
            }
            Log.LogInfo($"Loading [{plugin}]");
            PluginInfos[plugin.Metadata.GUID] = plugin;
            try
            {
                // Each plugin gets its own GameObject here, while BepInEx puts every plugin's
                // component on one shared manager object.
                GameObject host = new GameObject(plugin.Metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.AddComponent(plugin.Type);
            }
            catch (Exception e)
            {
                PluginInfos.Remove(plugin.Metadata.GUID);
                Log.LogError($"Error loading [{plugin}]: {e}");
            }
        }

        private static Assembly Load(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(loaded => loaded.GetName().Name == name)
                ?? Assembly.LoadFrom(file);
        }

        private static Type[] TypesOf(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(type => type != null).ToArray();
            }
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            string file = Libraries.Find(path => Path.GetFileNameWithoutExtension(path) == name);
            return file == null ? null : Load(file);
        }
    }
}
