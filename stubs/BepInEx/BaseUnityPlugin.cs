/* Stand-in for BepInEx: the plugin base class, its attributes and the plugin's description. */
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// A plugin's component, added by the chainloader. It reads its own BepInPlugin attribute when
    /// created, so Info, Logger and Config are ready when its Awake runs.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = Chainloader.PluginInfos[metadata.GUID];
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        /// <summary>The file <c>ConfigPath/GUID.cfg</c>.</summary>
        public ConfigFile Config { get; }
    }

    /// <summary>What the chainloader knows of one plugin.</summary>
    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        /// <summary>The path of the plugin's dll.</summary>
        public string Location { get; internal set; }

        internal Type Type;
        internal BepInDependency[] Dependencies;

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    /// <summary>Another plugin that must have started first, at this version or newer.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string dependencyGuid, string minimumVersion)
        {
            DependencyGUID = dependencyGuid;
            MinimumVersion = new Version(minimumVersion);
        }

        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
    }

    /// <summary>The folders BepInEx keeps beside the game.</summary>
    public static class Paths
    {
        /// <summary>host's: settable, so the host (or a test) picks the folder of the config files.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}
