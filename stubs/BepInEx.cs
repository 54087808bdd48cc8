// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging), which can't be
// had here: the plug-in's metadata, its base class with a logger and a config file the user can edit.
// Written for this project, not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin : Attribute
  {
    /// <summary>
    /// The version argument is dropped and this stub has no Version property; BepInEx parses it and
    /// exposes it as the plug-in's Version.
    /// </summary>
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    public string GUID { get; }
    public string Name { get; }
  }

  public static class Paths
  {
    // Where the loader keeps each plug-in's config file; the host may point it elsewhere.
    public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
  }

  public abstract class BaseUnityPlugin : MonoBehaviour
  {
    protected BaseUnityPlugin()
    {
      var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
      Logger = new ManualLogSource(meta.Name);
      Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
    }

    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
  }
}

namespace BepInEx.Logging
{
  public class ManualLogSource
  {
    public ManualLogSource(string sourceName) => SourceName = sourceName;
    public string SourceName { get; }

    public void LogInfo(object data) => Log("Info", data);
    public void LogError(object data) => Log("Error", data);

    /// <summary>
    /// Every message goes straight to the console here; in BepInEx a log source's messages go to
    /// the registered log listeners instead.
    /// </summary>
    private void Log(string level, object data) => System.Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
  }
}

namespace BepInEx.Configuration
{
  // A main key, and the modifiers that have to be held with it; written as "K" or "K + LeftControl".
  public class KeyboardShortcut
  {
    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }
    public KeyCode MainKey { get; }
    public IEnumerable<KeyCode> Modifiers { get; }

    public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

    public static KeyboardShortcut Deserialize(string text)
    {
      KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
      return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
    }
  }

  public abstract class AcceptableValueBase
  {
    public abstract object Clamp(object value);
  }

  public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
  {
    public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value) =>
      MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
  }

  public class ConfigDescription
  {
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
      Description = description;
      AcceptableValues = acceptableValues;
    }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
  }

  public abstract class ConfigEntryBase
  {
    internal string Section, Key;
    internal ConfigDescription Description;
    internal abstract object BoxedValue { get; }
  }

  public class ConfigEntry<T> : ConfigEntryBase
  {
    public T Value { get; internal set; }
    internal override object BoxedValue => Value;
  }

  // The file is read once; every Bind writes all the settings bound so far back to it.
  public class ConfigFile
  {
    private readonly string _path;
    private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
    private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

    public ConfigFile(string path)
    {
      _path = path;
      if (!File.Exists(path)) return;
      string section = "";
      foreach (string raw in File.ReadAllLines(path))
      {
        string line = raw.Trim();
        if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
        else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
          _read[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
      }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
      Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
      object value = _read.TryGetValue(section + "." + key, out string text) ? Parse(typeof(T), text) : defaultValue;
      if (configDescription.AcceptableValues != null) value = configDescription.AcceptableValues.Clamp(value);
      var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, Value = (T)value };
      // A second Bind with the same section and key adds a second entry here, while BepInEx
      // returns the entry already bound.
      _entries.Add(entry);
      Save();
      return entry;
    }

    private void Save()
    {
      var lines = new List<string>();
      foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
      {
        lines.Add("[" + section.Key + "]");
        lines.Add("");
        foreach (ConfigEntryBase e in section)
        {
          lines.Add("## " + e.Description.Description);
          lines.Add(e.Key + " = " + Write(e.BoxedValue));
          lines.Add("");
        }
      }
      Directory.CreateDirectory(Path.GetDirectoryName(_path));
      File.WriteAllLines(_path, lines);
    }

    private static object Parse(Type type, string text) =>
      type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

    /// <summary>
    /// Values are written with Convert.ToString, so a bool is saved as True or False, while BepInEx
    /// writes it in lower case.
    /// </summary>
    private static string Write(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
  }
}
