// Stand-in for BepInEx 5's configuration (BepInEx.Configuration): in-memory config entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition> {
    public string Section { get; }
    public string Key { get; }
    /// <summary>
    /// Only null is rejected here; BepInEx also throws for section or key names that start or end
    /// with whitespace or contain reserved characters such as '=' or brackets.
    /// </summary>
    public ConfigDefinition(string section, string key) {
        Section = section ?? throw new ArgumentNullException(nameof(section));
        Key = key ?? throw new ArgumentNullException(nameof(key));
    }
    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription {
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) {
        Description = description ?? throw new ArgumentNullException(nameof(description));
        AcceptableValues = acceptableValues;
        Tags = tags;
    }
}

public abstract class AcceptableValueBase {
    public Type ValueType { get; }
    protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
}

// Values outside [MinValue, MaxValue] are clamped to the nearer end.
public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
    public virtual T MinValue { get; }
    public virtual T MaxValue { get; }
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) {
        if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
        if (minValue == null) throw new ArgumentNullException(nameof(minValue));
        if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not be greater than maxValue");
        MinValue = minValue; MaxValue = maxValue;
    }
    public override object Clamp(object value) {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }
    public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
}

// A value not in the list snaps to the first item.
public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T> {
    public virtual T[] AcceptableValues { get; }
    public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) {
        if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
        if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
        AcceptableValues = acceptableValues;
    }
    public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
    public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
}

public sealed class SettingChangedEventArgs : EventArgs {
    public ConfigEntryBase ChangedSetting { get; }
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
}

public abstract class ConfigEntryBase {
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }

    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription) {
        ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
        Description = configDescription ?? new ConfigDescription("");
        if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            throw new ArgumentException("configDescription.AcceptableValues is for a different type than the setting's " + SettingType.Name);
        DefaultValue = defaultValue;
    }

    protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
}

public sealed class ConfigEntry<T> : ConfigEntryBase {
    private readonly object gate = new object();
    private T value;
    public event EventHandler SettingChanged;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        : base(configFile, definition, typeof(T), defaultValue, configDescription) {
        value = ClampValue(defaultValue);
    }

    public T Value {
        get => value;
        set {
            value = ClampValue(value);
            lock (gate) {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
            }
            // The entry's own event first (sender the entry), then the file's (sender the file).
            var args = new SettingChangedEventArgs(this);
            SettingChanged?.Invoke(this, args);
            ConfigFile.OnSettingChanged(args);
        }
    }


    public override string ToString() => Definition + ": " + Value;
}

// Entries live in memory; binding the same section and key again returns the same entry. As in BepInEx, a value
// already in the config file at the path (`[Section]`, then `Key = value` lines) is the entry's value when bound.
public class ConfigFile {
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    private readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
    public string ConfigFilePath { get; }
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    /// <summary>
    /// saveOnInit is ignored and nothing is ever written to the path; BepInEx writes a new file
    /// when saveOnInit is true and none exists, and by default saves again whenever a setting
    /// changes.
    /// </summary>
    public ConfigFile(string configPath, bool saveOnInit) {
        ConfigFilePath = configPath;
        if (!File.Exists(configPath)) return;
        string section = "";
        foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim())) {
            if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
            else if (!line.StartsWith("#") && line.Contains('=')) orphaned[new ConfigDefinition(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
        var definition = new ConfigDefinition(section, key);
        lock (entries) {
            if (entries.TryGetValue(definition, out var existing)) {
                if (existing is ConfigEntry<T> same) return same;
                throw new InvalidOperationException("The setting " + definition + " is already bound as " + existing.SettingType.Name + ", not " + typeof(T).Name);
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (orphaned.TryGetValue(definition, out string saved))
                entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), saved) : (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture);
            entries[definition] = entry;
            return entry;
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    internal void OnSettingChanged(SettingChangedEventArgs args) => SettingChanged?.Invoke(this, args);
}
