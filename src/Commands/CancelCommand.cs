/*
 * Handles the raid cancel chat command, which ends an active raid guard on the castle the caller
 * is standing in. The caller must be inside friendly territory whose castle heart has an active
 * raid. They must then either own that heart or, if they own no heart at all, lead the clan that
 * the heart's owner belongs to.
 */
using CrimsonRaidGuard.Services;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using Unity.Entities;
using VAMP;
using VAMP.Data;
using VAMP.Services;
using VAMP.Utilities;
using VampireCommandFramework;

namespace CrimsonRaidGuard.Commands;

[CommandGroup("raid")]
internal static class CancelCommand
{
    [Command("Cancel")]
    public static void CancelRaidGuard(ChatCommandContext ctx)
    {
        if (!EntityUtil.IsInBase(ctx.User.LocalCharacter._Entity, out var territory, out var alignment, true))
        {
            ctx.Reply("You are not in a friendly Castle.");
            return;
        }
        if (alignment != TerritoryAlignment.Friendly)
        {
            ctx.Reply("You are not in a friendly Castle.");
            return;
        }

        var castleHeart = territory.Read<CastleTerritory>().CastleHeart;
        if (!RaidService.IsRaidActive(castleHeart))
        {
            ctx.Reply("There is no raid active on this castle.");
            return;
        }

        // A player who owns some castle heart is judged only by whether it is this one; the
        // clan-leader route is tried only for players who own none.
        if (CastleHeartService.TryGetByOwnerUser(ctx.User, out var playerCastleHeart))
        {
            if (castleHeart.Equals(playerCastleHeart))
            {
                RaidService.CancelRaid(castleHeart);
                ctx.Reply("Raid Guard canceled. Protections have been lifted.");
                return;
            }
            ctx.Reply("You do not own this castle.");
        }
        else
        {
            if (ctx.User.ClanEntity._Entity.Equals(Entity.Null))
            {
                ctx.Reply("You do not own this castle.");
                return;
            }

            // The heart's owner points at a user entity, and TryGetComponent turns an owner
            // without a User component into a refusal.
            var ownerEntity = castleHeart.Read<ProjectM.UserOwner>().Owner._Entity;
            if (ClanService.IsClanLeader(ctx.User) && ownerEntity.TryGetComponent<User>(out var ownerUser) && ownerUser.ClanEntity._Entity.Equals(ctx.User.ClanEntity._Entity))
            {
                RaidService.CancelRaid(castleHeart);
                ctx.Reply("Raid Guard canceled. Protections have been lifted.");
                return;
            }

            ctx.Reply("You do not own the castle and you are not the clan leader.");
            return;
        }
    }
}
