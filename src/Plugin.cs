/*
 * Boots the plugin under BepInEx. It detects the optional logging and alliance plugins and loads
 * the settings, and it stops there if the mod is toggled off. Otherwise it applies every Harmony
 * patch in the assembly and registers chat command classes, some only when their feature setting
 * is on. The handicap and opt-out database is built later, when VAMP raises OnCoreLoaded, which
 * also stamps the server boot time. Other code reaches the plugin through the static Instance,
 * Settings and LogInstance, so these are usable only once Load has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using CrimsonRaidGuard.Commands;
using HarmonyLib;
using UnityEngine;
using VAMP;
using VAMP.Attributes;
using VampireCommandFramework;
using static CrimsonRaidGuard.Structs.Settings;

namespace CrimsonRaidGuard
{
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInDependency("VAMP")]
    [BepInDependency("CrimsonLog", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("CrimsonAlliance", BepInDependency.DependencyFlags.SoftDependency)]
    internal class Plugin : BasePlugin
    {
        internal static Plugin Instance { get; private set; }
        public static Structs.Settings Settings { get; private set; }
        public static Harmony Harmony => Instance._harmony;
        private Harmony _harmony;
        public static ManualLogSource LogInstance => Instance.Log;
        public static readonly String ConfigFiles = Path.Combine(Paths.ConfigPath, "CrimsonRaidGuard");

        public static bool UsingCL { get; private set; } = false;
        public static bool UsingAlliance { get; private set; } = false;

        public Structs.Database Database { get; internal set; }

        public static DateTime ServerBootTime { get; private set; }

        /// <summary>
        /// Resolved by reflection on every read: the loaded alliance plugin's assembly is searched
        /// for a type named CrimsonAlliance.API. The result is null when that plugin is absent or
        /// the type is not found.
        /// </summary>
        public static Type AllianceAPI
        {
            get
            {
                if (!UsingAlliance) return null;
                return IL2CPPChainloader.Instance.Plugins["CrimsonAlliance"].Instance.GetType().Assembly.GetType("CrimsonAlliance.API");
            }
        }

        public override void Load()
        {
            Instance = this;
            Settings = new Structs.Settings();
            // The GUID scan has to come before InitConfig, because Settings binds the alliance
            // entries only when UsingAlliance is already true.
            foreach (KeyValuePair<String, PluginInfo> val in IL2CPPChainloader.Instance.Plugins)
            {
                BepInPlugin pluginInfo = val.Value.Metadata;
                if (pluginInfo.GUID.Equals("CrimsonLog"))
                {
                    UsingCL = true;
                }
                if (pluginInfo.GUID.Equals("CrimsonAlliance"))
                {
                    UsingAlliance = true;
                }
            }

            // A false result here, meaning ToggleMod is off, leaves the mod inert: no patches, no
            // commands and no OnCoreLoaded handler.
            if (!Settings.InitConfig()) return;

            _harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            // The feature settings are read once, at this point. Changing ToggleOptOut,
            // CancelGuard or OfflineGuard afterwards does not add or remove these command classes.
            // Safe logout commands follow OfflineGuard, not SafeLogout.
            CommandRegistry.RegisterCommandType(typeof(RaidCommands));
            if (ToggleOptOut.Value)
            {
                CommandRegistry.RegisterCommandType(typeof(OptCommands));
            }
            if (CancelGuard.Value)
            {
                CommandRegistry.RegisterCommandType(typeof(CancelCommand));
            }
            if (OfflineGuard.Value)
            {
                CommandRegistry.RegisterCommandType(typeof(SafeLogoutCommands));
            }

            Events.OnCoreLoaded += Loaded;
        }

        public void Loaded()
        {
            ServerBootTime = DateTime.Now;
            Database = new Structs.Database();
            Log.LogInfo($"{MyPluginInfo.PLUGIN_NAME}[{MyPluginInfo.PLUGIN_VERSION}] loaded!");
        }


        public override bool Unload()
        {
            Config.Clear();
            _harmony?.UnpatchAll(_harmony.Id);
            return true;
        }
    }
}
