/*
 * Provides raid chat commands: a listing of the caller's raid team, an admin check, and an admin
 * toggle for the main guard setting. The admin check lists either all defending castle owners or a
 * named player's attackers and defenders. Team and participant lists come from RaidService as
 * entities whose User character names are joined into a single reply.
 */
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
    [Command("Members", description: "Displays list of players active in raid")]
    public static void ListRaidTeam(ChatCommandContext ctx)
    {
        // Names are joined with commas and the list ends with a period, so two members A and B
        // give "Your raid team is A, B."
        if (RaidService.GetActiveTeam(ctx.Event.SenderUserEntity, out List<Entity> team))
        {
            var message = "Your raid team is ";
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

    [Command("Check", adminOnly: true)]
    public static void AdminCheck(ChatCommandContext ctx, string playerName = "")
    {
        // user wants all castle defending
        if (string.IsNullOrEmpty(playerName)) {
            // With no name given, each key of Participants is read as a castle heart, and its
            // owning user's character name is listed one per line.
            var participants = RaidService.Participants;
            if (participants.Count == 0) {
                ctx.Reply("No active raids.");
                return;
            }
            
            var message = "\nDefending Owners under Raid:\n";

            foreach (var raid in participants) {
                var user = raid.Key.Read<ProjectM.UserOwner>().Owner._Entity.Read<User>();

                message += user.CharacterName.Value + "\n";
            }
            
            ctx.Reply(message);
            return;
        }

        if (!PlayerService.TryFindByName(playerName, out Player player))
        {
            ctx.Reply($"Could not find player with the name {playerName}.");
            return;
        }
        
        // The teams are looked up by the named player's user entity, and attackers are listed
        // before defenders.
        if (RaidService.GetBothTeams(player.User, out List<Entity> defenders, out List<Entity> attackers))
        {
            var message = "\nAttackers:\n";

            foreach (var attacker in attackers)
            {
                var attackerUser = attacker.Read<User>();
                
                message += attackerUser.CharacterName.Value + "\n";
            }
            
            message += "\nDefenders:\n";

            foreach (var defender in defenders)
            {
                var defenderUser = defender.Read<User>();
                
                message += defenderUser.CharacterName.Value + "\n";
            }

            ctx.Reply(message);
        }
        else
        {
            ctx.Reply($"No active raid was found for {playerName}.");
        }
    }
    
    [Command("ToggleGuard", "toggle", description: "Allows toggling CrimsonRaidGuard on/off", adminOnly: true)]
    public static void ToggleRaidGuard(ChatCommandContext ctx)
    {
        // The value is flipped in place on the shared Settings entry, so later reads of RaidGuard
        // see the change without a restart of the command.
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
