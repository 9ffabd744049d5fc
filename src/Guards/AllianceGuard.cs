/*
 * Decides whether a player attack or a siege breach should be stopped because of clan or alliance
 * ties. A true result tells the caller to block. Both methods return false unless the alliance
 * plugin is present and alliances are enabled. Each then resolves both sides' ClanTeam through the
 * user's clan entity and compares the ClanGuid values. Different clans count as allied when an
 * AreAllied method, found by reflection on the alliance API type, says so.
 */
using System.Collections.Generic;
using CrimsonRaidGuard.Services;
using CrimsonRaidGuard.Structs;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using Unity.Entities;
using UnityEngine;
using VAMP.Services;
using VAMP.Utilities;

namespace CrimsonRaidGuard.Guards;

public static class AllianceGuard
{
    public static bool Handle(PlayerCharacter source, PlayerCharacter target)
    {
        if (!Plugin.UsingAlliance)
            return false;
        if (!Settings.Alliances)
            return false;

        // A player whose clan entity has no ClanTeam, such as one not in a clan, is never blocked
        // here.
        if (!source.UserEntity.Read<User>().ClanEntity._Entity.TryGetComponent(out ClanTeam sourceTeam))
            return false;

        if (!target.UserEntity.Read<User>().ClanEntity._Entity.TryGetComponent(out ClanTeam targetTeam))
            return false;

        var targetClan = targetTeam.ClanGuid;
        var attackerClan = sourceTeam.ClanGuid;
        // Same-clan hits are left to the game; only allied but different clans are handled.
        if (targetClan == attackerClan)
            return false;
        
        // A missing API, a missing method or a non-bool result all become null and then false, so
        // the clans count as not allied.
        if ((Plugin.AllianceAPI?.GetMethod("AreAllied")?.Invoke(null, new object[] { targetClan, attackerClan }) as bool?)
                .GetValueOrDefault())
        {
            // Check if either player is in a raid
            bool isInRaid = RaidService.IsInRaidCheck(source.UserEntity) || RaidService.IsInRaidCheck(target.UserEntity);
    
            // Apply correct setting based on raid status
            if ((isInRaid && !Settings.FriendlyFireRaid.Value) || 
                (!isInRaid && !Settings.FriendlyFireWorld.Value))
            {
                // Being in a raid means either player is in one. Example: for allied clans with
                // neither player in a raid and FriendlyFireWorld off, the hit is blocked and this
                // notice goes to the attacker only.
                ChatUtil.SystemSendUser(source.UserEntity.Read<User>(), "<color=#def>[Alliance]</color> You cannot attack a member of your alliance.");
                return true;
            }
        }

        return false;
    }
    
    public static bool HandleBreach(Entity castleHeartEntity, PlayerCharacter source)
    {
        if (!Plugin.UsingAlliance)
            return false;
        if (!Settings.Alliances)
            return false;
        
        if (!castleHeartEntity.TryGetComponent(out CastleHeart castleHeart))
            return false;
        
        if (!castleHeart.State.HasFlag(CastleHeartState.Connected))
            return false;
        
        if (!castleHeartEntity.TryGetComponent(out CastleHeartConnection castleHeartConnection))
            return false;
        
        if (!castleHeartConnection.CastleHeartEntity._Entity.TryGetComponent(out UserOwner userOwner))
            return false;
        
        if (!userOwner.Owner._Entity.TryGetComponent(out User user))
            return false;
        
        if (!user.ClanEntity._Entity.TryGetComponent(out ClanTeam clanTeam))
            return false;
        
        if (!source.UserEntity.Read<User>().ClanEntity._Entity.TryGetComponent(out ClanTeam sourceTeam))
            return false;        
        
        var targetClan = clanTeam.ClanGuid;
        var attackerClan = sourceTeam.ClanGuid;
        
        // Unlike Handle, a breach by the owning clan itself also returns true.
        if (targetClan == attackerClan)
            return true;
        
        if ((Plugin.AllianceAPI?.GetMethod("AreAllied")?.Invoke(null, new object[] { targetClan, attackerClan }) as bool?)
                .GetValueOrDefault())
        {
            return true;
        }

        return false;
    }
}
