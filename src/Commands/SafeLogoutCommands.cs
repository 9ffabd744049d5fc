/*
 * Registers the chat command SafeStatus, short name safe, in the raid group; it checks the
 * caller's platform id against SafeLogout and answers with one of three messages.
 */
using CrimsonRaidGuard.Services;
using VampireCommandFramework;

namespace CrimsonRaidGuard.Commands;

[CommandGroup("raid")]
internal static class SafeLogoutCommands
{
    /// <summary>
    /// Tells the caller their own safe-logout state.
    /// </summary>
    [Command("SafeStatus", "safe", description: "Shows your offline protection status")]
    public static void SafeStatus(ChatCommandContext ctx)
    {
        // The safe state is checked before the countdown, so it wins if both hold; when neither
        // holds, the caller gets the not-active reply.
        if (SafeLogout.IsSafe(ctx.User.PlatformId))
        {
            ctx.Reply("Offline protection is active. You may exit the game safely.");
        }
        else if (SafeLogout.IsProcessing(ctx.User.PlatformId))
        {
            ctx.Reply("Offline protection countdown is running. Stay in your coffin.");
        }
        else
        {
            ctx.Reply("You are not in a coffin. Offline protection is not active.");
        }
    }
}
