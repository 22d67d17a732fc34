// Stand-in for BepInEx's configuration (BepInEx.Configuration); not the real loader. Reads and writes the loader's .cfg text format.
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    /// <summary>
    /// BepInEx's ConfigDefinition throws on a null section or key, on whitespace at either end, and
    /// on characters such as '=', quotes, brackets or newlines. This stub accepts any string, so
    /// such a name can be saved as a line Reload reads back differently.
    /// </summary>
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public string Section { get; }
    public string Key { get; }
    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    /// <summary>
    /// BepInEx throws ArgumentNullException for a null description; this stub turns it into an
    /// empty string.
    /// </summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description ?? ""; AcceptableValues = acceptableValues; }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue)
    {
        if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
        MinValue = minValue; MaxValue = maxValue;
    }
    public T MinValue { get; }
    public T MaxValue { get; }
    public override object Clamp(object value) { var v = (T)value; return MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v; }
    public override string ToDescriptionString() => FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}");
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
    }
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }
    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
    public void SetSerializedValue(string value)
    {
        try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
        catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
    }
    protected T ClampValue<T>(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    internal void WriteDescription(StringBuilder w)
    {
        if (Description.Description.Length > 0) w.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
        w.AppendLine("# Setting type: " + SettingType.Name);
        w.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
        if (Description.AcceptableValues != null) w.AppendLine(Description.AcceptableValues.ToDescriptionString());
        else if (SettingType.IsEnum) w.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T _value;
    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description) => _value = ClampValue(defaultValue);
    public event EventHandler SettingChanged;
    public T Value
    {
        get => _value;
        set
        {
            value = ClampValue(value);
            if (Equals(_value, value)) return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged(this);
        }
    }
    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

public sealed class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    public ConfigEntryBase ChangedSetting { get; }
}

public class ConfigFile
{
    internal static readonly ManualLogSource Log = new("BepInEx");
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    readonly Dictionary<ConfigDefinition, string> _orphans = new();
    readonly BepInPlugin _owner;
    bool _reloading;

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }
    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public event EventHandler ConfigReloaded;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
    /// <summary>
    /// BepInEx throws ArgumentException when T has no converter. This stub binds any type, and
    /// TomlTypeConverter then falls back to Convert for it.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var definition = new ConfigDefinition(section, key);
        if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
        _entries[definition] = entry;
        if (_orphans.Remove(definition, out var text)) { _reloading = true; try { entry.SetSerializedValue(text); } finally { _reloading = false; } }
        if (SaveOnConfigSet) Save();
        return entry;
    }

    public void Reload()
    {
        _orphans.Clear();
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
            var pair = line.Split('=', 2);
            if (pair.Length == 2) _orphans[new ConfigDefinition(section, pair[0].Trim())] = pair[1].Trim();
        }
        _reloading = true;
        try
        {
            foreach (var (definition, entry) in _entries)
                if (_orphans.Remove(definition, out var text)) entry.SetSerializedValue(text);
        }
        finally { _reloading = false; }
        ConfigReloaded?.Invoke(this, EventArgs.Empty);
    }

    public void Save()
    {
        var w = new StringBuilder();
        if (_owner != null) w.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}").AppendLine("## Plugin GUID: " + _owner.GUID).AppendLine();
        var all = _entries.Select(e => (e.Key, Entry: e.Value, Text: e.Value.GetSerializedValue()))
            .Concat(_orphans.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
        foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            w.AppendLine($"[{section.Key}]");
            foreach (var (definition, entry, text) in section)
            {
                w.AppendLine();
                entry?.WriteDescription(w);
                w.AppendLine($"{definition.Key} = {text}");
            }
            w.AppendLine();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, w.ToString());
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        if (SaveOnConfigSet && !_reloading) Save();
    }
}

public struct KeyboardShortcut
{
    readonly KeyCode[] _keys;
    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => _keys = [mainKey, .. modifiers];
    public static readonly KeyboardShortcut Empty = default;
    public KeyCode MainKey => _keys is { Length: > 0 } ? _keys[0] : KeyCode.None;
    public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && _keys.Skip(1).All(Input.GetKey);
    public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", _keys);
    public static KeyboardShortcut Deserialize(string text)
    {
        var keys = new List<KeyCode>();
        foreach (var name in text.Split([' ', '+', ',', ';', '|'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (!Enum.TryParse(name, out KeyCode key)) { ConfigFile.Log.LogError("Failed to read keybind from settings: unknown key " + name); return Empty; }
            keys.Add(key);
        }
        return keys.Count == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
    }
}

static class TomlTypeConverter
{
    public static string ConvertToString(object value, Type type)
    {
        if (type == typeof(string)) return ((string)value ?? "").Replace(@"\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r");
        if (type == typeof(bool)) return (bool)value ? "true" : "false";
        if (type == typeof(KeyboardShortcut)) { var k = (KeyboardShortcut)value; return k.MainKey == KeyCode.None ? "" : k.ToString(); }
        if (type == typeof(Vector2)) { var v = (Vector2)value; return FormattableString.Invariant($"{{\"x\":{v.x},\"y\":{v.y}}}"); }
        // BepInEx stores types such as Color and Vector3 in formats of their own. Here they fall
        // through to Convert, and ConvertToValue fails for any type that is not IConvertible;
        // SetSerializedValue then logs a warning and keeps the value.
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public static object ConvertToValue(string text, Type type)
    {
        if (type == typeof(string)) return text.Replace(@"\\", "\0").Replace(@"\n", "\n").Replace(@"\r", "\r").Replace("\0", @"\");
        if (type.IsEnum) return Enum.Parse(type, text, true);
        if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
        if (type == typeof(Vector2))
        {
            var v = new Vector2();
            foreach (var part in text.Trim('{', '}', ' ').Split(','))
            {
                var kv = part.Split(':');
                float f = float.Parse(kv[1], CultureInfo.InvariantCulture);
                if (kv[0].Trim().Trim('"') == "x") v.x = f; else v.y = f;
            }
            return v;
        }
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
