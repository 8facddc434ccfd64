// Stand-in for BepInEx's ManualLogSource: writes each line to the console and to Logger.Listeners.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            LogEventArgs args = new LogEventArgs(data, level, this);
            // BepInEx raises a LogEvent and leaves printing to listeners; this stub prints to the
            // console itself.
            Console.WriteLine(args.ToString());
            foreach (ILogListener listener in Logger.Listeners.ToArray())
            {
                listener.LogEvent(this, args);
            }
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }
}
