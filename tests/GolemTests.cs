/*
 * Checks the golem guard, which keeps third parties from hitting a player in golem form for some
 * seconds after entry, after each castle hit and after a breach. Third-party blocking is switched
 * off so that only this guard acts.
 */
using Xunit;

namespace CrimsonRaidGuard.Tests;

/// <summary>The golem guard.</summary>
public class GolemTests
{
    /// <summary>
    /// {0} takes the per-hit shield in seconds; the entry shield lasts 1 s and the raid shield 3 s.
    /// </summary>
    private const string Cfg = "[ThirdParty]\nBlockThirdPartyDamage = false\n[GolemGuard]\nGolemEntryProtection = 1\nGolemHitAttackProtection = {0}\nGolemHitBreachedProtection = 3\n";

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
            hitwall Bo Al 10
            hit Cy Bo 1
            hit Al Bo 1
            wait 2
            hit Cy Bo 1
            hitwall Bo Al 10
            hit Cy Bo 1
            hit Al Bo 1
            wait 2
            hit Cy Bo 1
            hitwall Bo Al 80
            castle Al north
            hitwall Bo Al 10
            wait 2
            hit Cy Bo 1
            wait 2
            hit Cy Bo 1
            """, string.Format(Cfg, 1));
        // Within the entry protection only Bo's clan may hit him, castle hit or not; after it, the
        // clan of the castle he hits may. In the raid, the breach's own 1 s shield is over when the
        // raid's 3 s shield is probed.
        Assert.Equal(new[] { "health 100 -> 100", "health 100 -> 99", "health 99 -> 99", "health 98 -> 97", "health 97 -> 97", "health 97 -> 96" },
            Server.Hits(output, "Cy"));
        // Al's clan owns the castle that is hit: its hit is blocked during entry and allowed after
        // the second castle hit.
        Assert.Equal(new[] { "health 100 -> 100", "health 99 -> 98" }, Server.Hits(output, "Al"));
        Assert.Equal(4, output.Split("to Cy: Third partying is not allowed!").Length - 1);
    }

    [Fact]
    public void GolemProtection_RenewedPerHit_OffWithTheGuard()
    {
        var output = Server.Run("""
            join Al red
            join Bo blue
            join Cy green
            castle Al north
            golem Bo
            wait 2
            hitwall Bo Al 1
            wait 2
            hitwall Bo Al 1
            wait 2
            hit Cy Bo 1
            wait 2
            hit Cy Bo 1
            """, string.Format(Cfg, 3));
        // Timeline: golem at 0 s, castle hits at 2 s and 4 s, Cy's hit at 6 s is blocked and his
        // hit at 8 s lands. Without renewal, the first 3 s shield would have ended at 5 s.
        Assert.Equal(new[] { "health 100 -> 100", "health 100 -> 99" }, Server.Hits(output, "Cy"));

        output = Server.Run("join Al red\njoin Bo blue\njoin Cy green\ncastle Al north\ngolem Bo\nhit Cy Bo 1\nhitwall Bo Al 1\nhit Cy Bo 1",
            string.Format(Cfg, 3) + "GolemGuard = false\n");
        // With the guard off, both hits land, before and after the castle hit.
        Assert.Equal(new[] { "health 100 -> 99", "health 99 -> 98" }, Server.Hits(output, "Cy"));
        Assert.DoesNotContain("Third partying", output);
    }
}
