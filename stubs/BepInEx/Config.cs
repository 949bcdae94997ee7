// Stand-in for BepInEx's configuration (not the real BepInEx): settings bound from and saved to a .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

/// <summary>
/// Binds typed settings to keys in a .cfg file and rewrites the whole file, with bound and unread
/// values, on every bind and change. Unlike BepInEx, it converts only strings, bools, ints, floats,
/// enums and shortcuts, writes each description but no type or default-value lines, and its
/// SettingChanged passes the entry as sender with empty args.
/// </summary>
public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
        Tags = tags ?? Array.Empty<object>();
    }

    public string Description { get; }

    public AcceptableValueBase AcceptableValues { get; }

    public object[] Tags { get; }
}

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType)
    {
        ValueType = valueType;
    }

    public Type ValueType { get; }

    public abstract object Clamp(object value);
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    /// <summary>
    /// BepInEx throws when minValue is greater than maxValue; this stub accepts any pair.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }

    public T MaxValue { get; }

    // NaN compares below every float, so it clamps to MinValue.
    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0)
        {
            return MinValue;
        }
        if (MaxValue.CompareTo(value) < 0)
        {
            return MaxValue;
        }
        return value;
    }
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Section = section;
        Key = key;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
    }

    public ConfigFile ConfigFile { get; }

    public string Section { get; }

    public string Key { get; }

    public Type SettingType { get; }

    public object DefaultValue { get; }

    public ConfigDescription Description { get; }

    public abstract object BoxedValue { get; set; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T m_value;

    internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
        : base(configFile, section, key, typeof(T), defaultValue, description)
    {
        m_value = defaultValue;
    }

    public T Value
    {
        get => m_value;
        set
        {
            T clamped = Clamp(value);
            // Compared as saved text, so shortcuts with the same keys count as equal.
            if (ConfigFile.ToText(clamped) == ConfigFile.ToText(m_value))
            {
                return;
            }
            m_value = clamped;
            ConfigFile.Save();
            ConfigFile.OnSettingChanged(this);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    // A value read from the file while binding: clamped, but neither saved nor announced.
    internal void SetFromFile(T fromFile) => m_value = Clamp(fromFile);

    private T Clamp(T candidate) =>
        Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);
}

public class ConfigFile
{
    private readonly List<ConfigEntryBase> m_entries = new();
    private readonly Dictionary<(string Section, string Key), ConfigEntryBase> m_entriesByKey = new();

    // Values in the file that no entry has bound yet, in file order; every save writes them back.
    private List<(string Section, string Key, string Value)> m_unbound = new();

    // Nothing to do for saveOnInit: every Bind saves the file.
    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        if (File.Exists(configPath))
        {
            m_unbound = Read();
        }
    }

    public event EventHandler SettingChanged;

    public string ConfigFilePath { get; }

    public ConfigEntryBase this[string section, string key] =>
        m_entriesByKey.TryGetValue((section, key), out ConfigEntryBase entry)
            ? entry
            : throw new KeyNotFoundException($"No setting [{section}] {key} is bound.");

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        if (m_entriesByKey.TryGetValue((section, key), out ConfigEntryBase existing))
        {
            return (ConfigEntry<T>)existing;
        }
        // BepInEx's converter also handles types such as double, long, Vector3 and Color, which
        // this stub rejects.
        if (!CanConvert(typeof(T)))
        {
            throw new NotSupportedException($"Settings of type {typeof(T)} cannot be saved.");
        }
        var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
        int index = m_unbound.FindIndex(v => v.Section == section && v.Key == key);
        if (index >= 0)
        {
            if (TryParse(m_unbound[index].Value, typeof(T), out object fromFile))
            {
                entry.SetFromFile((T)fromFile);
            }
            m_unbound.RemoveAt(index);
        }
        m_entries.Add(entry);
        m_entriesByKey.Add((section, key), entry);
        Save();
        return entry;
    }

    public void Reload()
    {
        if (!File.Exists(ConfigFilePath))
        {
            return;
        }
        // Everything is read before any entry changes, since each change saves the file.
        List<(string Section, string Key, string Value)> onDisk = Read();
        m_unbound = onDisk.Where(v => !m_entriesByKey.ContainsKey((v.Section, v.Key))).ToList();
        var diskValues = onDisk.ToDictionary(v => (v.Section, v.Key), v => v.Value);
        foreach (ConfigEntryBase entry in m_entries.ToList())
        {
            if (diskValues.TryGetValue((entry.Section, entry.Key), out string text)
                && TryParse(text, entry.SettingType, out object value))
            {
                entry.BoxedValue = value;
            }
        }
    }

    public void Save()
    {
        string folder = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }
        IEnumerable<string> sections = m_entries.Select(e => e.Section)
            .Concat(m_unbound.Select(v => v.Section))
            .Distinct()
            .OrderBy(s => s, StringComparer.Ordinal);
        var text = new StringBuilder();
        foreach (string section in sections)
        {
            if (text.Length > 0)
            {
                text.AppendLine();
            }
            text.AppendLine($"[{section}]");
            foreach (ConfigEntryBase entry in m_entries.Where(e => e.Section == section))
            {
                // Only the description is written; BepInEx also writes setting-type and
                // default-value comment lines above each key.
                string description = entry.Description.Description;
                if (description.Length > 0)
                {
                    foreach (string line in description.ReplaceLineEndings("\n").Split('\n'))
                    {
                        text.AppendLine("## " + line);
                    }
                }
                text.AppendLine($"{entry.Key} = {ToText(entry.BoxedValue)}");
            }
            foreach ((_, string key, string value) in m_unbound.Where(v => v.Section == section))
            {
                text.AppendLine($"{key} = {value}");
            }
        }
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    /// <summary>
    /// BepInEx raises this with the file as sender and SettingChangedEventArgs naming the entry,
    /// and also raises the entry's own SettingChanged event; here the entry is the sender and the
    /// args are empty.
    /// </summary>
    internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(entry, EventArgs.Empty);

    // The file's values in file order; a key given twice keeps its first place and its last value.
    private List<(string Section, string Key, string Value)> Read()
    {
        var values = new List<(string Section, string Key, string Value)>();
        string section = "";
        foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals < 0)
            {
                continue;
            }
            string key = line[..equals].Trim();
            string value = line[(equals + 1)..].Trim();
            int index = values.FindIndex(v => v.Section == section && v.Key == key);
            if (index >= 0)
            {
                values[index] = (section, key, value);
            }
            else
            {
                values.Add((section, key, value));
            }
        }
        return values;
    }

    private static bool CanConvert(Type type) =>
        type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float)
        || type.IsEnum || type == typeof(KeyboardShortcut);

    internal static string ToText(object value) => value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        int i => i.ToString(CultureInfo.InvariantCulture),
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    private static bool TryParse(string text, Type type, out object value)
    {
        value = null;
        if (type == typeof(string))
        {
            value = text;
        }
        else if (type == typeof(bool) && bool.TryParse(text, out bool b))
        {
            value = b;
        }
        else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
        {
            value = i;
        }
        else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
        {
            value = f;
        }
        else if (type.IsEnum && TryParseEnumName(type, text, out object e))
        {
            value = e;
        }
        else if (type == typeof(KeyboardShortcut) && KeyboardShortcut.TryParse(text, out KeyboardShortcut shortcut))
        {
            value = shortcut;
        }
        return value != null;
    }

    // By name only (ignoring case): numbers and comma lists are not names.
    internal static bool TryParseEnumName(Type enumType, string text, out object value)
    {
        string name = Enum.GetNames(enumType).FirstOrDefault(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
        value = name == null ? null : Enum.Parse(enumType, name);
        return name != null;
    }
}
