using System.Collections.Generic;
using CrimsonRaidGuard.Guards;
using CrimsonRaidGuard.Services;
using CrimsonRaidGuard.Structs;
using CrimsonRaidGuard.Utility;
using HarmonyLib;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using VAMP;
using VAMP.Services;
using VAMP.Utilities;
using Buff = ProjectM.Buff;

namespace CrimsonRaidGuard.Patches;

/// <summary>
/// Runs before StatChangeSystem applies pending changes. Setting an event's Change to zero cancels
/// that hit.
/// </summary>
[HarmonyPatch(typeof(StatChangeSystem))]
internal static class StatChangeSystemPatch
{
    [HarmonyPatch(nameof(StatChangeSystem.OnUpdate))]
    private static void Prefix(StatChangeSystem __instance)
    {
        if (!Core.hasInitialized)
        {
            return;
        }

        // Guard: Check setting, return if disabled
        if (!Settings.RaidGuard.Value)
        {
            return;
        }

        EntityManager entityManager = __instance.EntityManager;

        // A TempJob allocation must be disposed, and the finally block does this even when
        // processing throws.
        NativeArray<Entity> statChangeEntities = __instance._Query.ToEntityArray(allocator: Allocator.TempJob);
        try
        {
            // Process queued events
            foreach (Entity eventEntity in statChangeEntities)
            {
                ProcessStatChangeEvent(entityManager, eventEntity);
            }
        }
        catch (System.Exception e)
        {
            Plugin.LogInstance.LogInfo(e);
        }
        finally
        {
            if (statChangeEntities.IsCreated)
            {
                statChangeEntities.Dispose();
            }
        }
    }

    /// <summary>
    /// Processes a single StatChangeEvent entity and applies protection logic if needed.
    /// Returns true if damage was blocked, false otherwise.
    /// </summary>
    private static bool ProcessStatChangeEvent(EntityManager em, Entity eventEntity)
    {
        // Validate event entity exists and extract event data
        if (!em.Exists(eventEntity) || !em.HasComponent<StatChangeEvent>(eventEntity))
        {
            return false;
        }

        StatChangeEvent statEvent = em.GetComponentData<StatChangeEvent>(eventEntity);

        // Filter: Only process Health damage (negative changes)
        if (statEvent.StatType != StatType.Health || statEvent.Change >= 0)
        {
            // Healing and zero changes pass through. Only health loss is guarded.
            return false;
        }

        Entity target = statEvent.Entity; // Entity being damaged
        Entity source = statEvent.Source; // Entity dealing damage

        // Get the prefab GUID of the source entity to identify what type of entity is attacking
        PrefabGUID sourcePrefab = new PrefabGUID();
        // If neither the source nor its owner has a PrefabGUID, sourcePrefab keeps its default
        // value, and TNTGuard receives that default.
        if (em.Exists(source) && em.HasComponent<PrefabGUID>(source))
        {
            sourcePrefab = em.GetComponentData<PrefabGUID>(source);
        }
        else if (em.Exists(source) && em.HasComponent<EntityOwner>(source))
        {
            // If the source entity itself doesn't have a PrefabGUID, check its owner
            // This handles cases where the source entity is a weapon, projectile, etc.
            Entity sourceOwner = em.GetComponentData<EntityOwner>(source).Owner;
            if (em.Exists(sourceOwner) && em.HasComponent<PrefabGUID>(sourceOwner))
            {
                sourcePrefab = em.GetComponentData<PrefabGUID>(sourceOwner);
            }
        }
        
        // Validate source entity
        if (!em.Exists(target) || !em.Exists(source))
        {
            return false;
        }

        // Check if source has ownership - this indicates PvP (player directly attacking)
        if (!em.HasComponent<EntityOwner>(source))
        {
            // No owner = environmental damage/traps - allow by default
            return false;
        }

        // The checks run in a fixed order: TNT range, castle heart rules, then player-target
        // rules. The first rule that returns true ends processing for this event.
        Entity directSourceOwner = em.GetComponentData<EntityOwner>(source).Owner;
        if (!em.Exists(directSourceOwner))
        {
            return false;
        }
        
        // Resolve the ultimate owner - if the direct owner is a pet/minion, trace back to the player
        Entity ultimateOwner = ResolveUltimateOwner(em, directSourceOwner);
        
        // Handle CastleHeart damage
        if (GuardUtils.IsHeartConnected(target, out var castleHeartEntity))
        {
            // CastleHeart TNT range checking
            if (TNTGuard.HandleHit(source, sourcePrefab, castleHeartEntity))
            {
                BlockDamage(eventEntity, statEvent);
                return true;
            }

            if (!GuardUtils.IsGolemAttacker(target)
                && ProcessCastleHeartDamage(em, eventEntity, statEvent, castleHeartEntity, ultimateOwner, target))
            {
                return true;
            }
        }

        // Check if target is player-owned and apply appropriate protections
        if (em.HasComponent<UnitLevel>(target))
        {
            // Any target with UnitLevel returns here unguarded, so the golem, third-party and
            // alliance checks below only see targets without it.
            return false;
        }

        // ===== PLAYER-OWNED ENTITY PROTECTION =====
        if(ProcessGolemProtection(em, eventEntity, statEvent, ultimateOwner, target)) return true;
        // The third-party check runs before the alliance check, so a detected third-party hit
        // returns before alliance rules are looked at.
        if(ProcessThirdPartyDamage(em, eventEntity, statEvent, ultimateOwner, target)) return true;
        if(ProcessAllianceGuard(em, eventEntity, statEvent, ultimateOwner, target)) return true;

        return false;
    }
    
