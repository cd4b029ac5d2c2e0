// Stand-in for the plug-in loader (BepInEx): a log source that writes each line to the console with its level.
using System;

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private static readonly object Gate = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            lock (Gate)
            {
                Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
                Console.Out.Flush();
            }
        }
    }
}
