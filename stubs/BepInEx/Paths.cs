// Stand-in for BepInEx's Paths: the config folder, which a host may point at a folder of its own.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }
}
