// Replacement for BepInEx's Paths: where plug-in config files live (settable so tests can use a temp folder).
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}
