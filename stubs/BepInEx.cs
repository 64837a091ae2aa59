// Stand-in for the BepInEx loader (BepInEx, BepInEx.Configuration, BepInEx.Logging) and for the one call of HarmonyX,
// the Harmony that BepInEx ships, that Lib.Harmony lacks. Config files are plain "[Section]" / "Key = Value" text.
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
        public string GUID, Name;
        /// <summary>
        /// The version is dropped here; BepInEx keeps it as the plugin's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is ignored, so nothing orders or blocks loading here; BepInEx's chainloader
        /// uses it to load dependencies first.
        /// </summary>
        public BepInDependency(string guid) { }
    }

    public static class Paths
    {
        /// <summary>
        /// Relative to the working directory here, where BepInEx roots it in the game's BepInEx
        /// folder.
        /// </summary>
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description;
        public AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue, MaxValue;
        /// <summary>
        /// This stub does not check that min is below max; BepInEx's constructor throws in that
        /// case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        private T value;

        public T Value
        {
            get => value;
            set
            {
                this.value = (T)(Description?.AcceptableValues?.Clamp(value) ?? value);
                // Every set rewrites the whole file here and raises no SettingChanged event,
                // unlike BepInEx.
                File.Save();
            }
        }

        public override object BoxedValue => Value;
    }

    // Values are read back from the file on the next start; a value outside its range is clamped.
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> stored = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.Contains('=') && !line.StartsWith("#"))
                    stored[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = configDescription };
            entries.Add(entry);
            var value = defaultValue;
            if (stored.TryGetValue((section, key), out var text))
            {
                try { value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception) { }
            }
            entry.Value = value;
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using var writer = new StreamWriter(path);
            foreach (var group in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine("[" + group.Key + "]");
                foreach (var e in group)
                {
                    writer.WriteLine("## " + e.Description?.Description.Replace("\n", "\n## "));
                    writer.WriteLine(e.Key + " = " + Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture));
                }
                writer.WriteLine();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) => this.sourceName = sourceName;
        public void LogInfo(object data) => System.Console.WriteLine("[Info   :" + sourceName + "] " + data);
        public void LogWarning(object data) => System.Console.WriteLine("[Warning:" + sourceName + "] " + data);
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // HarmonyX: removes only the patches made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
