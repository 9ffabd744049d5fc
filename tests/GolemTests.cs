using Xunit;

namespace CrimsonRaidGuard.Tests;

/// <summary>Job 17: the golem guard.</summary>
public class GolemTests
{
    private const string Cfg = "[ThirdParty]\nBlockThirdPartyDamage = false\n[GolemGuard]\nGolemEntryProtection = 1\nGolemHitAttackProtection = 1\nGolemHitBreachedProtection = 1\n";

    [Fact]
    public void Golem_ShieldedOnEntry_PerHitOfACastle_AndInARaid()
    {
        var output = Server.Run("""
            join Al red
            join Bo blue
            join Cy green
            castle Al north
            move Bo north
            golem Bo
            hit Cy Bo 1
            hit Al Bo 1
            wait 1.1
            hit Cy Bo 1
            hitwall Bo Al 10
            hit Cy Bo 1
            hit Al Bo 1
            wait 1.1
            hit Cy Bo 1
            hitwall Bo Al 90
            castle Al north
            hitwall Bo Al 10
            hit Cy Bo 1
            wait 1.1
            hit Cy Bo 1
            """, Cfg);
        Assert.Equal(new[] { "health 100 -> 100", "health 99 -> 98", "health 98 -> 98", "health 97 -> 96", "health 96 -> 96", "health 96 -> 95" },
            Server.Hits(output, "Cy"));
        Assert.Equal(new[] { "health 100 -> 99", "health 98 -> 97" }, Server.Hits(output, "Al"));
        Assert.Equal(4, output.Split("to Cy: Third partying is not allowed!").Length - 1);
    }

    [Fact]
    public void GolemProtection_RenewedPerHit_DefendersKeptFromTheFirstCall_OffWithTheGuard()
    {
        const string actions = """
            join Al red
            join Bo blue
            join Cy green
            castle Al north
            golem Bo
            wait 1.1
            hitwall Bo Al 1
            wait 0.6
            hitwall Bo Al 1
            wait 0.6
            hit Al Bo 1
            wait 1.1
            hit Cy Bo 1
            """;
        var output = Server.Run(actions, Cfg);
        Assert.Equal(new[] { "health 100 -> 100" }, Server.Hits(output, "Al"));
        Assert.Equal(new[] { "health 100 -> 99" }, Server.Hits(output, "Cy"));

        output = Server.Run(actions.Replace("wait 1.1\nhitwall", "hit Cy Bo 1\nhitwall"), Cfg + "GolemGuard = false\n");
        Assert.Equal(new[] { "health 100 -> 99", "health 98 -> 97" }, Server.Hits(output, "Cy"));
        Assert.DoesNotContain("Third partying", output);
    }
}
