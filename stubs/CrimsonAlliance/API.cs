// Stand-in for the alliance plugin: it answers which clans are allied from the alliances that the
// stand-in server's "ally" action records.
using System;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace CrimsonAlliance
{
    [BepInPlugin("CrimsonAlliance", "CrimsonAlliance", "1.0.0")]
    public class Plugin : BasePlugin
    {
        internal static Plugin Instance;
        public Plugin() => Instance = this;
        public override void Load() { }
    }

    public static class API
    {
        /// <summary>A clan is not its own ally here.</summary>
        public static bool AreAllied(Guid clanA, Guid clanB) =>
            StandIn.Game.Alliances.Contains((clanA, clanB)) || StandIn.Game.Alliances.Contains((clanB, clanA));

        public static void OverrideFriendlyFire() => Plugin.Instance.Log.LogInfo("OverrideFriendlyFire called");
    }
}
