// Replacement for BepInEx 5's ManualLogSource: lines go to the console and to BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object s_lock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogMessage(object data) { Log("Message", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            string line = string.Format("[{0,-7}:{1,10}] {2}", level, SourceName, data);
            // Plugins log from coroutines and from Harmony patches alike; one lock keeps lines whole.
            lock (s_lock)
            {
                Console.WriteLine(line);
                try
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // A log that can't be written must not break the plugin; the console still has it.
                }
            }
        }
    }
}
