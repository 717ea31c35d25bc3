/* Stand-in for BepInEx: logging. Every line goes to Logger.Listeners; the console listener prints it. */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info
    }

    /// <summary>A named source of log lines (a plugin's Logger).</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogError(object data) => Write(LogLevel.Error, data);

        public void LogWarning(object data) => Write(LogLevel.Warning, data);

        public void LogInfo(object data) => Write(LogLevel.Info, data);

        private void Write(LogLevel level, object data)
        {
            LogEventArgs line = new LogEventArgs(data, level, this);
            foreach (ILogListener listener in Logger.Listeners.ToArray())
            {
                listener.LogEvent(this, line);
            }
        }
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        /// <summary>The console form, e.g. <c>[Info   : Yuji Itadori] text</c>.</summary>
        public override string ToString() => $"[{Level,-7}: {Source.SourceName}] {Data}";
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        /// <summary>Where every log line goes; starts with the console.</summary>
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };

        private static readonly ManualLogSource Unity = new ManualLogSource("Unity Log");

        /// <summary>Sends the engine's own log lines through the listeners too.</summary>
        static Logger()
        {
            UnityEngine.Application.logMessageReceived += (condition, stackTrace, type) =>
            {
                if (type == UnityEngine.LogType.Log) Unity.LogInfo(condition);
                else if (type == UnityEngine.LogType.Warning) Unity.LogWarning(condition);
                else Unity.LogError(condition);
            };
        }
    }

    public sealed class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs);
    }
}
