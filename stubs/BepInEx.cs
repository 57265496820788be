// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Bootstrap, BepInEx.Logging): plug-in base class, attributes, console logging, a simple .cfg config file and the plug-in table - not the loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath, BepInExRootPath, ConfigPath;
        static Paths() { SetRoot(Path.Combine(Directory.GetCurrentDirectory(), "game")); }
        public static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        { this.GUID = GUID; this.Name = Name; this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public override string ToString() => Metadata == null ? "?" : Metadata.Name + " " + Metadata.Version;
    }

    // Built by the component system (AddComponent); the constructor fills Info, Logger and Config
    // from the [BepInPlugin] attribute and lists the plug-in in Chainloader.PluginInfos.
    // A hard dependency that is not loaded yet is an error, as with the real loader's ordering.
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(type.FullName + " has no BepInPlugin attribute.");
            foreach (var dep in type.GetCustomAttributes<BepInDependency>())
                if ((dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Chainloader.PluginInfos.ContainsKey(dep.DependencyGUID))
                    throw new InvalidOperationException(meta.GUID + " is missing hard dependency " + dep.DependencyGUID);
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Chainloader.PluginInfos[meta.GUID] = Info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace HarmonyLib
{
    /// <summary>The loader's Harmony build has UnpatchSelf; Lib.Harmony spells it UnpatchAll(id).</summary>
    public static class HarmonyLoaderExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Values run from 0 to 5 in this order, with no None or All members. In BepInEx, LogLevel is a
    /// flags enum with one bit per level, so masks and level comparisons written against it do not
    /// carry over to this stub.
    /// </summary>
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes the line straight to the console and to Logger.Lines, under a lock on that list.
        /// The real source instead hands each entry to the registered log listeners.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + data;
            lock (Logger.Lines) Logger.Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static List<string> Lines { get; } = new List<string>(); // every line logged, for inspection
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, string description) { ConfigFile = file; Section = section; Key = key; SettingType = type; Description = description ?? ""; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public T DefaultValue { get; }
        public event EventHandler SettingChanged;
        public ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description) : base(file, section, key, typeof(T), description) { value = DefaultValue = defaultValue; }
        public T Value
        {
            get => value;
            // Saves the whole file on every change, with no check of acceptable values. BepInEx
            // clamps the value through the entry's AcceptableValues and saves only while
            // SaveOnConfigSet is on.
            set { if (Equals(this.value, value)) return; this.value = value; SettingChanged?.Invoke(this, EventArgs.Empty); ConfigFile.Save(); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // "[Section]" headers, "Key = value" lines, "#" comments. A value in the file replaces the default
    // when its key is bound; keys in the file that nothing binds are kept and written back.
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> unbound = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload(); else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out var existing))
                return existing as ConfigEntry<T> ?? throw new ArgumentException(section + "." + key + " is already bound with another type");
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entries[(section, key)] = entry;
            if (unbound.Remove((section, key), out string text)) Read(entry, text);
            Save();
            return entry;
        }

        private static void Read(ConfigEntryBase entry, string text)
        {
            try { entry.BoxedValue = FromText(text, entry.SettingType); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is ArgumentException || e is OverflowException)
            { Logger.CreateLogSource("BepInEx").LogWarning("Config value " + entry.Section + "." + entry.Key + " = '" + text + "' could not be read, keeping " + entry.BoxedValue); }
        }

        /// <summary>
        /// No ConfigReloaded event is raised here, unlike BepInEx after a reload. Bound entries
        /// just take the file's values through their setters, which also save the file.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var id = (section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(id, out var entry)) Read(entry, value); else unbound[id] = value;
            }
        }

        /// <summary>
        /// Writes only section headers, "## " description lines and key = value pairs, with
        /// sections and keys sorted ordinally. The real ConfigFile also writes a plug-in header and
        /// setting-type and default-value lines.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in entries.Keys.Concat(unbound.Keys).GroupBy(k => k.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var id in group.OrderBy(k => k.Item2, StringComparer.Ordinal))
                {
                    if (entries.TryGetValue(id, out var e))
                    {
                        if (e.Description.Length > 0) sb.Append("## ").Append(e.Description.Replace("\n", "\n## ")).Append('\n');
                        sb.Append(id.Item2).Append(" = ").Append(ToText(e.BoxedValue)).Append("\n\n");
                    }
                    else sb.Append(id.Item2).Append(" = ").Append(unbound[id]).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        public static string ToText(object value) =>
            value is null ? "" : value is bool b ? (b ? "true" : "false") : value is float f ? f.ToString("R", CultureInfo.InvariantCulture)
            : value is IFormattable fm ? fm.ToString(null, CultureInfo.InvariantCulture) : value.ToString();

        public static object FromText(string text, Type type) =>
            type == typeof(string) ? text : type.IsEnum ? Enum.Parse(type, text, true) : type == typeof(bool) ? bool.Parse(text)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
