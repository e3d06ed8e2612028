// Stands in for BepInEx.Configuration: a .cfg file ([Section], "Key = value", # comments) whose keys are bound to typed entries.
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

/// <summary>
/// BepInEx rejects sections and keys holding characters such as '=' or brackets; this record takes
/// any strings.
/// </summary>
public sealed record ConfigDefinition(string Section, string Key);

/// <summary>
/// No tags parameter, unlike BepInEx's ConfigDescription.
/// </summary>
public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    public string Description { get; }
    public AcceptableValueBase? AcceptableValues { get; }
}

/// <summary>
/// Lacks BepInEx's IsValid and ValueType members.
/// </summary>
public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
{
    /// <summary>
    /// Accepts an empty list, where BepInEx throws; Clamp then fails for any value.
    /// </summary>
    public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;
    public T[] AcceptableValues { get; }
    public override object Clamp(object value) => value is T v && AcceptableValues.Contains(v) ? v : AcceptableValues[0];
    public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object? defaultValue, ConfigDescription? description)
    { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description; }
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public Type SettingType { get; }
    public object? DefaultValue { get; }
    public ConfigDescription? Description { get; }
    public abstract object? BoxedValue { get; set; }
    internal string Serialized() => ConfigFile.Write(BoxedValue, SettingType);
    /// <summary>
    /// Text that does not parse is dropped silently and the old value stays; BepInEx also logs a
    /// warning.
    /// </summary>
    internal void SetSerialized(string text) { try { BoxedValue = ConfigFile.Read(text, SettingType); } catch (Exception e) when (e is FormatException or ArgumentException or OverflowException) { } }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T value;
    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription? description)
        : base(file, definition, typeof(T), defaultValue, description) => value = Clamp(defaultValue);
    public T Value
    {
        get => value;
        // No SettingChanged event is raised, unlike BepInEx.
        set { value = Clamp(value); if (Equals(this.value, value)) return; this.value = value; if (ConfigFile.SaveOnConfigSet) ConfigFile.Save(); }
    }
    public override object? BoxedValue { get => Value; set => Value = (T)value!; }
    T Clamp(T v) => Description?.AcceptableValues is { } a ? (T)a.Clamp(v!) : v;
}

/// <summary>
/// Unlike BepInEx's ConfigFile, this has no dictionary interface and no SettingChanged or
/// ConfigReloaded events.
/// </summary>
public class ConfigFile
{
    static ConfigFile? core;
    /// <summary>BepInEx/config/BepInEx.cfg, created on first use for the game folder Paths points at.</summary>
    public static ConfigFile CoreConfig => core ??= new ConfigFile(Paths.BepInExConfigPath, true);
    internal static void ResetCoreConfig() => core = null;

    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    readonly Dictionary<ConfigDefinition, string> orphans = new();
    readonly object gate = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }
    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
    /// <summary>
    /// BepInEx throws for a type its converters lack; here any T binds, written by ToString and
    /// read by Convert.ChangeType.
    /// </summary>
    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription? configDescription = null)
    {
        lock (gate)
        {
            if (entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (orphans.Remove(configDefinition, out var text)) entry.SetSerialized(text);
        }
        if (SaveOnConfigSet) Save();
        return (ConfigEntry<T>)entries[configDefinition];
    }

    /// <summary>Reads the file again: bound entries take its values, unknown keys are kept as they are and written back on Save.</summary>
    public void Reload()
    {
        lock (gate)
        {
            orphans.Clear();
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
                var split = line.Split('=', 2);
                if (split.Length != 2) continue;
                var definition = new ConfigDefinition(section, split[0].Trim());
                if (entries.TryGetValue(definition, out var entry)) entry.SetSerialized(split[1].Trim());
                else orphans[definition] = split[1].Trim();
            }
        }
    }

    public void Save()
    {
        lock (gate)
        {
            var text = new StringBuilder();
            foreach (var section in entries.Keys.Concat(orphans.Keys).GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var definition in section)
                {
                    if (entries.TryGetValue(definition, out var entry))
                    {
                        if (!string.IsNullOrEmpty(entry.Description?.Description)) text.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n').Append("# Default value: ").Append(Write(entry.DefaultValue, entry.SettingType)).Append('\n');
                        if (entry.Description?.AcceptableValues is { } values) text.Append(values.ToDescriptionString()).Append('\n');
                        text.Append(definition.Key).Append(" = ").Append(entry.Serialized()).Append("\n\n");
                    }
                    else text.Append(definition.Key).Append(" = ").Append(orphans[definition]).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }
    }

    internal static string Write(object? value, Type type) => value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
        IFormattable f when !type.IsEnum => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()!
    };
    internal static object Read(string text, Type type) =>
        type == typeof(string) ? System.Text.RegularExpressions.Regex.Replace(text, @"\\(.)", m => m.Groups[1].Value switch { "n" => "\n", "r" => "\r", "t" => "\t", var c => c })
        : type == typeof(bool) ? bool.Parse(text)
        : type.IsEnum ? Enum.Parse(type, text, true)
        : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
}
