// Stand-in for the BepInEx mod loader: the plug-in base class with its logger, its config file and its
// PluginInfo, the BepInPlugin attribute, and the chainloader's table of loaded plug-ins. The loading itself
// (finding the DLLs, adding the components) is the host program's part.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
        public Version Version { get; private set; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
    }

    public static class Paths
    {
        /// <summary>The game's folder; BepInEx/config lies under it. The host program sets it.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();

        public static string ConfigPath
        {
            get { return Path.Combine(GameRootPath, "BepInEx", "config"); }
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Takes its metadata from its own BepInPlugin attribute and its Info from the chainloader.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
            if (metadata == null)
            {
                throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no BepInPlugin attribute.");
            }

            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info))
            {
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        public PluginInfo Info { get; private set; }
        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Filled by the loader before it adds each plug-in's component, keyed by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        /// <summary>
        /// Same numbers as BepInEx's LogLevel, which also has None, Fatal and All.
        /// </summary>
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }
    }

    /// <summary>Writes each line to the console as the loader's console does: [Level  :Source] message.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; private set; }

        public void Log(LogLevel level, object data)
        {
            // Writes straight to the console; BepInEx instead raises a log event that its
            // listeners, the console among them, pick up.
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[{0,-7}:{1,10}] {2}", level, SourceName, data));
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;
        internal object DefaultBoxed;
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public T Value
        {
            get { return _value; }
            // Every set saves the file, even when the value is unchanged, whereas BepInEx skips an
            // equal value and otherwise raises SettingChanged.
            set { _value = value; _file.Save(); }
        }

        internal override object BoxedValue
        {
            get { return _value; }
        }
    }

    /// <summary>
    /// An ini-style file: [Section], then "## description", "# Setting type", "# Default value" and "Key = value"
    /// for each entry. A value edited in the file is read back when the entry is bound; one that can't be read keeps
    /// the default.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>(StringComparer.Ordinal);

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            _path = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath))
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                    }
                    else if (line.Length > 0 && line[0] != '#' && line.Contains("="))
                    {
                        int split = line.IndexOf('=');
                        _fileValues[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                    }
                }
            }
            if (saveOnInit) { Save(); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            string text;
            if (_fileValues.TryGetValue(section + "\n" + key, out text))
            {
                try
                {
                    value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, text);
                }
                catch (Exception)
                {
                    value = defaultValue;
                }
            }

            // Binding the same section and key again adds a second entry, written twice on save,
            // whereas BepInEx returns the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description, DefaultBoxed = defaultValue };
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            List<string> lines = new List<string>
            {
                "## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version,
                "## Plugin GUID: " + _owner.GUID
            };
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                lines.Add(string.Empty);
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add(string.Empty);
                    lines.Add("## " + entry.Description);
                    lines.Add("# Setting type: " + entry.BoxedValue.GetType().Name);
                    lines.Add("# Default value: " + Format(entry.DefaultBoxed));
                    lines.Add(entry.Key + " = " + Format(entry.BoxedValue));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }

        private static string Format(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
