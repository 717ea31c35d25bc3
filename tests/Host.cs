/*
 * The tests' shared host: the plugins keep static state, so the plugin folder is loaded once per
 * test process (an xunit collection fixture) and its log is recorded; each test then starts from an
 * empty world and a fresh config folder. HostTest also holds the helpers the tests share; they reach
 * the plugin by reflection, as it is loaded at run time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Loads the plugins once and keeps every log line.</summary>
    public sealed class Host : ILogListener
    {
        public Host()
        {
            Logger.Listeners.Add(this);
            Game = new Game(Output);
            Game.Load(Game.PluginFolder, FreshFolder());
            StartLog = Log.ToArray();
            Game.Start();
        }

        public Game Game { get; }
        public StringWriter Output { get; } = new StringWriter();
        public List<LogEventArgs> Log { get; } = new List<LogEventArgs>();

        /// <summary>The lines logged while the chainloader loaded the plugins.</summary>
        public LogEventArgs[] StartLog { get; }

        public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs);

        public static string FreshFolder() => Directory.CreateTempSubdirectory("yuji-tests-").FullName;
    }

    [CollectionDefinition(Name)]
    public sealed class HostCollection : ICollectionFixture<Host>
    {
        public const string Name = "host";
    }

    /// <summary>A test on the shared host, from an empty world and a fresh config folder.</summary>
    [Collection(HostCollection.Name)]
    public abstract class HostTest
    {
        protected const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        protected HostTest(Host host)
        {
            Host = host;
            HostLoop.Reset();
            Paths.ConfigPath = Host.FreshFolder();
        }

        protected Host Host { get; }

        /// <summary>A type of the plugin assembly, named relative to "GojoSatoruMod.".</summary>
        protected static Type PluginType(string name) => AppDomain.CurrentDomain.GetAssemblies()
            .Single(assembly => assembly.GetName().Name == "GojoSatoruMod").GetType("GojoSatoruMod." + name, true);

        /// <summary>A property, or else a field, of the body's plugin component of the given type name.</summary>
        protected static object Member(CharacterBody body, string type, string member)
        {
            Component part = Part(body, type);
            PropertyInfo property = part.GetType().GetProperty(member, Any);
            return property != null ? property.GetValue(part) : part.GetType().GetField(member, Any).GetValue(part);
        }

        protected static float Energy(CharacterBody body) => (float)Member(body, "CursedEnergyController", "Current");

        protected static void Energy(CharacterBody body, float value)
        {
            Component part = Part(body, "CursedEnergyController");
            part.GetType().GetProperty("Current", Any).SetValue(part, value);
        }

        protected static EntityStateMachine Weapon(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");

        protected static EntityStateMachine Body(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Body");

        /// <summary>The health the body has lost.</summary>
        protected static float Lost(CharacterBody body) => body.healthComponent.fullHealth - body.healthComponent.health;

        protected static BuffDef Buff(string name) =>
            Enumerable.Range(0, BuffCatalog.buffCount).Select(i => BuffCatalog.GetBuffDef((BuffIndex)i)).Single(def => def.name == name);

        /// <summary>A float entry of the plugin's JujutsuConfig.</summary>
        protected static ConfigEntry<float> Config(string name) => (ConfigEntry<float>)PluginType("JujutsuConfig").GetField(name, Any).GetValue(null);

        static Component Part(CharacterBody body, string type) => body.GetComponents<Component>().Single(c => c.GetType().Name == type);
    }
}
