/*
 * Keeps a list of opted-out SteamIDs with expiry times in Database.OptedOut and saves it after
 * each add or removal. Lookups scan that list by SteamID. IsOptedOut checks an entry against the
 * current local time and deletes the entry once it has expired. The entity overload reads the User
 * component's PlatformId and runs the same check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VAMP.Utilities;
using CrimsonRaidGuard.Structs;

namespace CrimsonRaidGuard.Services;

public static class OptOutService
{
    /// <summary>
    /// An existing SteamID gets its Until overwritten instead of a second entry, so this path keeps
    /// one entry per ID.
    /// </summary>
    public static void Add(ulong steamid, DateTime until)
    {
        if (Database.OptedOut.Exists(x => x.Steamid == steamid))
            Database.OptedOut.FirstOrDefault(x => x.Steamid == steamid).Until = until;
        else
            Database.OptedOut.Add(new OptedOut(steamid, until));
        
        Database.SaveOptedOut();
    }

    public static bool Remove(ulong steamid)
    {
        var optOut = Database.OptedOut.FirstOrDefault(x => x.Steamid == steamid);
        // When nothing matches, nothing is saved and the caller gets false.
        if (optOut == null) return false;

        Database.OptedOut.Remove(optOut);
        Database.SaveOptedOut();
        return true;
    }

    public static bool Exists(ulong steamid)
    {
        return Database.OptedOut.Exists(x => x.Steamid == steamid);
    }

    public static OptedOut? Get(ulong steamid)
    {
        return Database.OptedOut.FirstOrDefault(x => x.Steamid == steamid);
    }

    public static List<OptedOut> GetAll()
    {
        return Database.OptedOut;
    }

    public static bool IsOptedOut(ulong steamid)
    {
        Logger.Log($"Checking opt-out status for SteamID: {steamid}", false);
        
        if (!Exists(steamid)) 
        {
            Logger.Log($"SteamID {steamid} not found in opt-out list", false);
            return false;
        }

        var optedOut = Get(steamid);
        if (optedOut == null)
        {
            Logger.Log($"OptedOut record is null for SteamID {steamid}", false);
            return false;
        }

        Logger.Log($"SteamID {steamid} opted out until {optedOut.Until}, current time: {DateTime.Now}", false);

        // Until is compared with local DateTime.Now. An entry is still active at the exact Until
        // instant. With Until at 18:00, a check at 18:00:01 removes the entry, saves, and returns
        // false.
        if (DateTime.Now > optedOut.Until)
        {
            Logger.Log($"Opt-out expired for SteamID {steamid}, removing from list", false);
            Remove(steamid);
            return false;
        }

        Logger.Log($"SteamID {steamid} is currently opted out", false);
        return true;
    }

    public static bool IsOptedOut(Unity.Entities.Entity userEntity)
    {
        // Entities without a User component count as not opted out.
        if (!userEntity.Has<ProjectM.Network.User>())
        {
            Logger.Log("Entity does not have User component", false);
            return false;
        }

        var user = userEntity.Read<ProjectM.Network.User>();
        Logger.Log($"Checking opt-out for user: {user.CharacterName.Value}, SteamID: {user.PlatformId}", false);
        return IsOptedOut(user.PlatformId);
    }
}
