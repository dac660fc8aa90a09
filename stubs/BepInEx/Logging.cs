/*
 * Stand-in for the loader, holding only what the plug-in calls.
 * A named log source that writes each message to the console with its level and source name.
 */
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// Log source of one plug-in; every line reads "[Level:Source] message".
    /// </summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogDebug(object data) => Write("Debug", data);

        public void LogInfo(object data) => Write("Info", data);

        public void LogMessage(object data) => Write("Message", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}
