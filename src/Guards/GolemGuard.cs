/*
 * Decides whether siege golems get protection and whether a hit on a protected golem is punished.
 * HandleHit runs when a golem strikes something. A golem whose user passes the raid check gets
 * raid protection through RaidService. Otherwise, a golem striking a castle-connected target gets
 * protection tied to that heart's owner through GolemService. HandleProtection runs when a player
 * hits a golem and debuffs the attacker when either kind of protection forbids the hit. Both
 * return false at once while the GolemGuard setting is off.
 */
using CrimsonRaidGuard.Services;
using CrimsonRaidGuard.Structs;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Entities;
using VAMP;
using VAMP.Utilities;

namespace CrimsonRaidGuard.Guards;

public static class GolemGuard
{
	private static readonly PrefabGUID siegeGolem = new PrefabGUID(914043867);

	public static bool HandleHit(Entity golem, Entity target)
	{
        if (!Settings.GolemGuard.Value)
        {
            return false;
        }
        
        if (!VAMP.Core.ServerGameManager.TryGetBuff(golem, siegeGolem.ToIdentifier(), out var buffEntity))
        {
            return false;
        }

        if (!golem.TryGetComponent(out PlayerCharacter playerCharacter))
        {
            return false;
        }

        if (RaidService.IsInRaidCheck(playerCharacter.UserEntity))
        {
            // Raid protection takes precedence: a golem whose user passes the raid check never
            // gets the castle-owner protection below, even if it hit a castle structure.
            RaidService.ProtectRaidGolem(playerCharacter.UserEntity, buffEntity, Settings.GolemHitBreachedProtection.Value);
            return true;
        }
        else if (target.TryGetComponent<CastleHeartConnection>(out var castleHeart))
        {
            // The protection is tied to the user entity that owns the struck structure's castle
            // heart, and its strength comes from GolemHitAttackProtection.
            GolemService.ProtectGolem(buffEntity, castleHeart.CastleHeartEntity._Entity.Read<UserOwner>().Owner._Entity, Settings.GolemHitAttackProtection.Value);
            return true;
        }
        
        return false;
    }
	
	public static bool HandleProtection(Entity spellSource, Entity target)
	{
		if (!Settings.GolemGuard.Value) 
            return false;
        
        Logger.Log("Handle Golem Protection - 0");
        if (!spellSource.TryGetComponent(out PlayerCharacter playerCharacter))
        {
            return false;
        }
        
        Logger.Log("Handle Golem Protection - 1");
        if (!target.TryGetComponent(out PlayerCharacter owner))
        {
            return false;
        }
        
        Logger.Log("Handle Golem Protection - 2");
        if (!VAMP.Core.ServerGameManager.TryGetBuff(target, siegeGolem.ToIdentifier(), out var buffEntity))
        {
            return false;
        }
        
        Logger.Log("Handle Golem Protection - 3");
        // Raid protection is tested first. If it is present but ThirdPartyCheck fails, the method
        // returns false without consulting GolemService.
        if (RaidService.IsRaidGolemProtected(buffEntity))
        {
            Logger.Log("Handle Golem Protection - 4");
            if (RaidService.ThirdPartyCheck(owner.UserEntity, playerCharacter.UserEntity, out var wasActive))
            {
                Logger.Log("Handle Golem Protection - 5");
                // The debuff goes to the attacker's current character, read from its user entity,
                // and true tells the caller the hit was handled.
                RaidService.ApplyDebuff(playerCharacter.UserEntity.Read<User>().LocalCharacter._Entity, playerCharacter.UserEntity, true, "Third partying is not allowed!");
                return true;
            }
        }
        else if (GolemService.IsProtected(buffEntity, playerCharacter.UserEntity))
        {
            Logger.Log("Handle Golem Protection - 6");
            RaidService.ApplyDebuff(playerCharacter.UserEntity.Read<User>().LocalCharacter._Entity, playerCharacter.UserEntity, true, "Third partying is not allowed!");
            return true;
        }
        
        Logger.Log("Handle Golem Protection - 7");
        return false;
    }
}
