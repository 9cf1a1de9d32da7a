// Stand-in for BepInEx's Paths (stand-in only: SetRoot lays them under one folder).
using System.IO;

namespace BepInEx
{
    public static partial class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ConfigPath { get; private set; }

        public static void SetRoot(string bepInExRoot)
        {
            BepInExRootPath = bepInExRoot;
            PluginPath = Path.Combine(bepInExRoot, "plugins");
            ConfigPath = Path.Combine(bepInExRoot, "config");
        }
    }
}
