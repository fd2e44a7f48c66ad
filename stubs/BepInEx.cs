// Stand-in for BepInEx 6 (IL2CPP): the plug-in attribute, BasePlugin, the .cfg config file and the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        // The config directory is the current directory.
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source)
        {
            _source = source;
        }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_source}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it, unlike BepInEx, whose ConfigEntry setter raises
        /// SettingChanged and saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    // A BepInEx-style file: [Section], "## description", "Key = value". Values read back on Bind;
    // the file is rewritten with every bound setting (defaults for the missing ones).
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new();
        private readonly List<(string Section, string Key, string Description, string Value)> _bound = new();

        public ConfigFile(string path)
        {
            _path = path;
            string section = "";
            foreach (var raw in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                var line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line[1..^1];
                else if (!line.StartsWith("#") && equals > 0)
                    _read[section + "." + line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice makes a new entry and writes the key twice in
        /// this stub, unlike BepInEx, which returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_read.TryGetValue(section + "." + key, out var text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            _bound.Add((section, key, description, entry.Value is bool b ? (b ? "true" : "false") : entry.Value.ToString()));

            var file = new StringBuilder();
            foreach (var group in _bound.GroupBy(e => e.Section))
            {
                file.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var e in group)
                    file.AppendLine("## " + e.Description).AppendLine($"{e.Key} = {e.Value}").AppendLine();
            }
            File.WriteAllText(_path, file.ToString());
            return entry;
        }
    }
}
