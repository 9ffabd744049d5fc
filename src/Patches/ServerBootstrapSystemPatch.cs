/*
 * Before the server processes a disconnect, maps the connection id to the approved user's index,
 * takes that user's entity and removes it from every active raid. If the lookup throws, the
 * exception is ignored and nothing is removed.
 */
using CrimsonRaidGuard.Services;
using HarmonyLib;
using ProjectM;
using Stunlock.Network;

namespace CrimsonRaidGuard.Patches;

[HarmonyPatch]
internal static class ServerBootstrapSystemPatch
{
    [HarmonyPatch(typeof(ServerBootstrapSystem), nameof(ServerBootstrapSystem.OnUserDisconnected))]
    [HarmonyPrefix]
    private static void OnUserDisconnectedPrefix(ServerBootstrapSystem __instance,  NetConnectionId netConnectionId, ConnectionStatusChangeReason connectionStatusReason, string extraData)
    {
        try
        {
            int index = __instance._NetEndPointToApprovedUserIndex[netConnectionId];
            var disconnectedUser = __instance._ApprovedUsersLookup[index].UserEntity;
            RaidService.RemoveUserFromActiveRaids(disconnectedUser);
        }
        catch
        {
        }
    }
}
