/*
 * Runs scripted actions on a server harness that has an alliance plugin loaded, or another plugin
 * given by id or assembly path. It checks friendly fire between allied clans, golem breaches of
 * allied castles, the alliance assist limit, the downed hook and where the raid log goes.
 */
using Xunit;

namespace CrimsonRaidGuard.Tests;

/// <summary>The alliance rules, the downed hook and the raid log.</summary>
public class AllianceTests
{
    private const string Alliance = "CrimsonAlliance";

    [Fact]
    public void FriendlyFire_BetweenAlliedClans_PerWorldAndRaidSetting()
    {
        // Red and green are allied. Cy's first hit on Al lands in the open world, Bo's breach then
        // starts a raid on Al's castle, and Cy's last hit falls inside that raid.
        const string actions = """
            join Al red
            join Bo blue
            join Cy green
            castle Al north
            ally red green
            hit Cy Al 1
            hit Bo Al 1
            move Al north
            move Cy north
            move Bo north
            golem Bo
            hitwall Bo Al 100
            wait 2
            say Cy .raid members
            hit Cy Al 1
            """;
        using var server = new Server();
        server.Start("[Alliance]\nFriendlyFireWorld = false\n", Alliance);
        server.Send(actions);
        var output = server.Stop();
        Assert.Contains("[Info   :CrimsonAlliance] OverrideFriendlyFire called", output);
        Assert.Contains("[Alliance]", File.ReadAllText(server.ConfigFile));
        Assert.Contains("reply to Cy: Your raid team is Al, Cy.", output);
        // With world friendly fire off, Cy's field hit is blocked (100 -> 100) and his raid hit
        // lands (99 -> 98).
        Assert.Equal(new[] { "health 100 -> 100", "health 99 -> 98" }, Server.Hits(output, "Cy"));
        // Bo is not allied, so his hit on Al lands; Take(1) keeps that hit and drops his wall hit.
        Assert.Equal(new[] { "health 100 -> 99" }, Server.Hits(output, "Bo").Take(1));
        // There is exactly one refusal, for the one blocked hit.
        Assert.Single(output.Split("to Cy: <color=#def>[Alliance]</color> You cannot attack a member of your alliance.").Skip(1));

        // With raid friendly fire off instead, the field hit lands and the raid hit is blocked.
        output = Server.Run(actions, "[Alliance]\nFriendlyFireRaid = false\n", Alliance);
        Assert.Equal(new[] { "health 100 -> 99", "health 98 -> 98" }, Server.Hits(output, "Cy"));
    }

    [Fact]
    public void GolemBreach_OfTheOwnOrAnAlliedClansCastle_IsBlocked()
    {
        var output = Server.Run("""
            join Al red
            join Mo red
            join Cy green
            join Bo blue
            castle Al north
            ally red green
            golem Mo
            golem Cy
            golem Bo
            hitwall Mo Al 10
            hitwall Cy Al 10
            hitwall Bo Al 10
            """, "", Alliance);
        // Al's own clan and the allied clan leave the wall untouched; only Bo's foreign clan
        // breaches it.
        Assert.Equal(new[] { "health 100 -> 100", "health 100 -> 100", "health 100 -> 90" }, new[] { "Mo", "Cy", "Bo" }.SelectMany(name => Server.Hits(output, name)));
    }

    [Fact]
    public void AssistLimit_RefusesAlliesBeyondIt_AndClanPriorityReplacesAnAlly()
    {
        // Cy, then Dee, then Mo enter Al's raided castle in that order, so with two places the
        // order of entry decides who is refused.
        const string actions = """
            join Al red
            join Bo blue
            join Cy green
            join Dee green
            castle Al north
            ally red green
            move Al north
            move Bo north
            golem Bo
            hitwall Bo Al 100
            move Cy north
            wait 2
            move Dee north
            join Mo red
            move Mo north
            wait 2
            say Al .raid members
            """;
        const string cfg = "[Alliance]\nLimitAssists = true\nAllianceAssists = 2\n";
        var output = Server.Run(actions, cfg, Alliance);
        // Al and Cy fill the two places, so Dee and Mo are told they intrude.
        Assert.Contains("reply to Al: Your raid team is Al, Cy.", output);
        Assert.Contains("to Dee: <color=#def>[RaidGuard]</color> You are intruding", output);
        Assert.Contains("to Mo: <color=#def>[RaidGuard]</color> You are intruding", output);

        // Clan priority lets Mo take Cy's place.
        output = Server.Run(actions, cfg + "LockClanPriority = true\n", Alliance);
        Assert.Contains("reply to Al: Your raid team is Al, Mo.", output);
        Assert.DoesNotContain("to Mo: <color=#def>[RaidGuard]</color> You are intruding", output);

        // An alliance plugin whose API does not resolve: its entries stay unbound, and Mo still joins.
        output = Server.Run(actions, cfg, typeof(AllianceWithoutApi).Assembly.Location);
        // With no alliance known, Cy takes no place, so Mo gets the second one without clan
        // priority.
        Assert.Contains("reply to Al: Your raid team is Al, Mo.", output);
    }

    [Fact]
    public void Downed_LosesOnlyTheSilverBuff()
    {
        var output = Server.Run("""
            join Al red
            join Bo blue
            buff Al 853298599
            buff Bo 1031
            down Al
            down Bo
            status Al
            status Bo
            """, "", Alliance);
        // The buff put on Al is gone after he is downed, while Bo's Debuff_Burn stays.
        Assert.Contains("Al: health 100, online, at field, buffs: none", output);
        Assert.Contains("Bo: health 100, online, at field, buffs: Debuff_Burn", output);
    }

    [Fact]
    public void RaidLog_GoesToTheLoggingPluginsRecordWhenLoaded()
    {
        const string breach = "join Al red\njoin Bo blue\ncastle Al north\nmove Bo north\ngolem Bo\nhitwall Bo Al 100";
        using var logged = new Server();
        logged.Start("", "CrimsonLog");
        logged.Send(breach);
        logged.Stop();
        var record = File.ReadAllText(Path.Combine(logged.Dir, "CrimsonLog", "RaidGuard", "raids.log"));
        Assert.Contains("Raid started on Al's castle by Bo.", record);
        // With the logging plugin loaded, the line goes only to its raids.log; without it, the
        // line falls back to the BepInEx log.
        Assert.DoesNotContain("Raid started", File.ReadAllText(Path.Combine(logged.Dir, "BepInEx", "LogOutput.log")));

        using var server = new Server();
        server.Start();
        server.Send(breach);
        server.Stop();
        Assert.Contains("Raid started on Al's castle by Bo.", File.ReadAllText(Path.Combine(server.Dir, "BepInEx", "LogOutput.log")));
    }
}

/// <summary>An alliance plugin whose assembly holds no CrimsonAlliance.API type.</summary>
[BepInEx.BepInPlugin("CrimsonAlliance", "CrimsonAlliance", "0.1.0")]
public class AllianceWithoutApi : BepInEx.Unity.IL2CPP.BasePlugin
{
    /// <summary>
    /// The plugin does nothing: the tests only need a plugin under the CrimsonAlliance id.
    /// </summary>
    public override void Load() { }
}
