// Stand-in for BepInEx's logging hub: log levels, listeners and the sources created for plug-ins.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        /// <summary>
        /// BepInEx also defines Fatal, Message and All, which this stub leaves out.
        /// </summary>
        None = 0,
        Error = 2,
        Warning = 4,
        Info = 16,
        Debug = 32
    }

    public class LogEventArgs : EventArgs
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

        public override string ToString()
        {
            return "[" + Level + ":" + Source.SourceName + "] " + Data;
        }
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            ManualLogSource source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }
    }
}