    /// <summary>
    /// Resolves the ultimate owner of an entity by tracing back through ownership chains.
    /// Handles cases where entities like pets/familiars are the direct owner but belong to a player.
    /// </summary>
    private static Entity ResolveUltimateOwner(EntityManager em, Entity directOwner)
    {
        // If direct owner is a player, return it immediately
        if (em.HasComponent<PlayerCharacter>(directOwner))
        {
            // Ownership is followed at most two steps. For example, projectile to pet to player
            // resolves to the player, while a player three steps away resolves to Entity.Null.
            return directOwner;
        }
        
        // Check if the direct owner has an owner (pet/minion case)
        if (em.HasComponent<EntityOwner>(directOwner))
        {
            Entity parentOwner = em.GetComponentData<EntityOwner>(directOwner).Owner;
            if (em.Exists(parentOwner) && em.HasComponent<PlayerCharacter>(parentOwner))
            {
                return parentOwner;
            }
        }
        
        // Couldn't resolve to a player
        return Entity.Null;
    }

    /// <summary>
    /// Handles damage to CastleHeart entities, checking if target is connected to any protected entity
    /// </summary>
    private static bool ProcessCastleHeartDamage(EntityManager em, Entity eventEntity, StatChangeEvent originalEvent,
                                          Entity castleHeartEntity, Entity ultimateOwner, Entity targetEntity)
    {
        if (ultimateOwner == Entity.Null)
            return false;

        // For golem attackers the order is offline protection, then a same-clan or allied breach,
        // then GolemGuard. When GolemGuard returns true, processing ends without the damage being
        // zeroed here.
        if (GuardUtils.IsGolemAttacker(ultimateOwner))
        {
            if (OfflineGuard.Handle(castleHeartEntity, ultimateOwner.Read<PlayerCharacter>().UserEntity))
            {
                BlockDamage(eventEntity, originalEvent);
                return true;
            }
            if (AllianceGuard.HandleBreach(castleHeartEntity, ultimateOwner.Read<PlayerCharacter>()))
            {
                BlockDamage(eventEntity, originalEvent);
                return true;
            }
            if (GolemGuard.HandleHit(ultimateOwner, targetEntity))
            {
                return true;
            }
        }
        else
        {
            // Check if attacker is in a raid
            if (!Settings.OnDamageJoining.Value)
                return false;

            // Without a golem, a player who damages a castle with an active raid joins that raid
            // as a new raider party, unless they are already in it. The damage itself is never
            // blocked on this path.
            if (!RaidService.IsRaidActive(castleHeartEntity))
                return false;

            if (RaidService.IsInRaidCheck(ultimateOwner.Read<PlayerCharacter>().UserEntity, castleHeartEntity))
                return false;
        
            RaidService.TryAddNewRaiderParty(castleHeartEntity, ultimateOwner.Read<PlayerCharacter>().UserEntity);
        }
       
        return false;
    }

