using Xunit;

namespace CrimsonRaidGuard.Tests;

/// <summary>Jobs 6 and 7: the guard toggle and the opt-out commands.</summary>
public class CommandTests
{
    [Fact]
    public void Toggle_ByAnAdmin_FlipsRaidGuard_AndTheDamageGuardStandsAside()
    {
        var server = new Server();
        server.Start("[OfflineGuard]\nOfflineGuard = true\nTimeToVerifyOffline = -1\n");
        server.Send("""
            join Al red
            join Bo blue admin
            castle Al north
            golem Bo
            leave Al
            hitwall Bo Al 10
            say Bo .raid toggle
            hitwall Bo Al 10
            say Bo .raid toggleguard
            hitwall Bo Al 10
            join Cy green
            say Cy .raid toggle
            """);
        server.WaitFor("reply to Cy");
        Assert.Contains("RaidGuard = true", File.ReadAllText(server.ConfigFile));
        var output = server.Stop();
        Assert.Contains("reply to Bo: CrimsonRaidGuard has been disabled.", output);
        Assert.Contains("reply to Bo: CrimsonRaidGuard has been enabled.", output);
        Assert.Equal(new[] { "health 100 -> 100", "health 100 -> 90", "health 90 -> 90" }, Server.Hits(output, "Bo"));
        Assert.Contains("reply to Cy: [denied]", output);
    }

    private const string OptOutCfg = "[OptOut]\nToggleOptOut = true\n";

    [Fact]
    public void OptOut_OptStatus_OptIn_ByTheOwner()
    {
        var output = Server.Run("""
            join Al red
            castle Al north
            move Al north
            say Al .raid optstatus
            say Al .raid optin
            say Al .raid optout 2h
            say Al .raid optstatus
            say Al .raid optin
            say Al .raid optstatus
            """, OptOutCfg);
        Assert.Contains("reply to Al: This castle is currently opted into raid protection. Normal protections apply.", output);
        Assert.Contains("reply to Al: This castle is not currently opted out of raid protection.", output);
        var until = DateTime.Now.AddHours(2);
        Assert.Contains("reply to Al: Castle has been opted out of raid protection until " + until.ToString("yyyy-MM-dd HH:"), output);
        Assert.Contains("reply to Al: This castle is opted out of raid protection until", output);
        Assert.Contains("reply to Al: Castle has been opted back into raid protection. Protections will now apply normally.", output);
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
        Assert.Contains("reply to Lea: Castle has been opted out", output);
        Assert.Contains("reply to Mo: You do not own this castle and you are not the clan leader.", output);
        Assert.Contains("reply to Ed: You do not own this castle and you are not the clan leader.", output);
        Assert.Contains("reply to Xi: You are not in a friendly Castle.", output);
        Assert.DoesNotContain("reply to Xi: This castle", output);
        Assert.Contains("reply to Al: You are not in a friendly Castle.", output);
    }

    [Fact]
    public void OptOut_RejectsBadDurations_AndTakesFractions()
    {
        var output = Server.Run("""
            join Al red
            castle Al north
            move Al north
            say Al .raid optout 30s
            say Al .raid optout x
            say Al .raid optout 30 m
            say Al .raid optout 1.5h
            """, OptOutCfg);
        Assert.Equal(2, output.Split("reply to Al: Invalid duration format.").Length - 1);
        Assert.Contains("reply to Al: Wrong arguments.", output);
        Assert.Contains("until " + DateTime.Now.AddMinutes(90).ToString("yyyy-MM-dd HH:"), output);
    }
}
