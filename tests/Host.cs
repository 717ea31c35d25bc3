/*
 * The tests' shared host: the plugins keep static state, so the plugin folder is loaded once per
 * test process (an xunit collection fixture) and its log is recorded; each test then starts from an
 * empty world and a fresh config folder.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Example;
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
        protected HostTest(Host host)
        {
            Host = host;
            HostLoop.Reset();
            Paths.ConfigPath = Host.FreshFolder();
        }

        protected Host Host { get; }
    }
}
