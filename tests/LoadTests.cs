using Xunit;

namespace CrimsonRaidGuard.Tests;

/// <summary>Jobs 1 to 3: load, core loaded, unload.</summary>
public class LoadTests
{
    [Fact]
    public void Load_WritesTheCfgInSectionOrder_KeepsExistingValues_AndRegistersAllowedCommands()
    {
        var server = new Server();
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
        Assert.DoesNotContain("[Alliance]", cfg);

        output = Server.Run("join Al red admin\nsay Al .raid toggle\nsay Al .raid optstatus\nsay Al .raid cancel\nsay Al .raid safe");
        Assert.Contains("reply to Al: CrimsonRaidGuard has been disabled.", output);
        Assert.Contains("reply to Al: Command not found: .raid optstatus", output);
        Assert.Contains("reply to Al: Command not found: .raid cancel", output);
        Assert.Contains("reply to Al: Command not found: .raid safe", output);
    }

    [Fact]
    public void ToggleModOff_LoadsNothing()
    {
        var server = new Server();
        var output = server.Start("[Config]\nToggleMod = false\n").Stop();
        Assert.DoesNotContain("loaded!", output);
        Assert.False(File.Exists(server.HandicapFile));
        output = Server.Run("join Al red admin\nsay Al .raid toggle\nunload", "[Config]\nToggleMod = false\n");
        Assert.Contains("reply to Al: Command not found", output);
        Assert.Contains("unloaded CrimsonRaidGuard: True", output);
    }

    [Fact]
    public void ShardHandicaps_WrittenWithHeaderWhenMissing_AndReadBack()
    {
        var server = new Server();
        server.Start().Stop();
        var json = File.ReadAllText(server.HandicapFile);
        Assert.StartsWith("// Shard Handicap allows multiple attacking raid parties", json);
        Assert.Contains("\"AllowedRaidParties\": 128", json);

        // The file written is read back on the next start without an error.
        var output = new Server().Start().Stop();
        Assert.DoesNotContain("Error loading", output);
    }

    private const string SecondParty = """
        join Al red
        join Bo blue
        join Cy green
        castle Al north
        move Bo north
        golem Bo
        hitwall Bo Al 100
        move Cy north
        wait 1.2
        say Cy .raid members
        """;

    [Fact]
    public void ShardHandicaps_BrokenFileAllowsOneParty_AndAnEditIsReloaded()
    {
        var server = new Server();
        Directory.CreateDirectory(Path.GetDirectoryName(server.HandicapFile)!);
        File.WriteAllText(server.HandicapFile, "[ broken");
        server.Start("[ShardHandicap]\nShardHandicaps = true\n");
        server.Send(SecondParty);
        server.WaitFor("reply to Cy");
        Assert.Contains("Error loading shard_handicaps.json", server.Output);
        Assert.Contains("reply to Cy: You are not in an active raid team.", server.Output);

        File.WriteAllText(server.HandicapFile, "[{\"ShardsOwned\": 0, \"AllowedRaidParties\": 2}]");
        server.Send("wait 1.2\nsay Cy .raid members");
        Assert.Contains("reply to Cy: Your raid team is Cy.", server.Stop());
    }

    [Fact]
    public void OptOuts_SavedAndReadBackOnlyWithPersistence()
    {
        const string optOut = "join Al red\ncastle Al north\nmove Al north\nsay Al .raid optout 2h";
        var server = new Server();
        server.Start("[OptOut]\nToggleOptOut = true\n");
        server.Send(optOut);
        server.Stop();
        var file = Path.Combine(server.Dir, "save-data", "craidguard_optedout.json");
        Assert.False(File.Exists(file));

        const string persist = "[OptOut]\nToggleOptOut = true\nOptOutPersistance = true\n";
        server = new Server();
        server.Start(persist);
        server.Send(optOut);
        server.Stop();
        file = Path.Combine(server.Dir, "save-data", "craidguard_optedout.json");
        Assert.Contains("Steamid", File.ReadAllText(file));

        // The next start reads the list back.
        server.Start(persist);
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
            wait 1.1
            hitwall Bo Al 10
            unload
            hitwall Bo Al 10
            """, "[OfflineGuard]\nOfflineGuard = true\nTimeToVerifyOffline = 1\n");
        Assert.Contains("hits for 10: health 100 -> 100", output);
        Assert.Contains("unloaded CrimsonRaidGuard: True", output);
        Assert.Contains("hits for 10: health 100 -> 90", output);
    }
}
