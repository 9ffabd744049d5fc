/*
 * Runs before the server's buff spawn system and scans the buff entities of its first query,
 * reacting to specific buffs. When GolemGuard is on, a siege golem shapeshift buff is protected
 * through GolemService, and a coroutine ends that protection after GolemEntryProtection. When
 * SafeLogout is on, the get-inside travel buff starts a player's safe-logout timer and the
 * exit-coffin travel buff stops it. Players are identified by their User's PlatformId.
 */
using CrimsonRaidGuard.Services;
using CrimsonRaidGuard.Structs;
using HarmonyLib;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using VAMP;
using VAMP.Data;
using VAMP.Utilities;

namespace CrimsonRaidGuard.Patches;

[HarmonyPatch]
static class BuffPatch
{
    [HarmonyPatch(typeof(BuffSystem_Spawn_Server), nameof(BuffSystem_Spawn_Server.OnUpdate))]
    public static void Prefix(BuffSystem_Spawn_Server __instance)
    {
        if (!Core.hasInitialized) return;
        var entities = __instance.EntityQueries[0].ToEntityArray(Allocator.Temp);
        var buffs = __instance.EntityQueries[0].ToComponentDataArray < Buff>(Allocator.Temp);
        // Any exception ends the scan for the remaining entities of this update and is not
        // reported.
        try
        {
            for (int i = 0; i < entities.Length; i++)
            {
                if (!entities[i].Has<PrefabGUID>()) continue;

                PrefabGUID prefab = entities[i].Read<PrefabGUID>();
                // Entering a siege golem protects it from everyone but its own user's clan. Once the
                // entry protection is over, the castle it hits next names its defenders.
                if (prefab == Prefabs.AB_Shapeshift_Golem_T02_Buff && Settings.GolemGuard.Value
                    && entities[i].TryGetComponent(out Buff golemBuff) && golemBuff.Target.TryGetComponent(out PlayerCharacter golem))
                {
                    GolemService.ProtectGolem(entities[i], golem.UserEntity, Settings.GolemEntryProtection.Value);
                    Core.StartCoroutine(GolemService.EndEntryProtection(entities[i], Settings.GolemEntryProtection.Value));
                }
                // The golem check above runs whatever SafeLogout is set to; with it off, the
                // logout buffs are skipped.
                if (!Settings.SafeLogout.Value) continue;
                if (prefab == Prefabs.AB_Interact_GetInside_Travel_Base)
                {
                    if(entities[i].TryGetComponent(out Buff buff) 
                       && buff.Target.TryGetComponent(out PlayerCharacter player))
                    {
                        // Start drops any running timer for this player first, so re-entering
                        // restarts the countdown.
                        SafeLogout.Start(player.UserEntity.Read<User>().PlatformId);
                    }
                }
                if (prefab == Prefabs.AB_ExitCoffin_Travel_Phase_Base)
                {
                    if(entities[i].TryGetComponent(out SpellTarget spellTarget)
                       && entities[i].TryGetComponent(out Buff buff)
                        && buff.Target.TryGetComponent(out PlayerCharacter player))
                    {
                        SafeLogout.Stop(player.UserEntity.Read<User>().PlatformId);
                    }
                }
            }
        }
        catch
        {
        }
    }
}
