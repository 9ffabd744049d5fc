/*
 * Declares every BepInEx config entry of the mod and binds them in InitConfig, grouped into
 * sections chosen by index from OrderedSections. The entries are static, so any code can read them
 * once InitConfig has run. The alliance entries are bound only when the alliance plugin and its
 * API type are present, and otherwise stay null. After binding, the config file's sections are
 * rewritten in the order OrderedSections gives. InitConfig returns ToggleMod's value, which the
 * plugin uses to decide whether to start at all.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using CrimsonRaidGuard.Services;
using VAMP;
using VAMP.Attributes;

namespace CrimsonRaidGuard.Structs
{
    /// <summary>
    /// A readonly struct whose members are all static; an instance exists only so that InitConfig
    /// can be called.
    /// </summary>
    public readonly struct Settings
    {
        public static ConfigEntry<bool> ToggleMod { get; private set; }
        public static ConfigEntry<bool> RaidGuard { get; private set; }
        public static ConfigEntry<bool> LockParticipants { get; private set; }

        #region Alliance Support

        /// <summary>
        /// True when the alliance plugin is present and its API type resolves, that is, when the
        /// alliance entries below were bound.
        /// </summary>
        public static bool Alliances => Plugin.UsingAlliance && Plugin.AllianceAPI != null;
        /// <summary>
        /// These stay null unless the alliance plugin and its API were found, so check Alliances
        /// before reading them, as ActiveList does.
        /// </summary>
        public static ConfigEntry<bool> LimitAssists { get; private set; }
        public static ConfigEntry<bool> FriendlyFireRaid { get; private set; }
        public static ConfigEntry<bool> FriendlyFireWorld { get; private set; }
        /// <summary>
        /// Used as a count of list entries: ActiveList trims its users to this many when
        /// LimitAssists is true.
        /// </summary>
        public static ConfigEntry<int> AllianceAssists { get; private set; }
        public static ConfigEntry<bool> LockClanPriority { get; private set; }

        #endregion

        public static ConfigEntry<bool> BlockThirdPartyDamage { get; private set; }
        public static ConfigEntry<bool> BurnThirdParties { get; private set; }
        public static ConfigEntry<bool> KillBurned { get; private set; }
        public static ConfigEntry<bool> AutoKillIntruders { get; private set; }
        public static ConfigEntry<bool> AutoKillInterference { get; private set; }
        public static ConfigEntry<bool> ProtectionOffPlot { get; private set; }
        public static ConfigEntry<bool> GolemGuard { get; private set; }
        public static ConfigEntry<int> GolemEntryProtection { get; private set; }
        public static ConfigEntry<int> GolemHitAttackProtection { get; private set; }
        public static ConfigEntry<int> GolemHitBreachedProtection { get; private set; }

        public static ConfigEntry<bool> OfflineGuard { get; private set; }
        public static ConfigEntry<bool> FactorClanMembers { get; private set; }
        /// <summary>
        /// The units differ within this group: TimeToVerifyOffline is in seconds and
        /// ExpireOfflineGuard in minutes, per their descriptions. The default of 2880 minutes is 48
        /// hours.
        /// </summary>
        public static ConfigEntry<int> TimeToVerifyOffline { get; private set; }
        public static ConfigEntry<int> ExpireOfflineGuard { get; private set; }

        /// <summary>
        /// This is only the on/off switch. The table of shard counts is Database.ShardHandicaps,
        /// loaded from shard_handicaps.json.
        /// </summary>
        public static ConfigEntry<bool> ShardHandicaps { get; private set; }
        public static ConfigEntry<bool> OnPlotJoining { get; private set; }
        public static ConfigEntry<bool> OnDamageJoining { get; private set; }
        public static ConfigEntry<bool> DefenderPlotRequired { get; private set; }

        public static ConfigEntry<bool> ToggleOptOut { get; private set; }
        public static ConfigEntry<bool> OptOutPersistance { get; private set; }
        public static ConfigEntry<bool> CancelGuard { get; private set; }

        public static ConfigEntry<bool> SafeLogout { get; private set; }
        public static ConfigEntry<int> TimeUntilSafe { get; private set; }
        public static ConfigEntry<int> AFKCancel { get; private set; }

        /// <summary>
        /// Sets the section order of the written config file. InitConfig also picks sections by
        /// index in this list, so inserting or moving a name changes the section that every later
        /// entry is bound under.
        /// </summary>
        private static readonly List<string> OrderedSections = new List<string>()
        {
            "Config", "ThirdParty", "GolemGuard", "OfflineGuard", "ShardHandicap", "OptOut", "SafeLogout", "Alliance"
        };

        /// <summary>
        /// Folders created before binding; the plugin's JSON data, such as shard_handicaps.json, is
        /// stored there.
        /// </summary>
        private static readonly List<string> directoryPaths = new List<string>{
            Plugin.ConfigFiles ?? Path.Combine(Paths.ConfigPath, "CrimsonRaidGuard")
        };

        /// <summary>
        /// Creates the folders, binds each entry with its default and description, and returns
        /// ToggleMod's value. It must run after Plugin.Instance is set, because binding goes
        /// through the plugin's Config.
        /// </summary>
        public bool InitConfig()
        {
            foreach (string directory in directoryPaths)
            {
                CreateDirectories(directory);
            }

            // Section indexes: 0 is Config, 1 ThirdParty, 2 GolemGuard, 3 OfflineGuard, 4
            // ShardHandicap, 5 OptOut and 7 Alliance.
            ToggleMod = InitConfigEntry(OrderedSections[0], "ToggleMod", true, "Enable or disable the mod.");
            RaidGuard = InitConfigEntry(OrderedSections[0], "RaidGuard", true, "Enable or disable the prevention of raid interference (only territory clan members and raiding clan members are allowed in territory for duration of the raid once breach by raiders is detected).");
            LockParticipants = InitConfigEntry(OrderedSections[0], "LockParticipants", true, "If this is true, leaving the territory will not remove clan or ally members from the raid, meaning rotation of alliance members is not allowed.");

            BlockThirdPartyDamage = InitConfigEntry(OrderedSections[1], "BlockThirdPartyDamage", true, "If set to true, third parties and raid participants are unable to hurt each other.");
            BurnThirdParties = InitConfigEntry(OrderedSections[1], "BurnThirdParties", false, "If set to true, applies the burn and anti-heal debuffs to third parties.");
            KillBurned = InitConfigEntry(OrderedSections[1], "KillBurned", false, "If set to true, burning third parties or intruders can be killed by active raid participants.");
            AutoKillIntruders = InitConfigEntry(OrderedSections[1], "AutoKillIntruders", false, "If this is true, if third parties are burning on plot they will automatically die at 10 or less hp.");
            AutoKillInterference = InitConfigEntry(OrderedSections[1], "AutoKillInterference", false, "If this is true, third parties will automatically die at 10 or less hp when attacking raid participants.");
            ProtectionOffPlot = InitConfigEntry(OrderedSections[1], "ProtectionOffPlot", false, "If this is true, raid participants will be protected from damage off plot.");

            GolemGuard = InitConfigEntry(OrderedSections[2], "GolemGuard", true, "Enable or disable the protections granted to golems off-plot from a raid.");
            GolemEntryProtection = InitConfigEntry(OrderedSections[2], "GolemEntryProtection", 30, "Time of protection upon entering a summoned golem from anyone.");
            GolemHitAttackProtection = InitConfigEntry(OrderedSections[2], "GolemHitAttackProtection", 15, "Time of protection given per hit of a castle (pre-breach) from third party attacks.");
            GolemHitBreachedProtection = InitConfigEntry(OrderedSections[2], "GolemHitBreachedProtection", 30, "Time of protection given per hit of a castle (post-breach) from third party attacks.");

            OfflineGuard = InitConfigEntry(OrderedSections[3], "OfflineGuard", false, "Enable or disable the protections for offline raids.");
            FactorClanMembers = InitConfigEntry(OrderedSections[3], "FactorClanMembers", false, "Should clan members being online be considered for offline check of a raid.");
            TimeToVerifyOffline = InitConfigEntry(OrderedSections[3], "TimeToVerifyOffline", 300, "Set this for the amount of time (in seconds) since logging off to be considered \"offline\". Stops players from logging off when being breached.");
            ExpireOfflineGuard = InitConfigEntry(OrderedSections[3], "ExpireOfflineGuard", 2880, "The amount of time (in minutes) since last login until offline guard will cease to protect the castle.");

            ShardHandicaps = InitConfigEntry(OrderedSections[4], "ShardHandicaps", false, "If set to true, shard handicaps will be enforced during raids allowing multiple raid parties on shard owning clans.");
            OnPlotJoining = InitConfigEntry(OrderedSections[4], "OnPlotJoining", true, "If set to true, walking onto the plot of a raid will attempt joining the raid.");
            OnDamageJoining = InitConfigEntry(OrderedSections[4], "OnDamageJoining", true, "If set to true, damaging the castle or an active defender will attempt joining the raid.");
            DefenderPlotRequired = InitConfigEntry(OrderedSections[4], "DefenderPlotRequired", true, "If set to true, the defender must be on the plot to join the raid via OnDamageJoining.");

            ToggleOptOut = InitConfigEntry(OrderedSections[5], "ToggleOptOut", false, "If set to true, players can opt out of the Raid Guard system.");
            OptOutPersistance = InitConfigEntry(OrderedSections[5], "OptOutPersistance", false, "If set to true, the opt-out status will be persisted between server reboots.");
            CancelGuard = InitConfigEntry(OrderedSections[5], "CancelGuard", false, "If set to true, players can cancel an ongoing raid guard on their castle.");

            // These three also use index 5, so they are bound under the OptOut section next to the
            // opt-out settings.
            SafeLogout = InitConfigEntry(OrderedSections[5], "SafeLogout", false, "If set to true, players will need to enter coffin for a set period of time to get protection.");
            TimeUntilSafe = InitConfigEntry(OrderedSections[5], "TimeUntilSafe", 300, "The amount of time (in seconds) since entering coffin to be considered \"offline protected\".");
            AFKCancel = InitConfigEntry(OrderedSections[5], "AFKCancel", 120, "The amount of time (in seconds) past TimeUntilSafe to lose \"offline protected\" for not logging out.");

            // Binding the alliance entries only here keeps them null without the alliance plugin.
            // When it is present, the alliance API's OverrideFriendlyFire method is also invoked
            // by reflection if that method exists.
            if (Plugin.UsingAlliance)
            {
                if (Plugin.AllianceAPI != null)
                {
                    LimitAssists = InitConfigEntry(OrderedSections[7], "LimitAssists", false, "True to limit the number of assists during a raid (see below config option for how many allowed if this is set to true).");
                    FriendlyFireRaid = InitConfigEntry(OrderedSections[7], "FriendlyFireRaid", true, "False to prevent damage between players in alliances during raids, true to allow.");
                    FriendlyFireWorld = InitConfigEntry(OrderedSections[7], "FriendlyFireWorld", true, "False to prevent damage between players in alliance outside of raids, true to allow.");
                    AllianceAssists = InitConfigEntry(OrderedSections[7], "AllianceAssists", 4, "The maximum number of alliance members that can enter a raided territory to assist (this number includes members of the territory-owning clan that are on the territory during the raid).");
                    LockClanPriority = InitConfigEntry(OrderedSections[7], "LockClanPriority", false, "If set to true, clan members can replace alliance members while LockParticipants is active.");
                    if (Plugin.UsingAlliance && Plugin.AllianceAPI != null)
                    {
                        Plugin.AllianceAPI.GetMethod("OverrideFriendlyFire")?.Invoke(null, null);
                    }
                }
            }
            ReorderConfigSections();

            return ToggleMod.Value;
        }

        /// <summary>
        /// Binds the entry in the plugin's own Config. Then, if CrimsonRaidGuard.cfg exists in the
        /// BepInEx config folder, it opens that file as a separate ConfigFile. When TryGetEntry
        /// finds an entry there with the same section, key and type, its value is copied onto the
        /// bound entry.
        /// </summary>
        private static ConfigEntry<T> InitConfigEntry<T>(string section, string key, T defaultValue, string description)
        {
            var configFilePath = Path.Combine(Paths.ConfigPath, "CrimsonRaidGuard.cfg");
            var entry = Plugin.Instance.Config.Bind(section, key, defaultValue, description);

            if (File.Exists(configFilePath))
            {
                var configFile = new ConfigFile(configFilePath, true);
                if (configFile.TryGetEntry(section, key, out ConfigEntry<T> existingEntry))
                {
                    entry.Value = existingEntry.Value;
                }
            }
            return entry;
        }

        private static void CreateDirectories(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Splits the file into blocks, each starting at a line that begins with "[" and running up
        /// to the next header. It then overwrites the file with the blocks in OrderedSections
        /// order, each followed by a blank line. Lines before the first header, and blocks whose
        /// name is not in OrderedSections, are not written back.
        /// </summary>
        private static void ReorderConfigSections()
        {
            var configFilePath = Path.Combine(Paths.ConfigPath, "CrimsonRaidGuard.cfg");
            // Nothing is reordered until the file exists on disk.
            if (!File.Exists(configFilePath)) return;

            var lines = File.ReadAllLines(configFilePath).ToList();
            var sections = new Dictionary<string, List<string>>();
            var currentSection = "";

            foreach (var line in lines)
            {
                if (line.StartsWith("["))
                {
                    // The block name is the header with brackets trimmed from both ends, so
                    // "[GolemGuard]" is stored under GolemGuard. A repeated header replaces the
                    // earlier block.
                    currentSection = line.Trim(new char[] { '[', ']' });
                    sections[currentSection] = new List<string> { line };
                }
                else if (!string.IsNullOrWhiteSpace(currentSection))
                {
                    sections[currentSection].Add(line);
                }
            }

            // The writer truncates the file, since append is false, and it is disposed at the end
            // of the method, which flushes the output.
            using var writer = new StreamWriter(configFilePath, false);
            foreach (var section in OrderedSections)
            {
                if (sections.ContainsKey(section))
                {
                    foreach (var line in sections[section])
                    {
                        writer.WriteLine(line);
                    }
                    writer.WriteLine();
                }
            }
        }
    }
}
