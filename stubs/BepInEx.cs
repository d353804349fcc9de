// Stand-in for BepInEx, the mod loader that loads the plug-in into the game: the plug-in base with
// its config file and log source, and the loader's part of creating each plug-in on its own
// game object.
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
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// DependencyGUID is dropped, so nothing orders plug-ins or checks that a dependency is
        /// present, unlike BepInEx, whose chainloader does both.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = new("BepInEx");

        /// <summary>
        /// Creates each plug-in of the assembly on a game object of its own that survives level loads.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            List<BaseUnityPlugin> plugins = new();
            foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                // Each plug-in gets a game object of its own, named by its GUID, unlike BepInEx,
                // which adds every plug-in as a component of one shared manager object.
                GameObject host = new(info.GUID);
                UnityEngine.Object.DontDestroyOnLoad(host);
                plugins.Add((BaseUnityPlugin)host.Add(type, true));
            }
            return plugins;
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// Settings by section and key, read from the file when it exists and written back on each bind.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> read = new();
        private readonly List<(string section, string key, Func<string> text)> bound = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')))
            {
                if (line.StartsWith('[')) section = line.Trim('[', ']');
                else if (line.Contains('=')) read[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice makes a second entry that is written to the file
        /// again, unlike BepInEx, which returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new() { Value = defaultValue };
            if (read.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            bound.Add((section, key, () => $"## {description}\n# Setting type: {typeof(T).Name}\n# Default value: {Text(defaultValue)}\n{key} = {Text(entry.Value)}\n"));
            Save();
            return entry;
        }

        private static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, string.Join("\n", bound.GroupBy(b => b.section).Select(g => $"[{g.Key}]\n\n" + string.Join("\n", g.Select(b => b.text())))));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        /// <summary>
        /// The loader's console leaves debug lines out by default.
        /// </summary>
        public void LogDebug(object data) { }

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
