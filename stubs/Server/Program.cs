// The stand-in game server program: loads the plugins given by path, then reads one action a line
// from standard input and carries it out on the stand-in game (StandIn.Game). Usage:
//   Server [--dir FOLDER] PLUGIN.dll...
using System;
using System.Globalization;
using System.Linq;
using Stunlock.Core;
using StandIn;

var plugins = args.ToList();
var dir = "server";
if (plugins.FirstOrDefault() == "--dir")
{
    dir = plugins[1];
    plugins.RemoveRange(0, 2);
}
Game.Start(dir, plugins);
string line;
while ((line = Console.ReadLine()) != null)
{
    var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || w[0].StartsWith("#")) continue;
    string Rest(int from) => string.Join(" ", w.Skip(from));
    float Number(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
    try
    {
        switch (w[0])
        {
            case "join": Game.Join(w[1], w.ElementAtOrDefault(2), w.Contains("admin")); break;
            case "leave": Game.Leave(w[1]); break;
            case "castle": Game.Castle(w[1], w[2]); break;
            case "move": Game.Move(w[1], w[2]); break;
            case "say": Game.Say(w[1], Rest(2)); break;
            case "hit": Game.Hit(w[1], w[2], Number(3)); break;
            case "hitwall": Game.HitWall(w[1], w[2], Number(3)); break;
            case "golem": Game.Golem(w[1]); break;
            case "barrel": Game.Barrel(w[1], w[2]); break;
            case "coffin": Game.Coffin(w[1], true); break;
            case "uncoffin": Game.Coffin(w[1], false); break;
            case "down": Game.Down(w[1]); break;
            case "buff": Game.GiveBuff(w[1], new PrefabGUID(int.Parse(w[2]))); break;
            case "shard": Game.GiveShard(w[1]); break;
            case "ally": Game.Ally(w[1], w[2]); break;
            case "wait": Game.Wait(Number(1)); break;
            case "status": Game.Print(Game.Status(w[1])); break;
            case "wall": Game.Print(Game.WallStatus(w[1])); break;
            case "unload": Game.Unload(); break;
            default: Game.Print($"unknown action: {w[0]}"); break;
        }
    }
    catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or FormatException or System.Collections.Generic.KeyNotFoundException)
    {
        Game.Print($"error: {e.Message}");
    }
}
