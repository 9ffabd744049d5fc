// Stand-in for the logging plugin that the raid guard writes its raid records to when it is loaded.
using System.IO;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace CrimsonLog
{
    [BepInPlugin("CrimsonLog", "CrimsonLog", "1.0.0")]
    public class Plugin : BasePlugin
    {
        public override void Load() { }
    }
}

namespace CrimsonLog.Systems
{
    public static class Logger
    {
        /// <summary>Appends the message to CrimsonLog/PLUGIN/FILE.log in the server folder.</summary>
        public static void Record(string plugin, string file, string message)
        {
            var folder = Directory.CreateDirectory(Path.Combine(StandIn.Game.Folder, "CrimsonLog", plugin)).FullName;
            File.AppendAllText(Path.Combine(folder, file + ".log"), message);
        }
    }
}
