// Stand-in for the BepInEx plugin loader (IL2CPP flavour): plugin attributes, paths, the plugin base
// class, the chainloader's plugin table, the log source and the .cfg settings file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// This stub drops the Version argument; the real BepInPlugin parses and keeps it as the
        /// plugin's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// This stub ignores both arguments, so dependencies are never checked or ordered; the real
        /// loader loads hard dependencies first and skips a plugin whose hard dependency is
        /// missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public object Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The folder of the plugins' .cfg files; the server folder holds it.</summary>
        public static string ConfigPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes to the console and to LogOutput.log in the server folder.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            var line = $"[{level,-7}:{SourceName}] {data}";
            StandIn.Game.Print(line);
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(Paths.ConfigPath), "LogOutput.log"), line + Environment.NewLine);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            this.file = file;
            this.value = value;
        }

        /// <summary>Setting it saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                file.Save();
            }
        }

        internal override string Text => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A .cfg file of [Section] headers, "## description" lines and "Key = value" lines. Values the
    /// file holds for keys not bound yet are kept, and written back on save, sections sorted by name.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new();
        private readonly List<(string Section, string Key, string Description, string Text)> held = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (File.Exists(path))
            {
                string section = "", description = null;
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Trim('[', ']');
                    else if (line.StartsWith("## ")) description = line.Substring(3);
                    else if (line.Contains('=') && !line.StartsWith("#"))
                    {
                        var parts = line.Split('=', 2);
                        held.Add((section, parts[0].Trim(), description, parts[1].Trim()));
                        description = null;
                    }
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (TryGetEntry(section, key, out ConfigEntry<T> entry))
            {
                entry.Description = description;
                Save();
                return entry;
            }
            entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Finds a bound entry, or binds one to the value that the file holds for the key.</summary>
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null) return true;
            // The real TryGetEntry only finds entries that are already bound; this one also binds
            // an entry from a value read from the file, when that value converts to T.
            int index = held.FindIndex(h => h.Section == section && h.Key == key);
            if (index < 0) return false;
            try
            {
                var value = (T)Convert.ChangeType(held[index].Text, typeof(T), CultureInfo.InvariantCulture);
                entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = held[index].Description };
            }
            catch (FormatException)
            {
                return false;
            }
            held.RemoveAt(index);
            entries.Add(entry);
            return true;
        }

        public void Clear()
        {
            entries.Clear();
            held.Clear();
        }

        /// <summary>
        /// This stub writes only the descriptions and the values; the real file also gets a header
        /// line and, for each entry, comment lines giving its setting type and default value.
        /// </summary>
        internal void Save()
        {
            var all = entries.Select(e => (e.Section, e.Key, e.Description, e.Text)).Concat(held).ToList();
            using var writer = new StreamWriter(path, false);
            foreach (var section in all.Select(e => e.Section).Distinct().OrderBy(section => section, StringComparer.Ordinal))
            {
                writer.WriteLine($"[{section}]");
                writer.WriteLine();
                foreach (var e in all.Where(e => e.Section == section))
                {
                    if (e.Description != null) writer.WriteLine($"## {e.Description}");
                    writer.WriteLine($"{e.Key} = {e.Text}");
                    writer.WriteLine();
                }
            }
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public abstract void Load();
        public virtual bool Unload() => false;
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new IL2CPPChainloader();
        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        /// <summary>
        /// Loads the plugin assemblies, creates every plugin and lists it before any Load runs, then
        /// calls Load on each.
        /// </summary>
        public void LoadPlugins(IEnumerable<string> assemblyPaths)
        {
            // This stub creates plugins in assembly order without sorting them by dependency, and
            // every plugin exists before any Load runs; the real chainloader sorts plugins by
            // dependency and creates and loads each one in turn.
            var loaded = new List<BasePlugin>();
            foreach (var assemblyPath in assemblyPaths)
            {
                var assembly = System.Reflection.Assembly.LoadFrom(Path.GetFullPath(assemblyPath));
                foreach (var type in assembly.GetTypes().Where(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var plugin = (BasePlugin)Activator.CreateInstance(type, true);
                    var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    Plugins[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = plugin };
                    loaded.Add(plugin);
                }
            }
            foreach (var plugin in loaded) plugin.Load();
        }
    }
}
