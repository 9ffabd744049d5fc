using CrimsonRaidGuard.Guards;
using CrimsonRaidGuard.Services;
using CrimsonRaidGuard.Structs;
using CrimsonRaidGuard.Utility;
using HarmonyLib;
using ProjectM;
using Unity.Collections;
using VAMP;
using VAMP.Utilities;

namespace CrimsonRaidGuard.Patches;

[HarmonyPatch]
internal static class DeathEventSystemPatch
{
    /// <summary>
    /// Runs before the dead are removed. A connected castle block destroyed by a siege golem or a
    /// placed barrel starts a raid on its castle, or adds the attacker to the raid already running.
    /// </summary>
    [HarmonyPatch(typeof(DeathEventSystem), nameof(DeathEventSystem.OnUpdate))]
    private static void Prefix(DeathEventSystem __instance)
    {
        if (!Core.hasInitialized) return;
        if (!Settings.RaidGuard.Value) return;

        foreach (var death in __instance._Query.ToComponentDataArray<DeathEvent>(Allocator.Temp))
        {
            if (!GuardUtils.IsHeartConnected(death.Died, out var castleHeart)) continue;

            var attacker = death.Killer;
            if (!GuardUtils.IsGolemAttacker(attacker) && !TNTGuard.HandleBreach(death.Killer, out attacker)) continue;

            var owner = castleHeart.Read<UserOwner>().Owner._Entity;
            if (OptOutService.IsOptedOut(owner)) continue;

            var attackerUser = attacker.Read<PlayerCharacter>().UserEntity;
            if (RaidService.IsRaidActive(castleHeart))
            {
                RaidService.TryAddNewRaiderParty(castleHeart, attackerUser);
            }
            else
            {
                RaidService.StartRaid(castleHeart, owner, attackerUser);
            }
        }
    }
}
