// Stand-in for BepInEx 5 (BepInEx.dll): only what src/ calls. It reads and writes the plug-in's .cfg
// file and prints log lines as BepInEx's console does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub, unlike BepInEx, whose BepInPlugin keeps it
        /// as a Version property.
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
        // BepInEx/config beside the program, as BepInEx keeps it beside the game.
        public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) { source = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        // Every setting read or bound, as text.
        private readonly Dictionary<(string section, string key), string> values = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : new string[0])
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[")) { section = line.Trim('[', ']'); }
                else if (!line.StartsWith("#") && equals > 0) { values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim(); }
            }
            if (saveOnInit) { Save(); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        // A value in the file wins over the default, clamped to the acceptable values; the file is then written back.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue, configDescription);
            if (values.TryGetValue((section, key), out string text)) { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            values[(section, key)] = Convert.ToString(entry.Value, CultureInfo.InvariantCulture).ToLowerInvariant();
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Only section headers and key = value lines are written, unlike BepInEx, which also
            // writes each setting's description, type and default value as comment lines.
            File.WriteAllLines(path, values.GroupBy(v => v.Key.section).SelectMany(s => new[] { "[" + s.Key + "]" }.Concat(s.Select(v => v.Key.key + " = " + v.Value))));
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigDescription description;
        private T value;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            this.description = description;
            Value = defaultValue;
        }

        public T Value
        {
            get { return value; }
            set { this.value = description.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value); }
        }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The description text is dropped in this stub, unlike BepInEx, whose ConfigDescription
        /// keeps it in a Description property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { AcceptableValues = acceptableValues; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }
}
