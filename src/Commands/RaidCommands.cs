using CrimsonRaidGuard.Services;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using Unity.Entities;
using VAMP;
using VAMP.Models;
using VAMP.Services;
using VAMP.Utilities;
using VampireCommandFramework;

namespace CrimsonRaidGuard.Commands;

[CommandGroup("raid")]
internal static class RaidCommands
{
    [Command("Members", null, null, "Displays list of players active in raid")]
    public static void ListRaidTeam(ChatCommandContext ctx)
    {
        // Team entries are user entities, read as User below.
        if (RaidService.GetActiveTeam(ctx.Event.SenderUserEntity, out List<Entity> team))
        {
            var message = "Your raid team is ";
            // Names are comma-joined with a trailing period. Example: "Your raid team is A, B."
            for (int i = 0; i < team.Count; i++)
            {
                var user = team[i].Read<User>();
                message += user.CharacterName.ToString();
                if (i < team.Count - 1)
                {
                    message += ", ";
                }
            }
            ctx.Reply(message + ".");
        }
        else
        {
            ctx.Reply("You are not in an active raid team.");
        }
    }

    /// <summary>
    /// Admin only. With no name it lists every defending owner. With a name it shows both teams of
    /// that player's raid.
    /// </summary>
    [Command("Check", null, null, null, null, true)]
    public static void AdminCheck(ChatCommandContext ctx, string playerName = "")
    {
        // user wants all castle defending
        if (string.IsNullOrEmpty(playerName)) {
            // Participants is keyed by castle heart. Each key's UserOwner gives the defending
            // owner listed below.
            var dict = RaidService.Participants;
            if (dict.Count == 0) {
                ctx.Reply("No active raids.");
                return;
            }
            
            var string1 = "\nDefending Owners under Raid:\n";

            foreach (var obj in dict) {
                var user = obj.Key.Read<ProjectM.UserOwner>().Owner._Entity.Read<User>();

                string1 += user.CharacterName.Value + "\n";
            }
            
            ctx.Reply(string1);
            return;
        }

        if (!PlayerService.TryFindByName(playerName, out Player player))
        {
            ctx.Reply($"Could not find player with the name {playerName}.");
            return;
        }
        
        // Attackers are listed before defenders. The lookup is by the player's user entity, so
        // either side of the raid can be named.
        if (RaidService.GetBothTeams(player.User, out List<Entity> defenders, out List<Entity> attackers))
        {
            var string1 = "\nAttackers:\n";

            foreach (var att in attackers)
            {
                var attUser = att.Read<User>();
                
                string1 += attUser.CharacterName.Value + "\n";
            }
            
            string1 += "\nDefenders:\n";

            foreach (var dev in defenders)
            {
                var deUser = dev.Read<User>();
                
                string1 += deUser.CharacterName.Value + "\n";
            }

            ctx.Reply(string1);
        }
        else
        {
            ctx.Reply($"No active raid was found for {playerName}.");
        }
    }
    
    /// <summary>
    /// Admin only, with shorthand "toggle". It flips the RaidGuard setting for the running server.
    /// </summary>
    [Command("ToggleGuard", "toggle", null, "Allows toggling CrimsonRaidGuard on/off", null, true)]
    public static void ToggleRaidGuard(ChatCommandContext ctx)
    {
        if (Structs.Settings.RaidGuard.Value)
        {
            Structs.Settings.RaidGuard.Value = false;
            ctx.Reply("CrimsonRaidGuard has been disabled.");
        }
        else
        {
            Structs.Settings.RaidGuard.Value = true;
            ctx.Reply("CrimsonRaidGuard has been enabled.");
        }
    }
}
