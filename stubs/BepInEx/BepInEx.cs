// Stand-in for BepInEx (the plug-in loader, not on this machine): attributes, BaseUnityPlugin, logging and config files.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name; public Version Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID, MinimumVersion;
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion = null) { this.DependencyGUID = DependencyGUID; MinimumVersion = MinimumDependencyVersion; }
    }
    public static class Paths { public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Every line written by any source, in order, for whoever hosts the plug-in.
        public static readonly List<string> Lines = new List<string>();
        public readonly string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        void Log(string level, object data) { string line = $"[{level,-7}:{SourceName}] {data}"; Lines.Add(line); Console.WriteLine(line); }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T> { public T Value { get; set; } }
    // Reads `[Section]` headers and `Key = value` lines; a missing file or key keeps the default.
    public class ConfigFile
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        public string ConfigFilePath { get; }
        public ConfigFile(string path)
        {
            ConfigFilePath = path; if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && line[0] != '#' && line.Contains("="))
                { int eq = line.IndexOf('='); values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim(); }
            }
        }
        /// <summary>
        /// Each call returns a new entry that holds the default or the file's value. The
        /// description is ignored, the file is never written, and setting Value saves nothing.
        /// BepInEx instead returns the same entry when a key is bound again, and writes unsaved
        /// settings to the file with their descriptions.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (values.TryGetValue(section + "\n" + key, out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            return entry;
        }
    }
}
