/*
 * Recognises explosive barrel mines in castle combat. HandleHit decides whether a barrel explosion
 * on a castle is blocked, deferring to OfflineGuard once no raid is running. HandleBreach reports
 * which character placed a barrel that killed something.
 */
using CrimsonRaidGuard.Services;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Entities;
using VAMP;
using VAMP.Data;
using VAMP.Utilities;

namespace CrimsonRaidGuard.Guards;

public static class TNTGuard
{
	public static readonly PrefabGUID T01 = Prefabs.TM_EH_Mines_ExplosiveBarrel_Placeable_T01;

	public static readonly PrefabGUID T02 = Prefabs.TM_EH_Mines_ExplosiveBarrel_Placeable_T02;

	public static bool HandleHit(Entity sourceEntity, PrefabGUID prefabGUID, Entity castleHeartEntity)
	{
		// Only the two activated barrel buffs are considered; any other prefab is left unhandled.
		if (prefabGUID != Prefabs.EH_Mines_ExplosiveBarrel_ActivatedBuff_Standard_T01 && prefabGUID != Prefabs.EH_Mines_ExplosiveBarrel_ActivatedBuff_Standard_T02)
		{
			return false;
		}

		if (!sourceEntity.TryGetComponent(out ProjectM.EntityOwner entityOwner))
		{
			return false;
		}
		if (!entityOwner.Owner.TryGetComponent(out ProjectM.UserOwner userOwner))
		{
			return false;
		}
		// During an active raid, barrels are never blocked. Otherwise the castle is protected only
		// when OfflineGuard finds its owner offline, and the placer's user entity is passed so
		// that user receives the warning.
		if (RaidService.IsRaidActive(castleHeartEntity))
		{
			return false;
		}
		if (OfflineGuard.Handle(castleHeartEntity, userOwner.Owner._Entity))
		{
			return true;
		}
		return false;
	}
	
	public static bool HandleBreach(Entity killerEntity, out Entity owner)
	{
		owner = Entity.Null;
		if (!killerEntity.TryGetComponent(out PrefabGUID prefabGUID))
		{
			return false;
		}
		if (prefabGUID != T01 && prefabGUID != T02)
		{
			return false;
		}
		if (!killerEntity.TryGetComponent(out ProjectM.UserOwner userOwner))
		{
			return false;
		}
		// The out value is the placing user's character entity, not the user entity itself.
		owner = userOwner.Owner._Entity.Read<User>().LocalCharacter._Entity;
		return true;
	}
}
