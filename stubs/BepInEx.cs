// Stand-in for BepInEx, the mod loader: the plug-in attributes, BaseUnityPlugin with its Config and
// Logger, the table of loaded plug-ins, log listeners, and a config file kept on disk as
// "[Section]" and "Key = Value" lines under Paths.ConfigPath.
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
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped here; BepInEx keeps the dependency GUID and flags on the
        /// attribute.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute { public BepInIncompatibility(string IncompatibilityGUID) { } }
    public sealed class PluginInfo { public BepInPlugin Metadata; public BaseUnityPlugin Instance; }
    public static class Paths { public static string ConfigPath = "config"; }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The config file is named after the plug-in's GUID.</summary>
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader { public static Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>(); }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx also has levels such as Fatal, Message and Debug, which this stub lacks.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }
    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level}: {Source.SourceName}] {Data}";
    }
    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }
    public static class Logger { public static readonly List<ILogListener> Listeners = new List<ILogListener>(); }
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            foreach (var listener in Logging.Logger.Listeners.ToArray()) listener.LogEvent(this, new LogEventArgs(data, level, this));
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads the file when made; every bind and every change writes it again.</summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, Dictionary<string, string>> values = new Dictionary<string, Dictionary<string, string>>();
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            if (File.Exists(path))
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (equals > 0 && !line.StartsWith("#")) Section(section)[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            if (saveOnInit) Save();
        }
        Dictionary<string, string> Section(string name)
        {
            if (!values.TryGetValue(name, out var section)) values.Add(name, section = new Dictionary<string, string>());
            return section;
        }
        /// <summary>A stored value that reads as a T wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue(section + "." + key, out var bound)) return (ConfigEntry<T>)bound;
            var value = defaultValue;
            if (Section(section).TryGetValue(key, out var stored))
                try { value = (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { } catch (OverflowException) { }
            var entry = new ConfigEntry<T>(this, section, key, value);
            entries.Add(section + "." + key, entry);
            Set(section, key, value);
            return entry;
        }
        internal void Set(string section, string key, object value)
        {
            Section(section)[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
            Save();
        }
        void Save()
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            using (var writer = new StreamWriter(path))
                foreach (var section in values)
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var pair in section.Value) writer.WriteLine(pair.Key + " = " + pair.Value);
                    writer.WriteLine();
                }
        }
    }
    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile file;
        readonly string section, key;
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T value) { this.file = file; this.section = section; this.key = key; this.value = value; }
        public T Value { get => value; set { this.value = value; file.Set(section, key, value); } }
    }
}
