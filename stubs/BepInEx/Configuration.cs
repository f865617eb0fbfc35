// Stand-in for BepInEx.Configuration: cfg files read at load, entries bound with ranges and saved back with descriptions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public string Section { get; }
    public string Key { get; }
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>(); }
    public static ConfigDescription Empty { get; } = new("");
}

public abstract class AcceptableValueBase
{
    public Type ValueType { get; }
    protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; }
    public T MaxValue { get; }
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
        MinValue = minValue; MaxValue = maxValue;
    }
    public override object Clamp(object value) => MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;
    public override string ToDescriptionString() =>
        "# Acceptable value range: From " + Conv.Write(MinValue, typeof(T)) + " to " + Conv.Write(MaxValue, typeof(T));
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
    { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty; }

    public string GetSerializedValue() => Conv.Write(BoxedValue, SettingType);

    /// A value that does not parse is ignored (the entry keeps its value), as BepInEx does.
    public void SetSerializedValue(string value)
    {
        try { BoxedValue = Conv.Read(value, SettingType); }
        catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
    }

    protected object ClampBoxed(object value) => Description.AcceptableValues?.Clamp(value) ?? value;

    internal void WriteDescription(StringBuilder sb)
    {
        if (Description.Description.Length > 0) sb.Append("## ").AppendLine(Description.Description.Replace("\n", "\n## "));
        sb.AppendLine("# Setting type: " + SettingType.Name);
        sb.AppendLine("# Default value: " + Conv.Write(DefaultValue, SettingType));
        if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T value;
    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(file, definition, typeof(T), defaultValue, description) { value = (T)ClampBoxed(defaultValue); }

    public T Value
    {
        get => value;
        set
        {
            value = (T)ClampBoxed(value);
            if (Equals(this.value, value)) return;
            this.value = value;
            ConfigFile.OnSettingChanged();
        }
    }

    /// Set takes a T, or converts a string (file text) or another number type, then clamps.
    public override object BoxedValue
    {
        get => value;
        // BepInEx's own setter only casts with (T)value, so a string for a number or bool entry
        // throws there; this stub parses strings and converts other number types before clamping.
        set => Value = value switch
        {
            T t => t,
            string s => (T)Conv.Read(s, typeof(T)),
            IConvertible when typeof(IConvertible).IsAssignableFrom(typeof(T)) && !typeof(T).IsEnum => (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture),
            _ => (T)value,
        };
    }
}

public class ConfigFile
{
    internal static readonly ManualLogSource Log = new("BepInEx");
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    readonly Dictionary<ConfigDefinition, string> orphans = new();
    readonly BepInPlugin owner;
    bool loading;

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public void Reload()
    {
        loading = true;
        try
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line[..eq].Trim());
                string text = line[(eq + 1)..].Trim();
                if (entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(text); else orphans[def] = text;
            }
        }
        finally { loading = false; }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
        Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!Conv.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
        if (entries.TryGetValue(configDefinition, out var old))
            return old as ConfigEntry<T> ?? throw new InvalidOperationException($"The setting {configDefinition} is already bound with type {old.SettingType}.");
        var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
        entries[configDefinition] = entry;
        if (orphans.Remove(configDefinition, out var text))
        {
            loading = true;
            try { entry.SetSerializedValue(text); } finally { loading = false; }
        }
        if (SaveOnConfigSet) Save();
        return entry;
    }

    /// <summary>
    /// Saves only; BepInEx's ConfigFile also raises its SettingChanged event for the changed entry.
    /// </summary>
    internal void OnSettingChanged() { if (SaveOnConfigSet && !loading) Save(); }

    /// Writes every bound entry (and unbound values read from the file), sections sorted by name; IO errors throw.
    public void Save()
    {
        var sb = new StringBuilder();
        if (owner != null)
            sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}").AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
        var all = entries.Select(kv => (def: kv.Key, entry: kv.Value, text: kv.Value.GetSerializedValue()))
            .Concat(orphans.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, text: kv.Value)));
        foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            sb.AppendLine("[" + section.Key + "]");
            foreach (var (def, entry, text) in section)
            {
                sb.AppendLine();
                entry?.WriteDescription(sb);
                sb.AppendLine(def.Key + " = " + text);
            }
            sb.AppendLine();
        }
        string dir = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(ConfigFilePath, sb.ToString());
    }
}

public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    public static readonly KeyboardShortcut Empty = new();
    readonly KeyCode[] mods;
    public KeyCode MainKey { get; }
    /// Distinct, without None or the main key, in KeyCode order (so equal shortcuts compare equal).
    public IEnumerable<KeyCode> Modifiers => mods ?? Array.Empty<KeyCode>();

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        mods = (modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => (int)k).ToArray();
    }

    public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Append(MainKey));

    /// Reads ToString's form back: modifiers, then the main key, joined by '+'. Unknown key names throw.
    public static KeyboardShortcut Deserialize(string text)
    {
        text = text?.Trim() ?? "";
        if (text.Length == 0 || text == "Not set" || text == "None") return Empty;
        // BepInEx catches a parse failure in Deserialize, logs an error and returns Empty; this
        // stub lets the exception through.
        var keys = text.Split('+').Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p.Trim(), true)).ToArray();
        return new KeyboardShortcut(keys[^1], keys[..^1]);
    }

    public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
    public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
    public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 397 ^ (int)k);
}

/// Text form of setting values: invariant culture, lower-case bools, enum names, shortcuts as ToString.
internal static class Conv
{
    /// <summary>
    /// BepInEx's TomlTypeConverter also handles the other integer types, decimal and Unity's Color,
    /// vector and quaternion types; binding one of those throws here.
    /// </summary>
    internal static bool CanConvert(Type t) => t.IsEnum || t == typeof(string) || t == typeof(bool) || t == typeof(KeyboardShortcut)
        || t == typeof(int) || t == typeof(long) || t == typeof(float) || t == typeof(double);

    internal static string Write(object value, Type t) => value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        IFormattable f when !t.IsEnum => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    internal static object Read(string text, Type t)
    {
        text = text.Trim();
        if (t == typeof(string)) return text;
        if (t == typeof(bool)) return bool.Parse(text);
        if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
        if (t.IsEnum) return Enum.Parse(t, text, true);
        if (t == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        if (t == typeof(double)) return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        if (t == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        return long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
    }
}