    private static bool ProcessGolemProtection(EntityManager em, Entity eventEntity, StatChangeEvent originalEvent,
        Entity ultimateOwner, Entity targetEntity)
    {
        if (ultimateOwner == Entity.Null)
            return false;
        
        if (GolemGuard.HandleProtection(ultimateOwner, targetEntity))
        {
            BlockDamage(eventEntity, originalEvent);
            return true;
        }

        return false;
    }
    
    private static bool ProcessThirdPartyDamage(EntityManager em, Entity eventEntity, StatChangeEvent originalEvent, Entity ultimateOwner, Entity targetEntity)
    {
        if (ultimateOwner == Entity.Null)
            return false;
        
        if (!targetEntity.TryGetComponent(out PlayerCharacter targetCharacter))
                return false;

        if (!ultimateOwner.TryGetComponent(out PlayerCharacter sourceCharacter))
            return false;

        // A detected third-party hit returns true even when BlockThirdPartyDamage is off. That skips
        // the alliance check and lets the damage land.
        if (HandleThirdPartyDamage(targetCharacter, sourceCharacter))
        {
            if (Settings.BlockThirdPartyDamage.Value)
            {
                BlockDamage(eventEntity, originalEvent);
            }
            return true;
        }

        return false;
    }
    
    private static bool ProcessAllianceGuard(EntityManager em, Entity eventEntity, StatChangeEvent originalEvent, Entity ultimateOwner,
        Entity targetEntity)
    {
        if (ultimateOwner == Entity.Null)
            return false;
        
        if (!targetEntity.TryGetComponent(out PlayerCharacter targetCharacter))
            return false;
        
        if (!ultimateOwner.TryGetComponent(out PlayerCharacter sourceCharacter))
            return false;
        
        if (AllianceGuard.Handle(sourceCharacter, targetCharacter))
        {
            BlockDamage(eventEntity, originalEvent);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Blocks damage by setting the StatChangeEvent Change value to 0
    /// </summary>
    private static void BlockDamage(Entity eventEntity, StatChangeEvent originalEvent)
    {
        // StatChangeEvent is a struct, so the copy is changed and written back to the entity.
        // Without the write, the hit would apply unchanged.
        StatChangeEvent modifiedEvent = originalEvent;
        modifiedEvent.Change = 0f;
        eventEntity.Write(modifiedEvent);
    }

    /// <summary>
    /// Handles third-party damage (PvP damage from non-raid attackers on players in raids)
    /// </summary>
    private static bool HandleThirdPartyDamage(PlayerCharacter targetCharacter, PlayerCharacter sourceCharacter)
    {
        // A true result ends processing whether or not isThirdParty is set. The debuff is applied
        // only when isThirdParty is also set.
        if (RaidService.ThirdPartyCheck(targetCharacter.UserEntity, sourceCharacter.UserEntity, out bool isThirdParty))
        {
            if (isThirdParty)
            {
                // The last argument is true only when AutoKillInterference is on and the source
                // character's Health is 10 or less.
                if (sourceCharacter.UserEntity.Read<User>().LocalCharacter._Entity.Has<Health>() && sourceCharacter.UserEntity.Read<User>().LocalCharacter._Entity.Read<Health>().Value <= 10 && Settings.AutoKillInterference.Value)
                {
                    RaidService.ApplyDebuff(sourceCharacter.UserEntity.Read<User>().LocalCharacter._Entity,
                        sourceCharacter.UserEntity, true,
                        "Third partying is not allowed!", true);
                }
                else
                {
                    RaidService.ApplyDebuff(sourceCharacter.UserEntity.Read<User>().LocalCharacter._Entity,
                        sourceCharacter.UserEntity, true,
                        "Third partying is not allowed!", false);
                }
            }
            return true;
        }
        return false;
    }
}
