/*
 * Runs scripted sessions through Server.Run and checks the returned text. Each session is a list
 * of commands plus an INI-style config, and the checks look for reply lines or read Bo's hit
 * results through Server.Hits. Most scripts build on the Castle fixture or on the SafeCfg
 * template. The results depend on line order: logouts, waits and coffin moves decide whether
 * offline protection is on when a hit lands.
 */
using Xunit;

namespace CrimsonRaidGuard.Tests;

/// <summary>The safe-logout command, the offline guard and the safe logout.</summary>
public class OfflineTests
{
    /// <summary>
    /// Al owns a castle on the north plot and Bo becomes a golem, so Bo's later hitwall lines count
    /// as siege damage against Al.
    /// </summary>
    private const string Castle = """
        join Al red
        join Bo blue
        castle Al north
        golem Bo
        """;

    [Fact]
    public void SafeStatus_TellsTheCallersState()
    {
        // Status is asked three times: before the coffin, inside it while the one-second
        // TimeUntilSafe is still running, and after the two-second wait. The three expected
        // replies follow that same order. With AFKCancel = 0, the wait is expected not to cost Al
        // the protection.
        var output = Server.Run("""
            join Al red
            say Al .raid safe
            coffin Al
            say Al .raid safestatus
            wait 2
            say Al .raid safe
            """, "[OfflineGuard]\nOfflineGuard = true\n[OptOut]\nSafeLogout = true\nTimeUntilSafe = 1\nAFKCancel = 0\n");
        Assert.Contains("reply to Al: You are not in a coffin. Offline protection is not active.", output);
        Assert.Contains("reply to Al: Offline protection countdown is running. Stay in your coffin.", output);
        Assert.Contains("reply to Al: Offline protection is active. You may exit the game safely.", output);
    }

    [Fact]
    public void OfflineGuard_BlocksGolemAndBarrelOnceTheOwnerIsOffline_WarningEveryTenSeconds()
    {
        // The first hit lands while Al is online and the second right after logout, before the
        // one-second verify time. The third comes after the wait and is blocked, so health goes
        // 100 to 90 to 80 and then stays at 80. The barrel is blocked too.
        var output = Server.Run(Castle + """

            hitwall Bo Al 10
            leave Al
            hitwall Bo Al 10
            wait 2
            hitwall Bo Al 10
            barrel Bo Al
            """, "[OfflineGuard]\nOfflineGuard = true\nTimeToVerifyOffline = 1\n");
        Assert.Equal(new[] { "health 100 -> 90", "health 90 -> 80", "health 80 -> 80" }, Server.Hits(output, "Bo"));
        Assert.Equal(new[] { "health 80 -> 80" }, Server.Hits(output, "Bo's barrel"));
        // Splitting on the warning and skipping the first piece leaves one piece per occurrence.
        // Single therefore proves the warning went out once, although two attacks were blocked.
        Assert.Single(output.Split("to Bo: <color=#def>[RaidGuard]</color> Al is offline and cannot be raided.").Skip(1));
    }

    [Fact]
    public void OfflineGuard_NotWhenAClanMemberIsAroundOptedOutOrExpired()
    {
        // Trace: Mo, in Al's clan, is still online, so the hit after the wait lands (100 to 90).
        // Mo's logout has not yet been verified, so the next hit lands too (90 to 80). After the
        // wait it is blocked (80 to 80). Al then rejoins, opts out for an hour and leaves, so the
        // last hit lands (80 to 70).
        var output = Server.Run("join Mo red\n" + Castle + """

            leave Al
            wait 2
            hitwall Bo Al 10
            leave Mo
            hitwall Bo Al 10
            wait 2
            hitwall Bo Al 10
            join Al
            move Al north
            say Al .raid optout 1h
            leave Al
            wait 2
            hitwall Bo Al 10
            """, "[OfflineGuard]\nOfflineGuard = true\nFactorClanMembers = true\nTimeToVerifyOffline = 1\n[OptOut]\nToggleOptOut = true\n");
        Assert.Equal(new[] { "health 100 -> 90", "health 90 -> 80", "health 80 -> 80", "health 80 -> 70" }, Server.Hits(output, "Bo"));

        // TimeToVerifyOffline = -1 blocks at once elsewhere, but with ExpireOfflineGuard = 0 the
        // hit is expected to land, 100 to 90.
        output = Server.Run(Castle + "\nleave Al\nhitwall Bo Al 10", "[OfflineGuard]\nOfflineGuard = true\nTimeToVerifyOffline = -1\nExpireOfflineGuard = 0\n");
        Assert.Equal(new[] { "health 100 -> 90" }, Server.Hits(output, "Bo"));
    }

