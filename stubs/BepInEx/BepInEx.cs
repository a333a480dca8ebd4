// Stand-in for the BepInEx 6 loader, which can't be had here: plugin attributes, paths, the
// plugin's config file and log, with only the members that the plugin and the example host use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute {
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInProcess : Attribute {
    public string ProcessName { get; }
    public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
}

// The loader sets these from the game's folder; a host sets them here.
public static class Paths {
    public static string ManagedPath { get; set; }
    public static string ConfigPath { get; set; }
}
}

namespace BepInEx.Unity.Mono {
public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
    protected BaseUnityPlugin() {
        var info = GetType().GetCustomAttribute<BepInPlugin>();
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        Logger = new ManualLogSource(info.Name);
    }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}
}

namespace BepInEx.Logging {
public class ManualLogSource {
    public string SourceName { get; }
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
    public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
}
}

namespace BepInEx.Configuration {
public abstract class ConfigEntryBase {
    public string Section { get; internal set; }
    public string Key { get; internal set; }
    public string Description { get; internal set; }
    public object DefaultValue { get; internal set; }
    public abstract Type SettingType { get; }
    public abstract object BoxedValue { get; set; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase {
    /// <summary>
    /// Setting Value here neither raises SettingChanged nor writes the file. BepInEx saves on each
    /// set while SaveOnConfigSet is on, which it is by default.
    /// </summary>
    public T Value { get; set; }
    public override Type SettingType => typeof(T);
    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

// An INI-style file: "[Section]", then "Key = value" lines, each after its "#" comment lines.
public class ConfigFile {
    readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
    public string ConfigFilePath { get; }
    /// <summary>
    /// saveOnInit is ignored and nothing is read here. BepInEx reads an existing file in its
    /// constructor.
    /// </summary>
    public ConfigFile(string configPath, bool saveOnInit) { ConfigFilePath = configPath; }

    // Takes the file's value where it has one, else the default, and writes the file back.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
        var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
        entries.Add(entry);
        Load(entry, Read());
        Save();
        return entry;
    }
    public void Reload() {
        var values = Read();
        foreach (var entry in entries) Load(entry, values);
    }

    Dictionary<string, string> Read() {
        var values = new Dictionary<string, string>();
        if (!File.Exists(ConfigFilePath)) return values;
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath)) {
            string line = raw.Trim();
            int equals = line.IndexOf('=');
            if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
            else if (!line.StartsWith("#") && equals > 0) values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
        }
        return values;
    }
    // A value that does not parse leaves the entry as it was.
    static void Load(ConfigEntryBase entry, Dictionary<string, string> values) {
        if (!values.TryGetValue(entry.Section + "\n" + entry.Key, out string text)) return;
        try { entry.BoxedValue = Convert.ChangeType(text, entry.SettingType, CultureInfo.InvariantCulture); }
        catch (FormatException) { }
    }
    void Save() {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        using var writer = new StreamWriter(ConfigFilePath);
        foreach (var section in entries.GroupBy(e => e.Section)) {
            writer.WriteLine("[" + section.Key + "]");
            foreach (var entry in section) {
                writer.WriteLine();
                writer.WriteLine("## " + entry.Description);
                writer.WriteLine("# Setting type: " + entry.SettingType.Name);
                writer.WriteLine("# Default value: " + Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture));
                writer.WriteLine(entry.Key + " = " + Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture));
            }
            writer.WriteLine();
        }
    }
}
}
