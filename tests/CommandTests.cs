/*
 * Exercises the raid chat commands through a server harness. It covers the admin toggle that turns
 * the whole guard off and on, and the castle opt-out commands with their owner rules and duration
 * parsing. RunOptingOutFor also checks the timestamp in the first opt-out reply against the clock
 * read around the run.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace CrimsonRaidGuard.Tests;

/// <summary>The guard toggle and the opt-out commands.</summary>
public class CommandTests
{
    [Fact]
    public void Toggle_ByAnAdmin_FlipsRaidGuard_AndTheDamageGuardAndRaidTimerStandAside()
    {
        using var server = new Server();
        // With the offline guard on and third parties set to burn, both effects are in play before
        // the toggle.
        server.Start("[OfflineGuard]\nOfflineGuard = true\nTimeToVerifyOffline = -1\n[ThirdParty]\nBurnThirdParties = true\n");
        server.Send("""
            join Al red
            join Bo blue admin
            join Cy green
            castle Al north
            move Bo north
            golem Bo
            hitwall Bo Al 100
            castle Al north
            leave Al
            hitwall Bo Al 10
            say Bo .raid toggle
            """);
        // Waiting for the toggle reply means the config file is read only after it has been
        // rewritten.
        server.WaitFor("reply to Bo");
        Assert.Contains("RaidGuard = false", File.ReadAllText(server.ConfigFile));
        // An intruder on the raided plot is left alone while the guard is off.
        server.Send("""
            move Cy north
            hitwall Bo Al 10
            wait 2
            status Cy
            say Bo .raid toggleguard
            hitwall Bo Al 10
            say Cy .raid toggle
            """);
        var output = server.Stop();
        Assert.Contains("reply to Bo: CrimsonRaidGuard has been disabled.", output);
        Assert.Contains("reply to Bo: CrimsonRaidGuard has been enabled.", output);
        // The breach destroys the wall, and the offline guard then blocks a hit while Al is away.
        // With the guard off, the hit lands; after toggleguard turns the guard back on, the hit is
        // blocked again.
        Assert.Equal(new[] { "health 100 -> 0, destroyed", "health 100 -> 100", "health 100 -> 90", "health 90 -> 90" }, Server.Hits(output, "Bo"));
        Assert.Contains("Cy: health 100, online, at north, buffs: none", output);
        // Cy is not an admin, so the admin-only toggle is refused.
        Assert.Contains("reply to Cy: [denied]", output);
    }

    private const string OptOutCfg = "[OptOut]\nToggleOptOut = true\n";

    /// <summary>Runs the opt-out actions and checks that the first opt-out reply ends within a
    /// minute of the duration after the run.</summary>
    private static string RunOptingOutFor(TimeSpan duration, string actions)
    {
        // Example: for a duration of 2h and a run from 10:00:00 to 10:00:05, the reply's time must
        // lie between 11:59:00 and 12:01:05.
        var before = DateTime.Now;
        var output = Server.Run(actions, OptOutCfg);
        var after = DateTime.Now;
        var until = DateTime.ParseExact(Regex.Match(output, @"Castle has been opted out of raid protection until (.{19})\.").Groups[1].Value,
            "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        Assert.InRange(until, before + duration - TimeSpan.FromMinutes(1), after + duration + TimeSpan.FromMinutes(1));
        return output;
    }

    [Fact]
    public void OptOut_OptStatus_OptIn_ByTheOwner()
    {
        var output = RunOptingOutFor(TimeSpan.FromHours(2), """
            join Al red
            castle Al north
            move Al north
            say Al .raid optstatus
            say Al .raid optin
            say Al .raid optout 2h
            say Al .raid optstatus
            say Al .raid optin
            say Al .raid optstatus
            """);
        // Sending optin while the castle is not opted out gets this reply and changes nothing.
        Assert.Contains("reply to Al: This castle is not currently opted out of raid protection.", output);
        Assert.Contains("reply to Al: This castle is opted out of raid protection until", output);
        Assert.Contains("reply to Al: Castle has been opted back into raid protection. Protections will now apply normally.", output);
        // Before the opt-out and again after the opt-in.
        Assert.Equal(2, output.Split("reply to Al: This castle is currently opted into raid protection. Normal protections apply.").Length - 1);
    }

    [Fact]
    public void OptOut_OwnerOrClanLeaderRule_AndFriendlyCastleRule()
    {
        var output = Server.Run("""
            join Lea red
            join Al red
            join Mo red
            join Ed red
            join Xi blue
            castle Al north
            castle Ed south
            move Lea north
            move Mo north
            move Ed north
            move Xi north
            say Lea .raid optout
            say Mo .raid optout
            say Ed .raid optout
            say Xi .raid optout
            say Xi .raid optstatus
            say Al .raid optout
            """, OptOutCfg);
        // Lea is accepted even though Al owns the castle. Mo is neither owner nor leader, and Ed
        // owns another castle, so standing in Al's castle gets him refused.
        Assert.Contains("reply to Lea: Castle has been opted out", output);
        Assert.Contains("reply to Mo: You do not own this castle and you are not the clan leader.", output);
        Assert.Contains("reply to Ed: You do not own this castle and you are not the clan leader.", output);
        // A member of a foreign clan gets the same refusal for optstatus. Al is refused because he
        // never moved onto his castle's plot.
        Assert.Contains("reply to Xi: You are not in a friendly Castle.", output);
        Assert.DoesNotContain("reply to Xi: This castle", output);
        Assert.Contains("reply to Al: You are not in a friendly Castle.", output);
    }

    [Fact]
    public void OptOut_RejectsBadDurations_AndTakesFractions()
    {
        var output = RunOptingOutFor(TimeSpan.FromMinutes(90), """
            join Al red
            castle Al north
            move Al north
            say Al .raid optout 30s
            say Al .raid optout x
            say Al .raid optout 1.5h
            """);
        // 30s and x are rejected, so the only opt-out is the 1.5h one, which RunOptingOutFor times
        // at 90 minutes.
        Assert.Equal(2, output.Split("reply to Al: Invalid duration format.").Length - 1);
    }
}
