/*
 * Runs command scripts through Server.Run with config overrides, then searches the output for
 * broadcasts, replies and hit lines. Most tests extend Breach, which ends with Bo's golem
 * destroying Al's castle while both stand on the plot. This starts a raid with Al defending and Bo
 * raiding. The later lines test that running raid: who may join, who is blocked, burned or killed,
 * and when a team or the raid ends. Repeated lines are counted by splitting the output on them.
 */
using Xunit;

namespace CrimsonRaidGuard.Tests;

/// <summary>Raids and their teams: start, members, check, cancel, opt-out during a raid, third parties, joining, intruders, leaving.</summary>
public class RaidTests
{
    /// <summary>Al (red) owns north; Bo (blue) breaches it as a golem, both on the plot.</summary>
    private const string Breach = """
        join Al red admin
        join Bo blue
        castle Al north
        move Al north
        move Bo north
        golem Bo
        hitwall Bo Al 100
        """;

    /// <summary>
    /// The broadcast Breach produces. Tests assert it to show the raid started before the step
    /// under test.
    /// </summary>
    private const string Started = "Raid started on Al's castle by Bo. Defenders: Al. Raiders: Bo.";

    [Fact]
    public void RaidStart_ByGolemOrBarrel_NotByAPlayerNorWhenTheGuardIsOff()
    {
        // Cy's 100-damage hit as a plain player destroys Dee's castle without starting a raid.
        // After Dee rebuilds, Cy's barrel does start one, and Single proves only one raid on Dee's
        // castle began. In the second run the wall still falls, but no raid starts.
        var output = Server.Run(Breach + """

            join Dee pink
            join Cy green
            castle Dee south
            hitwall Cy Dee 100
            castle Dee south
            barrel Cy Dee
            """);
        Assert.Contains(Started, output);
        Assert.Contains("Raid started on Dee's castle by Cy.", output);
        Assert.Single(output.Split("Raid started on Dee's").Skip(1));

        output = Server.Run(Breach, "[Config]\nRaidGuard = false\n");
        Assert.Contains("Bo hits for 100: health 100 -> 0, destroyed", output);
        Assert.DoesNotContain("Raid started", output);
    }

    [Fact]
    public void Members_AndCheck()
    {
        // The first check and members lines run before any raid. Al's join is removed from Breach
        // because Al already joined as admin above.
        var output = Server.Run("""
            join Al red admin
            join Cy green
            say Al .raid check
            say Al .raid members
            """ + "\n" + Breach.Replace("join Al red admin\n", "") + """

            say Bo .raid members
            say Al .raid check
            say Al .raid check bo
            say Al .raid check al
            say Al .raid check Cy
            say Al .raid check nobody
            say Bo .raid check
            """);
        Assert.Contains("reply to Al: No active raids.", output);
        Assert.Contains("reply to Al: You are not in an active raid team.", output);
        Assert.Contains("reply to Bo: Your raid team is Bo.", output);
        Assert.Contains("reply to Al: \nDefending Owners under Raid:\nAl\n", output);
        // Both "check bo" and "check al" print the same block, so a name in any case finds the
        // raid from either side.
        Assert.Equal(2, output.Split("reply to Al: \nAttackers:\nBo\n\nDefenders:\nAl\n").Length - 1);
        Assert.Contains("reply to Al: No active raid was found for Cy.", output);
        Assert.Contains("reply to Al: Could not find player with the name nobody.", output);
        // Bo joined without admin, so his check is refused.
        Assert.Contains("reply to Bo: [denied]", output);
    }

    [Fact]
    public void OptOut_CancelsTheRunningRaid_AndAnOptedOutCastleGetsNoRaid()
    {
        // Opting out ends the running raid, so Bo's team is gone. Rebuilding and hitting again
        // starts no second raid, and Bo's second members query gives the same reply.
        var output = Server.Run(Breach + """

            say Al .raid optout 1h
            say Bo .raid members
            castle Al north
            hitwall Bo Al 100
            say Bo .raid members
            """, "[OptOut]\nToggleOptOut = true\n");
        Assert.Contains(Started, output);
        Assert.Contains("Raid on Al's castle ended.", output);
        Assert.Single(output.Split("Raid started").Skip(1));
        Assert.Equal(2, output.Split("reply to Bo: You are not in an active raid team.").Length - 1);
    }

