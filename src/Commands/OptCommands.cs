/*
 * Lets a castle's owner, or the leader of the owner's clan, suspend raid protection for a set
 * time, restore it, and check its state. Every command first requires the caller to stand in
 * friendly castle territory. It then resolves the castle heart and the platform id of the heart's
 * owning user, which is the key OptOutService stores opt-outs under. OptOut parses a duration into
 * an absolute local time, ends any raid running on the castle, then records the opt-out. OptIn
 * removes it, and OptStatus reports it without any ownership check.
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
internal static class OptCommands
{
    [Command("OptOut")]
    public static void OptOut(ChatCommandContext ctx, string duration = "1h")
    {
        if (!EntityUtil.IsInBase(ctx.User.LocalCharacter._Entity, out var territory, out var alignment, false))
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
        var hasOwnership = false;

        // Ownership follows the cancel rule. A caller who owns some heart qualifies only if it is
        // this heart. Otherwise the caller needs a clan, must lead it, and the heart's owner must
        // be in that same clan.
        if (CastleHeartService.TryGetByOwnerUser(ctx.User, out var playerCastleHeart))
        {
            if (castleHeart.Equals(playerCastleHeart))
            {
                hasOwnership = true;
            }
        }
        else
        {
            var ownerEntity = castleHeart.Read<ProjectM.UserOwner>().Owner._Entity;
            if (!ctx.User.ClanEntity._Entity.Equals(Entity.Null) && ClanService.IsClanLeader(ctx.User) && ownerEntity.TryGetComponent<User>(out var ownerUser) && ownerUser.ClanEntity._Entity.Equals(ctx.User.ClanEntity._Entity))
            {
                hasOwnership = true;
            }
        }

        if (!hasOwnership)
        {
            ctx.Reply("You do not own this castle and you are not the clan leader.");
            return;
        }

        if (!TryParseDuration(duration, out var until))
        {
            ctx.Reply("Invalid duration format. Use format like: 1h, 30m, 2d, etc.");
            return;
        }

        // The opt-out is keyed by the heart owner's platform id, not the caller's, so a clan
        // leader's opt-out is stored against the owner.
        var castleOwnerEntity = castleHeart.Read<ProjectM.UserOwner>().Owner._Entity;
        if (!castleOwnerEntity.Has<User>())
        {
            ctx.Reply("Unable to determine castle owner.");
            return;
        }

        var platformId = castleOwnerEntity.Read<User>().PlatformId;
        
        // An active raid is cancelled before the opt-out is stored, so the castle is not left
        // under a running raid while opted out.
        if (RaidService.IsRaidActive(castleHeart))
        {
            RaidService.CancelRaid(castleHeart);
        }
        
        OptOutService.Add(platformId, until);

        ctx.Reply($"Castle has been opted out of raid protection until {until:yyyy-MM-dd HH:mm:ss}. Protections will not apply to this castle during this period.");
    }

    [Command("OptIn")]
    public static void OptIn(ChatCommandContext ctx)
    {
        if (!EntityUtil.IsInBase(ctx.User.LocalCharacter._Entity, out var territory, out var alignment, false))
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
        var hasOwnership = false;

        if (CastleHeartService.TryGetByOwnerUser(ctx.User, out var playerCastleHeart))
        {
            if (castleHeart.Equals(playerCastleHeart))
            {
                hasOwnership = true;
            }
        }
        else
        {
            var ownerEntity = castleHeart.Read<ProjectM.UserOwner>().Owner._Entity;
            if (!ctx.User.ClanEntity._Entity.Equals(Entity.Null) && ClanService.IsClanLeader(ctx.User) && ownerEntity.TryGetComponent<User>(out var ownerUser) && ownerUser.ClanEntity._Entity.Equals(ctx.User.ClanEntity._Entity))
            {
                hasOwnership = true;
            }
        }

        if (!hasOwnership)
        {
            ctx.Reply("You do not own this castle and you are not the clan leader.");
            return;
        }

        var castleOwnerEntity = castleHeart.Read<ProjectM.UserOwner>().Owner._Entity;
        if (!castleOwnerEntity.Has<User>())
        {
            ctx.Reply("Unable to determine castle owner.");
            return;
        }

        var platformId = castleOwnerEntity.Read<User>().PlatformId;
        
        // Checking IsOptedOut first gives a distinct reply for castles with no opt-out; a false
        // return from Remove after that is reported as a failure.
        if (!OptOutService.IsOptedOut(platformId))
        {
            ctx.Reply("This castle is not currently opted out of raid protection.");
            return;
        }

        if (OptOutService.Remove(platformId))
        {
            ctx.Reply("Castle has been opted back into raid protection. Protections will now apply normally.");
        }
        else
        {
            ctx.Reply("Failed to remove opt-out status.");
        }
    }

    [Command("OptStatus")]
    public static void OptStatus(ChatCommandContext ctx)
    {
        if (!EntityUtil.IsInBase(ctx.User.LocalCharacter._Entity, out var territory, out var alignment, false))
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
        var castleOwnerEntity = castleHeart.Read<ProjectM.UserOwner>().Owner._Entity;
        
        if (!castleOwnerEntity.Has<User>())
        {
            ctx.Reply("Unable to determine castle owner.");
            return;
        }

        var platformId = castleOwnerEntity.Read<User>().PlatformId;
        
        // Any player standing in the friendly territory can see the status, since no ownership
        // check is made here.
        if (OptOutService.IsOptedOut(platformId))
        {
            var optedOut = OptOutService.Get(platformId);
            ctx.Reply($"This castle is opted out of raid protection until {optedOut.Until:yyyy-MM-dd HH:mm:ss}.");
        }
        else
        {
            ctx.Reply("This castle is currently opted into raid protection. Normal protections apply.");
        }
    }

    /// <summary>
    /// Turns a leading number plus a unit suffix into an absolute local time from now. For example,
    /// 1.5h gives DateTime.Now plus 90 minutes and 2w gives now plus 14 days. On failure, until is
    /// left at the current time and false is returned.
    /// </summary>
    private static bool TryParseDuration(string duration, out DateTime until)
    {
        until = DateTime.Now;

        if (string.IsNullOrEmpty(duration)) return false;
        
        // Lower-casing and trimming make 2H and " 2h " valid. A space inside, as in "2 h", ends up
        // in the unit and fails the match.
        duration = duration.ToLower().Trim();
        
        // A leading digit is required, so forms like .5h or -1h are refused.
        if (!char.IsDigit(duration[0])) return false;

        string numberPart = "";
        string unitPart = "";
        int i = 0;

        // Digits and dots are collected together, so text such as 1.2.3h reaches double.TryParse
        // and fails there.
        while (i < duration.Length && (char.IsDigit(duration[i]) || duration[i] == '.'))
        {
            numberPart += duration[i];
            i++;
        }
        
        // Everything after the number, including further digits, becomes the unit, so 1h30m gives
        // the unit h30m and fails the switch.
        while (i < duration.Length)
        {
            unitPart += duration[i];
            i++;
        }

        if (!double.TryParse(numberPart, out double value)) return false;

        switch (unitPart)
        {
            case "m":
            case "min":
            case "minute":
            case "minutes":
            case "mins":
                until = DateTime.Now.AddMinutes(value);
                break;
                
            case "h":
            case "hr":
            case "hour":
            case "hours":
            case "hrs":
                until = DateTime.Now.AddHours(value);
                break;
                
            case "d":
            case "day":
            case "days":
                until = DateTime.Now.AddDays(value);
                break;

            // Weeks are converted to days, so 1w is now plus seven days.
            case "w":
            case "week":
            case "weeks":
                until = DateTime.Now.AddDays(value * 7);
                break;
                
            default:
                return false;
        }

        return true;
    }
}
