using CrimsonRaidGuard.Services;
using CrimsonRaidGuard.Structs;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Entities;
using VAMP;
using VAMP.Utilities;

namespace CrimsonRaidGuard.Guards;

/// <summary>
/// Returns true when the castle counts as offline, meaning the hit should be blocked.
/// </summary>
public static class OfflineGuard
{
	/// <summary>
	/// Holds one entry per attacker entity to throttle warnings. This file never removes entries.
	/// </summary>
	private static List<Warning> warnings = new List<Warning>();

	public static bool Handle(Entity castleHeartEntity, Entity attacker)
	{
		if (!Settings.OfflineGuard.Value)
		{
			return false;
		}
		if (!castleHeartEntity.TryGetComponent<CastleHeart>(out var castleHeart))
		{
			return false;
		}
		// Castles whose heart is not connected get no offline protection.
		if (!castleHeart.State.HasFlag(CastleHeartState.Connected))
		{
			return false;
		}
		if (!castleHeartEntity.TryGetComponent<ProjectM.UserOwner>(out var userOwner))
		{
			return false;
		}
		if (!userOwner.Owner._Entity.TryGetComponent<User>(out var owner))
		{
			return false;
		}
		
		if (OptOutService.IsOptedOut(owner.PlatformId))
		{
			return false;
		}
		
		// A clan entity that no longer exists is treated as no clan, so the clan-member loop is skipped.
		var clanEntity = Core.EntityManager.Exists(owner.ClanEntity._Entity) ? owner.ClanEntity._Entity : Entity.Null;

		if (Settings.FactorClanMembers.Value && !clanEntity.Equals(Entity.Null))
		{
			var buffer = owner.ClanEntity._Entity.ReadBuffer<SyncToUserBuffer>();
			var enumerator = buffer.GetEnumerator();
			

			// Any clanmate who is online without a safe logout, who connected after server boot
			// without one, or (without SafeLogout) who logged off less than TimeToVerifyOffline
			// seconds ago, lifts protection for the whole castle.
			while (enumerator.MoveNext())
			{
				if (!enumerator.Current.UserEntity.TryGetComponent<User>(out var user))
					continue;
				
				if (user.IsConnected && !SafeLogout.IsSafe(user.PlatformId))
				{
					return false;
				}

				DateTime userTime = DateTime.FromBinary(user.TimeLastConnected).ToLocalTime();
				
				if (Settings.SafeLogout.Value) 
				{
					if (userTime.CompareTo(Plugin.ServerBootTime) > 0 && !SafeLogout.IsSafe(user.PlatformId)) 
					{
						return false;
					}
				}
				else if (Settings.TimeToVerifyOffline.Value != -1 && userTime > DateTime.Now.AddSeconds(-Settings.TimeToVerifyOffline.Value))
				{
					return false;
				}
			}
		}

		if (owner.IsConnected && !SafeLogout.IsSafe(owner.PlatformId))
		{
			return false;
		}

		DateTime time = DateTime.FromBinary(owner.TimeLastConnected).ToLocalTime();
		bool valid = true;

		// Once server restarts safe logout will not work so we must check first and run once (bool = true) else set as (bool = false)
		if (Settings.SafeLogout.Value && time.CompareTo(Plugin.ServerBootTime) > 0) 
		{
			if (!SafeLogout.IsSafe(owner.PlatformId))
			{
				valid = false;
			}
		}
		else if (Settings.TimeToVerifyOffline.Value != -1)
        {
            // Example: with TimeToVerifyOffline 300, the owner must have been gone more than 300
            // seconds. A value of -1 skips this wait.
            if (time > DateTime.Now.AddSeconds(-Settings.TimeToVerifyOffline.Value))
            {
                valid = false;
            }
		}
		// ExpireOfflineGuard is in minutes. Example: with 120, an owner gone over two hours loses
		// protection. A value of -1 never expires.
		if(Settings.ExpireOfflineGuard.Value != -1)
		{
			if(time < DateTime.Now.AddMinutes(-Settings.ExpireOfflineGuard.Value))
			{
				valid = false;
			}
		}
		if(!valid)
		{
			return false;
		}
		if (attacker.Exists()){
			if (!warnings.Any(x => x.entity == attacker)){
				warnings.Add(new Warning(attacker));
				ChatUtil.SystemSendUser(attacker.Read<User>(), $"<color=#def>[RaidGuard]</color> {owner.CharacterName} is offline and cannot be raided.");
			}
			else
			{
				var warning = warnings.First(x => x.entity == attacker);

				// Repeat hits by the same attacker re-send the warning at most once every 10
				// seconds.
				if ((DateTime.Now - warning.lastMessage).TotalSeconds > 10)
				{
					ChatUtil.SystemSendUser(attacker.Read<User>(), $"<color=#def>[RaidGuard]</color> {owner.CharacterName} is offline and cannot be raided.");
					warning.lastMessage = DateTime.Now;
				}
			}
		}
		return true;
	}
}
