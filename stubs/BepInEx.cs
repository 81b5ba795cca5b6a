// Stand-in for the BepInEx plug-in loader: the plug-in attribute, the plug-in base class with its
// config file and logger. Settings are kept for real in <Paths.ConfigPath>/<plug-in GUID>.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here, unlike BepInEx, which keeps it as the plug-in's
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        // The host may point this elsewhere before a plug-in is created.
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogError(object data) => Log("Error  ", data);

        public void LogWarning(object data) => Log("Warning", data);

        /// <summary>
        /// Only the first line of the message is printed, so an exception shows just its type and
        /// message; BepInEx logs the whole text, stack trace included.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level + ": " + sourceName + "] " + Convert.ToString(data).Split('\n')[0].TrimEnd());
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> entries = new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    saved[section + "/" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, defaultValue);
            if (saved.TryGetValue(section + "/" + key, out string text))
            {
                entry.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            entries.Add((section, key, description, () => entry.Value));
            return entry;
        }

        internal void Save()
        {
            List<string> lines = new List<string>();
            foreach (var section in entries.GroupBy(entry => entry.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var entry in section)
                {
                    // Each setting gets only a description line and key = value; BepInEx also
                    // writes the setting's type and default value as comment lines.
                    lines.Add("# " + entry.Description);
                    lines.Add(entry.Key + " = " + Convert.ToString(entry.Value(), CultureInfo.InvariantCulture));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        internal T value;

        internal ConfigEntry(ConfigFile file, T defaultValue)
        {
            this.file = file;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                if (!EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    this.value = value;
                    file.Save();
                }
            }
        }
    }
}
