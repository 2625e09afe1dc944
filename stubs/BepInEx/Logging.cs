// Stand-in for BepInEx.Logging: a named log source that prints each message as one console line.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object ConsoleLock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName ?? "";
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            string line = $"[{level}:{SourceName}] {data}";
            lock (ConsoleLock)
                Console.Out.WriteLine(line);
        }
    }
}
