// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the
// plugin attribute and base class, the .cfg settings file, the log, and a loader that starts
// every plugin of an assembly on a manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        /// <summary>Set by the stand-in game's boot under the folder that the example or a test gives.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }

    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Adds each BaseUnityPlugin with BepInPlugin in the assembly to the manager object, which runs its Awake.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            var loaded = new List<BaseUnityPlugin>();
            foreach (var type in assembly.GetTypes().Where(x => typeof(BaseUnityPlugin).IsAssignableFrom(x) && !x.IsAbstract && x.GetCustomAttribute<BepInPlugin>() != null))
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                new ManualLogSource("BepInEx").LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                loaded.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
            }
            return loaded;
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
        internal ConfigFile File;
        public abstract string Serialized { get; }
        /// <summary>Sets the value from its text form and saves the file, as a change in game does; a text that does not parse is ignored with a warning.</summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        /// <summary>
        /// Unlike BepInEx, this setter has no SettingChanged event and saves the file on every
        /// assignment, even when the value is unchanged; the library raises the event only for a
        /// changed value and saves through it.
        /// </summary>
        public T Value { get { return value; } set { this.value = value; File.Save(); } }
        internal void Load(string text) { value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
        public override string Serialized { get { return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture); } }
        public override void SetSerializedValue(string text)
        {
            try { Load(text); }
            catch (FormatException) { new Logging.ManualLogSource("Config").LogWarning("\"" + text + "\" is not a valid " + typeof(T).Name + " for " + Section + " / " + Key + "; it keeps " + Serialized); return; }
            File.Save();
        }
    }

    /// <summary>A .cfg file of [Section] headers and "Key = value" lines.</summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public IEnumerable<ConfigEntryBase> Entries { get { return entries; } }
        public ConfigFile(string path) { this.path = path; }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, so both appear in
        /// Entries and in the saved file; BepInEx instead returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, File = this };
            entry.Load(Convert.ToString(defaultValue, System.Globalization.CultureInfo.InvariantCulture));
            var saved = Read().FirstOrDefault(x => x.Item1 == section && x.Item2 == key);
            try { if (saved != null) entry.Load(saved.Item3); } catch (FormatException) { }
            entries.Add(entry);
            Save();
            return entry;
        }

        private List<Tuple<string, string, string>> Read()
        {
            var values = new List<Tuple<string, string, string>>();
            if (!System.IO.File.Exists(path)) return values;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("=")) values.Add(Tuple.Create(section, line.Substring(0, line.IndexOf('=')).Trim(), line.Substring(line.IndexOf('=') + 1).Trim()));
            }
            return values;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(x => x.Section))
            {
                lines.Add("[" + section.Key + "]"); lines.Add("");
                foreach (var entry in section) { lines.Add("## " + entry.Description); lines.Add(entry.Key + " = " + entry.Serialized); lines.Add(""); }
            }
            System.IO.File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private void Log(string level, object data) { StandIn.StandInGame.Print("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}
