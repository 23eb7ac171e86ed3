// Replacement for BepInEx's ManualLogSource: writes tagged info and warning lines to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object s_lock = new object();
        private readonly string m_source;

        public ManualLogSource(string sourceName)
        {
            m_source = sourceName;
        }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data)
        {
            lock (s_lock) Console.WriteLine("[" + level + ":" + m_source + "] " + data);
        }
    }
}
