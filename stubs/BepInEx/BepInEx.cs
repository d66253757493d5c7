// Stand-in for the BepInEx mod loader: the plugin attribute and base class, its log source and its
// config file. Loading the plugins (the chainloader's part) is the host part, in example/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            // The path is relative to the working directory; BepInEx puts the file under its own
            // config folder, Paths.ConfigPath.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes straight to the console in a fixed layout; BepInEx instead hands log events to
        /// its registered listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues) { Description = description; AcceptableValues = acceptableValues; }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigDescription _description;
        private T _value;
        internal ConfigEntry(ConfigDescription description, T value) { _description = description; Value = value; }

        public T Value
        {
            get => _value;
            set => _value = _description?.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
        }
    }

    /// <summary>Reads "[Section]" headers and "Key = value" lines; a key that is absent, or a value that does not parse, keeps its default.</summary>
    public sealed class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        public string ConfigFilePath { get; }
        public ConfigFile(string configPath) => ConfigFilePath = configPath;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var value = defaultValue;
            // The file is read again on every Bind and never written; BepInEx reads it when the
            // ConfigFile is built and saves bound entries, defaults included, back to it.
            if (File.Exists(ConfigFilePath) && Read().TryGetValue(section + "." + key, out var text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException or OverflowException)
                { Log.LogWarning($"[{section}] {key}: cannot read \"{text}\" as {typeof(T).Name}; keeping the default {defaultValue}"); }
            return new ConfigEntry<T>(configDescription, value);
        }

        private Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }
}

namespace HarmonyLib
{
    /// <summary>Stand-in for HarmonyX's Harmony.UnpatchSelf (BepInEx's Harmony), handing on to Lib.Harmony.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
