/*
 * Before the vampire-downed event system runs, resolves each event's root owner and destroys one
 * buff, identified by a fixed prefab GUID, on that owner's current character if it has it.
 */
using HarmonyLib;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using VAMP;
using VAMP.Services;
using VAMP.Utilities;

namespace CrimsonRaidGuard.Patches;

[HarmonyPatch(typeof(VampireDownedServerEventSystem))]
public static class VampireDownedHook
{
    [HarmonyPatch(nameof(VampireDownedServerEventSystem.OnUpdate)), HarmonyPrefix]
    public static void Prefix(VampireDownedServerEventSystem __instance)
    {
        var entities = __instance.__query_1174204813_0.ToEntityArray(Allocator.Temp);
        foreach (var entity in entities)
        {
            CheckForSilverDebuff(entity);
        }
    }

    private static void CheckForSilverDebuff(Entity entity)
    {
        // Events whose root owner can't be found are left alone.
        if (!VampireDownedServerEventSystem.TryFindRootOwner(entity, 1, VAMP.Core.Server.EntityManager, out var owner))
            return;
        
        // The buff is looked up on the user's LocalCharacter rather than on the owner entity
        // itself.
        var character = owner.Read<PlayerCharacter>().UserEntity.Read<User>().LocalCharacter._Entity; 
        if (VAMP.Core.ServerGameManager.TryGetBuff(character, new PrefabGUID(853298599).ToIdentifier(), out Entity buffEntity))
        {
            DestroyUtility.Destroy(VAMP.Core.EntityManager, buffEntity);
        }
    }
}
