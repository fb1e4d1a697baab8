// Stand-in for BepInEx: plug-in base class, attributes, chainloader, paths, configuration files and logging.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0); }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        /// <summary>
        /// The minimum version is ignored in this stub; BepInEx keeps it as MinimumVersion and does
        /// not load the plug-in when the installed dependency is older.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        static GameObject manager;
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads plug-ins as the loader does: one object holds them; each Awakes as it is added, all Start once every one is loaded.
        public static BaseUnityPlugin[] Load(params Type[] pluginTypes)
        {
            if (!manager) manager = new GameObject("BepInEx_Manager");
            var loaded = new List<BaseUnityPlugin>();
            foreach (var t in pluginTypes)
            {
                var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                if (meta == null || PluginInfos.ContainsKey(meta.GUID)) { log.LogWarning($"Skipping {t}: no BepInPlugin attribute or GUID already loaded"); continue; }
                // A missing hard dependency only logs a warning here, and the plug-in still loads
                // in the order given; BepInEx sorts plug-ins by their dependencies and skips one
                // whose hard dependency is missing.
                foreach (BepInDependency d in Attribute.GetCustomAttributes(t, typeof(BepInDependency)))
                    if (d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID))
                        log.LogWarning($"{meta.Name} depends on {d.DependencyGUID}, which is not loaded");
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var plugin = (BaseUnityPlugin)manager.AddComponent(t);
                PluginInfos[meta.GUID] = plugin.Info;
                loaded.Add(plugin);
            }
            log.LogMessage("Chainloader startup complete");
            foreach (var p in loaded) if (p && !p.started && p.isActiveAndEnabled) Host.Begin(p);
            return loaded.ToArray();
        }

        // Lists a plug-in that is present without loading any code for it (another mod, for conflict checks).
        public static PluginInfo Register(string guid, string name, string version) => PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };

        internal static void Reset() { PluginInfos.Clear(); manager = null; }
    }
}

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public static readonly List<string> Lines = new List<string>();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            // Every line goes straight to the shared list and the console in this stub, whatever
            // its level; BepInEx instead hands each log event to its registered listeners.
            var line = $"[{level}:{SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            Console.Out.WriteLine(line);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are not checked here; BepInEx throws when they contain characters such
        /// as '=', '[', ']', a tab or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object o) => o is ConfigDefinition d && Section == d.Section && Key == d.Key;
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0]; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub accepts any bounds; BepInEx throws when the minimum is not lower than the
        /// maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {Toml.Write(MinValue)} to {Toml.Write(MaxValue)}";
    }
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// An empty list is not rejected here as it is in BepInEx, so Clamp of any value then
        /// throws at AcceptableValues[0] instead.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public override object Clamp(object value) => value is T v && AcceptableValues.Contains(v) ? value : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => Toml.Write(a)));
    }

    public struct KeyboardShortcut
    {
        readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { keys = new[] { mainKey }.Concat(modifiers).ToArray(); }
        public KeyCode MainKey => keys?.Length > 0 ? keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", keys);
        public static KeyboardShortcut Deserialize(string s)
        {
            // An unknown key name makes Enum.Parse throw here; BepInEx's Deserialize logs the
            // error and returns an empty shortcut.
            var k = s.Split('+').Select(p => p.Trim()).Where(p => p != "" && p != "Not set").Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true)).ToArray();
            return k.Length == 0 ? default : new KeyboardShortcut(k[0], k.Skip(1).ToArray());
        }
        public override bool Equals(object o) => o is KeyboardShortcut k && ToString() == k.ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }

    // Text form of a setting in the .cfg file, invariant culture: bool, numbers, string, enum, KeyboardShortcut.
    static class Toml
    {
        public static string Write(object v) => v switch
        {
            bool b => b ? "true" : "false",
            string s => s.Replace("\\", "\\\\").Replace("\n", "\\n"),
            Enum e => e.ToString(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v?.ToString() ?? ""
        };
        public static object Read(string text, Type type) =>
            type == typeof(string) ? text.Replace("\\n", "\n").Replace("\\\\", "\\")
            : type.IsEnum ? Enum.Parse(type, text, true)
            : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc ?? new ConfigDescription("");
        }
        public string GetSerializedValue() => Toml.Write(BoxedValue);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = Toml.Read(value, SettingType); }
            catch (Exception e) { new ManualLogSource("BepInEx").LogWarning($"Config value of {Definition} could not be read ({e.Message}): {value}"); }
        }
        internal void Write(StringBuilder sb)
        {
            if (Description.Description != "") sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name).AppendLine("# Default value: " + Toml.Write(DefaultValue));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            sb.AppendLine(Definition.Key + " = " + GetSerializedValue()).AppendLine();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc) : base(file, def, typeof(T), defaultValue, desc) { value = Clamp(defaultValue); }
        T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        public new T DefaultValue => (T)base.DefaultValue;
        public T Value
        {
            get => value;
            set
            {
                var v = Clamp(value);
                if (Equals(this.value, v)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Changed(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    // A real .cfg file: "[Section]" headers, "Key = value" lines, "#" comments with the description, type and default.
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> unbound = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;
        bool loading;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath); owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload(); else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries[def] = entry;
            if (unbound.TryGetValue(def, out var text)) { loading = true; entry.SetSerializedValue(text); loading = false; unbound.Remove(def); }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            var section = ""; loading = true;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim(); var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.StartsWith("#") || eq < 0) continue;
                else
                {
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim()); var value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(def, out var e)) e.SetSerializedValue(value); else unbound[def] = value;
                }
            }
            loading = false;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var sb = new StringBuilder();
            if (owner != null) sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}").AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
            foreach (var section in entries.Keys.Concat(unbound.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + section + "]").AppendLine();
                foreach (var e in entries.Values.Where(e => e.Definition.Section == section)) e.Write(sb);
                foreach (var u in unbound.Where(u => u.Key.Section == section)) sb.AppendLine(u.Key.Key + " = " + u.Value).AppendLine();
            }
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal void Changed(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !loading) Save();
        }
    }
}
