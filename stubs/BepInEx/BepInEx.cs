// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, the configuration
// file, log sources, and the chainloader that the host starts. A small working replacement.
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
        /// <summary>
        /// The version argument is dropped in this stub, unlike BepInEx, whose attribute keeps it
        /// as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>&lt;game&gt;/BepInEx/config, set by the chainloader.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Its log source carries the plug-in's name; its config file is &lt;GUID&gt;.cfg.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Points the config folder at &lt;game&gt;/BepInEx/config, loads Harmony (the loader
        /// ships it for its plug-ins: the host carries Lib.Harmony) and adds every [BepInPlugin] class of the given assemblies to
        /// one game object kept across scenes.</summary>
        public static GameObject Start(string gameFolder, params Assembly[] plugins)
        {
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            Assembly.Load(new AssemblyName("0Harmony"));
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (Type t in plugins.SelectMany(a => a.GetTypes()))
                if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(t);
            return manager;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogMessage(object data) { Log("Message", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        public void LogDebug(object data) { Log("Debug", data); }
        /// <summary>
        /// This stub prints every message straight to standard output with its level and source
        /// name, unlike BepInEx, which hands each message to its registered log listeners.
        /// </summary>
        void Log(string level, object data) { Console.WriteLine("[" + level + ": " + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Plain text: "[Section]", "# description", "Key = Value" lines. Values already in the
    /// file are read back; every bind or change writes the file again.</summary>
    public class ConfigFile
    {
        readonly string _path;
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> _read = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#")) _read[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, description, defaultValue);
            if (_read.TryGetValue(section + "/" + key, out string text))
                try { entry.SetSerialized(text); } catch (Exception) { }
            // A key bound twice gets a second entry here, unlike BepInEx, which returns the entry
            // already bound to that section and key.
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> g in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + g.Key + "]");
                foreach (ConfigEntryBase e in g) lines.AddRange(new[] { "", "# " + e.Description, e.Key + " = " + e.Serialized });
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        internal abstract string Serialized { get; }
        internal abstract void SetSerialized(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
        {
            _file = file; Section = section; Key = key; Description = description; _value = value;
        }

        /// <summary>A new value is written to the file at once.</summary>
        public T Value { get { return _value; } set { _value = value; _file.Save(); } }

        internal override string Serialized
        {
            get { return _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture); }
        }
        internal override void SetSerialized(string text)
        {
            _value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
