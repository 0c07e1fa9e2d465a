// Stand-in for BepInEx's Paths (host loader, not rebuilt): the folders the host's part chooses.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}
