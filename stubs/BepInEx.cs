// Stand-in for the BepInEx 5 mod loader: the plug-in attribute and base class, the config file, the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is dropped here, while the BepInEx attribute keeps it in a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T> { public T Value { get; set; } }

    // Takes each setting's value from the file where it parses, and writes the file with every bound setting.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> read = new();
        readonly List<(string section, string line)> bound = new();

        public ConfigFile(string configPath)
        {
            path = configPath;
            string section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim().Trim('[', ']');
                else if (eq > 0 && !line.StartsWith("#")) read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            try
            {
                if (read.TryGetValue(section + "." + key, out var text))
                    entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (Exception) { }
            bound.Add((section, $"## {description}\n{key} = {Convert.ToString(entry.Value, CultureInfo.InvariantCulture)}\n"));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Concat(bound.GroupBy(b => b.section).Select(g => $"[{g.Key}]\n\n{string.Join("\n", g.Select(b => b.line))}\n")));
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) => source = sourceName;
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogDebug(object data) => Log("Debug", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
