using System.Diagnostics;
using System.Text;

namespace CrimsonRaidGuard.Tests;

/// <summary>
/// One run of the stand-in server with the plugin loaded, in a server folder of its own, fed
/// actions on its standard input. Disposing it deletes the server folder.
/// </summary>
public sealed class Server : IDisposable
{
    private static readonly string Root = FindRoot();
    private static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)))!;

    public string Dir { get; } = Directory.CreateTempSubdirectory("raidguard").FullName;
    public string ConfigFile => Path.Combine(Dir, "BepInEx", "config", "CrimsonRaidGuard.cfg");
    public string HandicapFile => Path.Combine(Dir, "BepInEx", "config", "CrimsonRaidGuard", "shard_handicaps.json");
    private readonly StringBuilder output = new();
    private Process process;

    /// <summary>Runs the actions to the end of input and returns all that the server printed.</summary>
    public static string Run(string actions, string cfg = "", params string[] plugins)
    {
        using var server = new Server();
        server.Start(cfg, plugins);
        server.Send(actions);
        return server.Stop();
    }

    /// <summary>Writes the .cfg lines (as an admin edits it before the start), then starts the server.</summary>
    public Server Start(string cfg = "", params string[] plugins)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        if (cfg != "") File.WriteAllText(ConfigFile, cfg);
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(Root, "stubs", "Server", "bin", Configuration, "net10.0", "Server.dll"));
        info.ArgumentList.Add("--dir");
        info.ArgumentList.Add(Dir);
        info.ArgumentList.Add(Path.Combine(Root, "src", "bin", Configuration, "net6.0", "CrimsonRaidGuard.dll"));
        foreach (var plugin in plugins)
            info.ArgumentList.Add(plugin.EndsWith(".dll") ? plugin : Path.Combine(Root, "stubs", plugin, "bin", Configuration, "net6.0", plugin + ".dll"));
        process = Process.Start(info)!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        return this;
    }

    public void Send(string actions) => process.StandardInput.WriteLine(actions);

    /// <summary>Waits until the server has printed the text.</summary>
    public void WaitFor(string text)
    {
        var until = DateTime.Now.AddSeconds(30);
        while (!Output.Contains(text) && DateTime.Now < until) Thread.Sleep(20);
    }

    public string Output
    {
        get { lock (output) return output.ToString(); }
    }

    public string Stop()
    {
        process.StandardInput.Close();
        if (!process.WaitForExit(60000)) process.Kill();
        process.WaitForExit();
        return Output;
    }

    public void Dispose() => Directory.Delete(Dir, true);

    /// <summary>The health changes of the hits by the player (or "NAME's barrel") so named, in order.</summary>
    public static string[] Hits(string output, string name) =>
        output.Split('\n').Where(l => l.StartsWith(name + " hits for ")).Select(l => l.Substring(l.IndexOf("health"))).ToArray();

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "CrimsonRaidGuard.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