    [Fact]
    public void Cancel_ByTheOwnerOnly()
    {
        // Mo is in Al's clan and on the plot but is not the owner, so he is refused. Bo is refused
        // because the castle is not friendly to him. Al's second cancel finds no raid left.
        var output = Server.Run(Breach + """

            join Mo red
            move Mo north
            say Mo .raid cancel
            say Bo .raid cancel
            say Al .raid cancel
            say Al .raid cancel
            """, "[OptOut]\nCancelGuard = true\n");
        Assert.Contains("reply to Mo: You do not own the castle and you are not the clan leader.", output);
        Assert.Contains("reply to Bo: You are not in a friendly Castle.", output);
        Assert.Contains("reply to Al: Raid Guard canceled. Protections have been lifted.", output);
        Assert.Contains("reply to Al: There is no raid active on this castle.", output);
    }

    [Fact]
    public void ThirdParties_BlockedWarnedBurned_AndKilledAtTenHealth()
    {
        // Cy is outside the raid. His hit on Bea, Bo's clanmate on the plot, is blocked, and Cy is
        // warned and burned. Bea's return hit on Cy is blocked as well. Cy's hit drops Zed to 5,
        // so when Zed then interferes with Al, the kill brings him to 0.
        var output = Server.Run("join Bea blue\n" + Breach + """

            move Bea north
            join Cy green
            join Zed yellow
            hit Cy Bea 10
            status Cy
            hit Bea Cy 10
            hit Cy Zed 95
            hit Zed Al 10
            status Zed
            """, "[ThirdParty]\nBurnThirdParties = true\nAutoKillInterference = true\n");
        Assert.Contains("to Cy: Third partying is not allowed!", output);
        Assert.Contains("Cy hits for 10: health 100 -> 100", output);
        Assert.Contains("Cy: health 100, online, at field, buffs: Debuff_Burn Debuff_AntiHeal", output);
        Assert.Contains("Bea hits for 10: health 100 -> 100", output);
        Assert.Contains("Cy hits for 95: health 100 -> 5", output);
        Assert.Contains("Zed: health 0", output);
    }

    [Fact]
    public void ThirdParties_BurningOutsidersHunted_OffPlotUnprotected_AndUnblockedWhenOff()
    {
        // With KillBurned, Bea's hit on the burning Cy lands (100 to 90). After Bea leaves the
        // plot, Cy's hit on him lands too (100 to 95). In the second run the warning is still
        // sent, but with blocking off the damage lands.
        var output = Server.Run("join Bea blue\n" + Breach + """

            move Bea north
            join Cy green
            hit Cy Bea 10
            hit Bea Cy 10
            move Bea field
            hit Cy Bea 5
            """, "[ThirdParty]\nBurnThirdParties = true\nKillBurned = true\n");
        Assert.Contains("Bea hits for 10: health 100 -> 90", output);
        Assert.Contains("Cy hits for 5: health 100 -> 95", output);

        output = Server.Run("join Bea blue\n" + Breach + "\nmove Bea north\njoin Cy green\nhit Cy Bea 10", "[ThirdParty]\nBlockThirdPartyDamage = false\n");
        Assert.Contains("to Cy: Third partying is not allowed!", output);
        Assert.Contains("Cy hits for 10: health 100 -> 90", output);
    }

