/*
 * Checks the plugin's life cycle on a server harness: the config file it writes on load, the
 * commands it registers, that ToggleMod off loads nothing, the shard handicap and opt-out files it
 * reads and writes, and that unloading removes its patches. Several tests start the same Server
 * twice, so the second start sees the files the first one left in its folder.
 */
using Xunit;

namespace CrimsonRaidGuard.Tests;

/// <summary>Load, core loaded, unload.</summary>
public class LoadTests
{
    [Fact]
    public void Load_WritesTheCfgInSectionOrder_KeepsExistingValues_AndRegistersAllowedCommands()
    {
        using var server = new Server();
        // Start returns the server, so Stop can be chained to get the output. The given cfg holds
        // two sections out of order, which tests both the section ordering and the kept values.
        var output = server.Start("[OptOut]\nToggleOptOut = true\n[Config]\nRaidGuard = false\n").Stop();
        Assert.Contains("CrimsonRaidGuard[1.0.0] loaded!", output);
        var cfg = File.ReadAllText(server.ConfigFile);
        var order = new[] { "[Config]", "[ThirdParty]", "[GolemGuard]", "[OfflineGuard]", "[ShardHandicap]", "[OptOut]" }
            .Select(s => cfg.IndexOf(s)).ToList();
        Assert.DoesNotContain(-1, order);
        Assert.Equal(order.OrderBy(i => i), order);
        Assert.Contains("RaidGuard = false", cfg);
        Assert.Contains("ToggleOptOut = true", cfg);
        Assert.Contains("## Enable or disable the mod.\nToggleMod = true", cfg.Replace("\r", ""));
        // The Alliance section appears only with an alliance plugin loaded.
        Assert.DoesNotContain("[Alliance]", cfg);

        // With the default config, toggle is the only one of these commands that is registered;
        // the others get the registry's not-found reply.
        output = Server.Run("join Al red admin\nsay Al .raid toggle\nsay Al .raid optstatus\nsay Al .raid cancel\nsay Al .raid safe");
        Assert.Contains("reply to Al: CrimsonRaidGuard has been disabled.", output);
        Assert.Contains("reply to Al: Command not found: .raid optstatus", output);
        Assert.Contains("reply to Al: Command not found: .raid cancel", output);
        Assert.Contains("reply to Al: Command not found: .raid safe", output);
    }

    [Fact]
    public void ToggleModOff_LoadsNothing()
    {
        using var server = new Server();
        server.Start("[Config]\nToggleMod = false\n");
        // Without the patches, the golem's entry protection does not block Al's hit.
        server.Send("join Al red admin\njoin Bo blue\ngolem Bo\nhit Al Bo 10\nsay Al .raid toggle");
        var output = server.Stop();
        Assert.DoesNotContain("loaded!", output);
        // Since nothing loads, there is no handicap file and no command.
        Assert.False(File.Exists(server.HandicapFile));
        Assert.Equal(new[] { "health 100 -> 90" }, Server.Hits(output, "Al"));
        Assert.Contains("reply to Al: Command not found", output);
    }

    [Fact]
    public void ShardHandicaps_WrittenWithHeaderWhenMissing_AndReadBack()
    {
        using var server = new Server();
        server.Start().Stop();
        var json = File.ReadAllText(server.HandicapFile);
        Assert.StartsWith("// Shard Handicap allows multiple attacking raid parties", json);
        // A fresh start writes the default table, whose rows include one that allows 128 parties.
        Assert.Contains("\"AllowedRaidParties\": 128", json);

        // The next start on the same folder reads the file, edited to allow one party at 1 shard
        // (the default allows two).
        File.WriteAllText(server.HandicapFile, json.Replace("\"AllowedRaidParties\": 2", "\"AllowedRaidParties\": 1"));
        // Al holds a shard and Bo raids first, so Cy's hit could only open a second party, which
        // the edited row forbids.
        server.Start(Handicaps);
        server.Send(SecondParty);
        var output = server.Stop();
        // The header comment line does not make the read fail.
        Assert.DoesNotContain("Error loading", output);
        Assert.Contains("reply to Cy: You are not in an active raid team.", output);
    }

    private const string Handicaps = "[ShardHandicap]\nShardHandicaps = true\n";

    private const string SecondParty = """
        join Al red
        join Bo blue
        join Cy green
        shard Al
        castle Al north
        move Al north
        move Bo north
        golem Bo
        hitwall Bo Al 100
        hit Cy Al 1
        say Cy .raid members
        """;

    [Fact]
    public void ShardHandicaps_BrokenFileAllowsOnePartyAtOneShard_AndAnEditIsReloadedForTheNextRaid()
    {
        using var server = new Server();
        // The file exists before the first start, so load reads the broken content.
        Directory.CreateDirectory(Path.GetDirectoryName(server.HandicapFile)!);
        File.WriteAllText(server.HandicapFile, "[ broken");
        server.Start(Handicaps);
        server.Send(SecondParty);
        // Waiting for Cy's reply keeps the file edit from landing before the first raid is judged.
        server.WaitFor("reply to Cy");
        Assert.Contains("Error loading shard_handicaps.json", server.Output);
        Assert.Contains("reply to Cy: You are not in an active raid team.", server.Output);

        File.WriteAllText(server.HandicapFile, "[{\"ShardsOwned\": 0, \"AllowedRaidParties\": 2}]");
        // After Bo leaves and two seconds pass, the wall is rebuilt and breached again. The new
        // single row, for 0 shards, lets Cy form a second party even though Al holds a shard.
        server.Send("move Bo field\nwait 2\ncastle Al north\nmove Bo north\nhitwall Bo Al 100\nhit Cy Al 1\nsay Cy .raid members");
        Assert.Contains("reply to Cy: Your raid team is Cy.", server.Stop());
    }

    [Fact]
    public void OptOuts_SavedAndReadBackOnlyWithPersistence()
    {
        const string optOut = "join Al red\ncastle Al north\nmove Al north\nsay Al .raid optout 2h";
        using var unkept = new Server();
        unkept.Start("[OptOut]\nToggleOptOut = true\n");
        unkept.Send(optOut);
        unkept.Stop();
        // Without OptOutPersistance, nothing is saved.
        Assert.False(File.Exists(Path.Combine(unkept.Dir, "save-data", "craidguard_optedout.json")));

        const string persist = "[OptOut]\nToggleOptOut = true\nOptOutPersistance = true\n";
        using var server = new Server();
        server.Start(persist);
        server.Send(optOut);
        server.Stop();
        Assert.Contains("Steamid", File.ReadAllText(Path.Combine(server.Dir, "save-data", "craidguard_optedout.json")));

        // The next start reads the list back.
        server.Start(persist);
        // The second start reads the file back, so optstatus alone shows the opt-out.
        server.Send(optOut.Replace("optout 2h", "optstatus"));
        Assert.Contains("reply to Al: This castle is opted out of raid protection until", server.Stop());
    }

    [Fact]
    public void Unload_RemovesThePluginsPatches()
    {
        var output = Server.Run("""
            join Al red
            join Bo blue
            castle Al north
            golem Bo
            leave Al
            hitwall Bo Al 10
            unload
            hitwall Bo Al 10
            """, "[OfflineGuard]\nOfflineGuard = true\nTimeToVerifyOffline = -1\n");
        // Before unload, the offline guard shields the absent owner's wall; after it, the same hit
        // lands.
        Assert.Equal(new[] { "health 100 -> 100", "health 100 -> 90" }, Server.Hits(output, "Bo"));
    }
}
