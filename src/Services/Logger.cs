/*
 * Sends log messages to the CrimsonLog plugin's static Record method, found by reflection, when
 * that plugin is loaded and console is false. Otherwise, including when that type cannot be found,
 * the message goes to the BepInEx log.
 */
using System;

namespace CrimsonRaidGuard.Services;

public static class Logger
{
    public static void Log(string message, bool console = false)
    {
        if (Plugin.UsingCL && !console)
        {
            Type? type = Type.GetType("CrimsonLog.Systems.Logger, CrimsonLog");
            if (type != null)
            {
                type.GetMethod("Record").Invoke(null, new object[] { "RaidGuard", "raids", message + "\n"});
                return;
            }
        }
        Plugin.LogInstance.LogInfo(message);
    }
}
