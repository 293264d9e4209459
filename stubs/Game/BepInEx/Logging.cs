// Stand-in for BepInEx.Logging: a log source writes one line per call to the console, e.g. "[Info   :Ryomen Sukuna] text".
using System;

namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
