// Stand-in for VampireCommandFramework: command groups and commands declared by attributes, the
// registry that plugins add their command classes to, and the chat-line dispatch of the host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ProjectM.Network;
using Unity.Entities;
using VAMP.Utilities;

namespace VampireCommandFramework
{
    /// <summary>
    /// usage, description and id are dropped in this stub, whereas VampireCommandFramework's
    /// CommandAttribute keeps them as the Usage, Description and Id properties.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CommandGroupAttribute : Attribute
    {
        public string Name { get; }
        public CommandGroupAttribute(string name) => Name = name;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public string Name { get; }
        public string ShortHand { get; }
        public bool AdminOnly { get; }

        public CommandAttribute(string name, string shortHand = null, string usage = null, string description = null, string id = null, bool adminOnly = false)
        {
            Name = name;
            ShortHand = shortHand;
            AdminOnly = adminOnly;
        }
    }

    public class ChatEvent
    {
        public Entity SenderUserEntity { get; internal set; }
    }

    public class ChatCommandContext
    {
        public ChatEvent Event { get; }
        public User User { get; }

        public ChatCommandContext(Entity senderUserEntity)
        {
            Event = new ChatEvent { SenderUserEntity = senderUserEntity };
            User = senderUserEntity.Read<User>();
        }

        public void Reply(string message) => StandIn.Game.Print($"reply to {User.CharacterName}: {message}");
    }

    public static class CommandRegistry
    {
        private static readonly List<(string Group, CommandAttribute Command, MethodInfo Method)> commands = new();

        public static void RegisterCommandType(Type type)
        {
            var group = type.GetCustomAttribute<CommandGroupAttribute>()?.Name;
            foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var command = method.GetCustomAttribute<CommandAttribute>();
                if (command != null) commands.Add((group, command, method));
            }
        }

        /// <summary>
        /// Runs a chat line such as ".raid optout 30m": group and command match case-insensitively,
        /// the command also by its shorthand; the words after it fill the parameters. Returns false
        /// when the line is not a command.
        /// </summary>
        public static bool Handle(ChatCommandContext ctx, string line)
        {
            if (!line.StartsWith(".")) return false;
            var words = line.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool Is(string a, string b) => a != null && a.Equals(b, StringComparison.OrdinalIgnoreCase);
            // A command is found only when a group word is followed by its name, so a command
            // whose class has no CommandGroup never matches here, while VampireCommandFramework
            // also runs ungrouped commands by their name alone.
            var found = commands.FirstOrDefault(c => words.Length > 1 && Is(c.Group, words[0])
                && (Is(c.Command.Name, words[1]) || Is(c.Command.ShortHand, words[1])));
            if (found.Method == null)
            {
                ctx.Reply($"Command not found: {line}");
                return true;
            }
            if (found.Command.AdminOnly && !ctx.User.IsAdmin)
            {
                ctx.Reply("[denied] You do not have permission to use this command.");
                return true;
            }
            var parameters = found.Method.GetParameters();
            var args = words.Skip(2).ToArray();
            if (args.Length > parameters.Length - 1 || parameters.Skip(1 + args.Length).Any(p => !p.HasDefaultValue))
            {
                ctx.Reply($"Wrong arguments. Usage: .{found.Group} {found.Command.Name} {string.Join(" ", parameters.Skip(1).Select(p => $"[{p.Name}]"))}");
                return true;
            }
            var values = new object[parameters.Length];
            values[0] = ctx;
            for (int i = 1; i < parameters.Length; i++)
            {
                if (i > args.Length)
                {
                    values[i] = parameters[i].DefaultValue;
                    continue;
                }
                try
                {
                    values[i] = Convert.ChangeType(args[i - 1], parameters[i].ParameterType, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    ctx.Reply($"Wrong arguments: '{args[i - 1]}' is not a {parameters[i].ParameterType.Name}.");
                    return true;
                }
            }
            found.Method.Invoke(null, values);
            return true;
        }
    }
}