    [Fact]
    public void Joining_ByDamage_AsANewPartyWithinTheShardHandicapAtTheRaidsStart()
    {
        // One shard at the breach allows two parties; a second shard during the raid changes nothing.
        var output = Server.Run(Breach.Replace("golem Bo", "shard Al\ngolem Bo") + """

            shard Al
            join Cy green
            join Dan yellow
            hit Cy Al 10
            say Cy .raid members
            hit Dan Al 10
            say Dan .raid members
            """, "[ShardHandicap]\nShardHandicaps = true\n");
        // Cy is the second party the one shard allows, so his hit lands and he joins as a raider.
        // Dan would be a third party, so his hit is blocked (90 to 90) and he gets no team.
        Assert.Contains("Cy hits for 10: health 100 -> 90", output);
        Assert.Contains("Cy joined the raid on Al's castle as a raider.", output);
        Assert.Contains("reply to Cy: Your raid team is Cy.", output);
        Assert.Contains("Dan hits for 10: health 90 -> 90", output);
        Assert.Contains("reply to Dan: You are not in an active raid team.", output);
    }

    [Fact]
    public void Joining_ByDamage_NeedsTheDefenderOnThePlot()
    {
        // Al is off the plot, so Cy's hit is blocked, with ProtectionOffPlot keeping Al safe, and
        // Cy joins no team. Dan's one-point hit on the rebuilt wall places him in a team of his
        // own.
        var output = Server.Run(Breach.Replace("golem Bo", "shard Al\ngolem Bo") + """

            join Cy green
            move Al field
            hit Cy Al 10
            say Cy .raid members
            join Dan yellow
            castle Al north
            hitwall Dan Al 1
            say Dan .raid members
            """, "[ShardHandicap]\nShardHandicaps = true\n[ThirdParty]\nProtectionOffPlot = true\n");
        Assert.Contains("Cy hits for 10: health 100 -> 100", output);
        Assert.Contains("reply to Cy: You are not in an active raid team.", output);
        Assert.Contains("reply to Dan: Your raid team is Dan.", output);
    }

    [Fact]
    public void Intruders_OnThePlotWarnedBurned_AndKilledAtTenHealthWhileBurning()
    {
        // Cy walks onto the north plot during the raid. After two seconds he is warned and burned.
        // Zed's hit brings him to 10, and after another two seconds he is dead.
        const string intrude = """

            join Cy green
            join Zed yellow
            move Cy north
            wait 2
            status Cy
            hit Zed Cy 90
            wait 2
            status Cy
            """;
        var output = Server.Run(Breach + intrude, "[ThirdParty]\nBurnThirdParties = true\nAutoKillIntruders = true\n");
        Assert.Contains("to Cy: <color=#def>[RaidGuard]</color> You are intruding on an active raid!", output);
        Assert.Contains("Cy: health 100, online, at north, buffs: Debuff_Burn Debuff_AntiHeal", output);
        Assert.Contains("Cy: health 0", output);

        // Without burning, the same script leaves Cy at 10 health with no buffs.
        output = Server.Run(Breach + intrude, "[ThirdParty]\nAutoKillIntruders = true\n");
        Assert.Contains("Cy: health 10, online, at north, buffs: none", output);
    }

    [Fact]
    public void Leaving_OffThePlotOnlyWithoutLock_ByDisconnect_AndTheRaidEndsWithoutRaiders()
    {
        // Mo, in Al's clan, joins the defenders by stepping on the plot, then Al steps off. Mo's
        // disconnect removes him. Bo stepping off leaves the raid without raiders.
        const string leave = """

            move Mo north
            move Al field
            wait 2
            say Al .raid members
            say Mo .raid members
            leave Mo
            say Mo .raid members
            move Bo field
            wait 2
            say Bo .raid members
            """;
        var locked = Server.Run("join Mo red\n" + Breach + leave);
        // Participants are locked by default, so Al stays in the team after leaving the plot.
        Assert.Contains("reply to Al: Your raid team is Al, Mo.", locked);
        Assert.Contains("reply to Mo: You are not in an active raid team.", locked);
        Assert.Contains("Raid on Al's castle ended.", locked);
        Assert.Contains("reply to Bo: You are not in an active raid team.", locked);

        var unlocked = Server.Run("join Mo red\n" + Breach + leave, "[Config]\nLockParticipants = false\n");
        // Without the lock, Al is removed when he steps off, and Mo remains alone.
        Assert.Contains("reply to Al: You are not in an active raid team.", unlocked);
        Assert.Contains("reply to Mo: Your raid team is Mo.", unlocked);
    }
}