    [Fact]
    public void OfflineGuard_LetsABarrelThroughDuringARaid()
    {
        // Bo's 100-damage hit destroys the castle and starts a raid. Al rebuilds and leaves, and
        // with no verify wait Bo's golem hit is blocked (100 to 100). Bob's barrel still destroys
        // the castle, because a raid is running.
        var output = Server.Run("join Bob blue\n" + Castle + """

            move Bo north
            hitwall Bo Al 100
            castle Al north
            leave Al
            hitwall Bo Al 10
            barrel Bob Al
            """, "[OfflineGuard]\nOfflineGuard = true\nTimeToVerifyOffline = -1\n");
        Assert.Equal(new[] { "health 100 -> 0, destroyed", "health 100 -> 100" }, Server.Hits(output, "Bo"));
        Assert.Equal(new[] { "health 100 -> 0, destroyed" }, Server.Hits(output, "Bob's barrel"));
    }

    /// <summary>
    /// string.Format fills {0} with TimeToVerifyOffline and {1} with FactorClanMembers.
    /// </summary>
    private const string SafeCfg = "[OfflineGuard]\nOfflineGuard = true\nTimeToVerifyOffline = {0}\nFactorClanMembers = {1}\n[OptOut]\nSafeLogout = true\nTimeUntilSafe = 1\nAFKCancel = 2\n";

    [Fact]
    public void SafeLogout_ProtectsAfterTheCountdown_LostWhenAfkOrOutOfTheCoffin()
    {
        // Three coffin lines each start the one-second countdown. Two of them reach activation;
        // the first activation is then lost to the two-second AFK limit during the four-second
        // wait. The uncoffin line stops the second countdown. The third countdown is active when
        // Al leaves, so Bo's hit is blocked.
        var output = Server.Run(Castle + """

            coffin Al
            wait 4
            say Al .raid safe
            coffin Al
            uncoffin Al
            wait 2
            say Al .raid safe
            coffin Al
            wait 2
            leave Al
            hitwall Bo Al 10
            """, string.Format(SafeCfg, 100, "true"));
        // Split returns one more piece than there are matches, so Length - 1 counts the messages.
        Assert.Equal(3, output.Split("to Al: You have 1 seconds until offline protection is active.").Length - 1);
        Assert.Equal(2, output.Split("to Al: Offline protection is now active.").Length - 1);
        Assert.Contains("to Al: You have lost offline protection for being AFK in coffin.", output);
        // One reply comes after the AFK loss and one after the uncoffin line.
        Assert.Equal(2, output.Split("reply to Al: You are not in a coffin.").Length - 1);
        // Logged out safely, so neither the owner's nor the clan's TimeToVerifyOffline wait applies.
        Assert.Equal(new[] { "health 100 -> 100" }, Server.Hits(output, "Bo"));
        Assert.Contains("to Bo: <color=#def>[RaidGuard]</color> Al is offline and cannot be raided.", output);

        // Logged in since the start and gone without a safe logout: no guard, even with no wait.
        output = Server.Run(Castle + "\nleave Al\nhitwall Bo Al 10", string.Format(SafeCfg, -1, "false"));
        Assert.Equal(new[] { "health 100 -> 90" }, Server.Hits(output, "Bo"));
    }
}
