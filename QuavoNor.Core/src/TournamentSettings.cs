/*
 * Reads the optional "quavoNor.tournamentSettings" object from a template, checks each game and
 * timer entry against a field catalog embedded in the assembly, and writes the values onto a
 * start-info object through reflection. FromTemplate parses and validates. Apply then plans every
 * change with its prior value, sets them in order and reads each back. If any step throws, it
 * restores the members already set, in reverse order, and rethrows.
 */
using System.Reflection;
using System.Text.Json;

namespace QuavoNor.DraftBridge;

public sealed record TournamentSettings(
    int SchemaVersion,
    int Revision,
    Dictionary<string, JsonElement> Game,
    Dictionary<string, JsonElement> Timers,
    int? PresetId = null)
{
    sealed record Field(string Scope, string Key, string Kind, int Min, int Max, int[]? Values = null);
    /// <summary>
    /// The catalog is loaded once, when the type is first initialized, and is shared by every
    /// Validate call.
    /// </summary>
    static readonly Field[] Fields = Load();

    static Field[] Load()
    {
        using var stream = typeof(TournamentSettings).Assembly.GetManifestResourceStream("room-settings-fields.json")!;
        return JsonSerializer.Deserialize<Field[]>(stream, DraftFormat.Json) ?? throw new FormatException("settings_catalog_missing");
    }

    public void Validate()
    {
        // A null PresetId passes. Only an explicit value of zero or less is rejected.
        if (PresetId is <= 0 || SchemaVersion != 1 || Revision <= 0 || Game == null || Timers == null) throw new FormatException("invalid_tournament_settings");
        foreach (var (scope, values) in new[] { ("game", Game), ("timers", Timers) })
        foreach (var value in values)
        {
            // Keys are matched case-sensitively within their own scope. SingleOrDefault also
            // throws if the catalog holds two entries with the same scope and key.
            var field = Fields.SingleOrDefault(f => f.Scope == scope && f.Key == value.Key) ?? throw new FormatException("unknown_tournament_setting");
            if (field.Kind == "bool")
            {
                if (value.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    throw new FormatException("invalid_setting_value");
            }
            else if (!value.Value.TryGetInt32(out var number) || number < field.Min || number > field.Max || field.Values is not null && !field.Values.Contains(number))
            {
                throw new FormatException("invalid_setting_value");
            }
        }
    }

    public static TournamentSettings? FromTemplate(string json)
    {
        if (TemplateDocument.ReadPicks(json) is null) return null;
        using var document = JsonDocument.Parse(json);
        // GetProperty throws if "quavoNor" is absent, but a missing "tournamentSettings" just
        // yields null.
        if (!document.RootElement.GetProperty("quavoNor").TryGetProperty("tournamentSettings", out var element)) return null;
        var settings = JsonSerializer.Deserialize<TournamentSettings>(element, DraftFormat.Json)
            ?? throw new FormatException("invalid_tournament_settings");
        settings.Validate();
        return settings;
    }
}

public static class TournamentSettingsPatcher
{
    public static bool Apply(string json, object startInfo)
    {
        var settings = TournamentSettings.FromTemplate(json);
        if (settings is null) return false;
        var changes = new List<(object Target, MemberInfo Member, object? Before, object? After)>();
        Plan(startInfo, settings.Game, changes);
        // The timer target is only looked up when timer settings exist, so a missing
        // SideTimerSettings matters only then.
        if (settings.Timers.Count > 0)
            Plan(MetadataPatcher.Read(startInfo, "SideTimerSettings") ?? throw new FormatException("missing_timer_settings"),
                settings.Timers, changes);
        // Counts the members actually set, so the rollback undoes only those.
        var applied = 0;
        try
        {
            foreach (var change in changes) { Set(change.Target, change.Member, change.After); applied++; }
            // Readback uses boxed Equals, which catches setters that coerce or ignore the assigned
            // value.
            foreach (var change in changes)
            {
                var current = change.Member is PropertyInfo p ? p.GetValue(change.Target) : ((FieldInfo)change.Member).GetValue(change.Target);
                if (!Equals(current, change.After)) throw new InvalidOperationException("setting_readback_mismatch");
            }
        }
        catch
        {
            for (var index = applied - 1; index >= 0; index--) Set(changes[index].Target, changes[index].Member, changes[index].Before);
            throw;
        }
        // Returns true whenever any setting was planned, even if its value was unchanged.
        return changes.Count > 0;
    }

    /// <summary>
    /// Every Before value is captured here, before anything is set. Properties are preferred over
    /// fields of the same name.
    /// </summary>
    static void Plan(object target, Dictionary<string, JsonElement> values,
        List<(object Target, MemberInfo Member, object? Before, object? After)> plan)
    {
        foreach (var setting in values)
        {
            var type = target.GetType();
            var member = (MemberInfo?)type.GetProperty(setting.Key, BindingFlags.Public | BindingFlags.Instance)
                ?? type.GetField(setting.Key, BindingFlags.Public | BindingFlags.Instance)
                ?? throw new MissingMemberException(type.FullName, setting.Key);
            object after = setting.Value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? setting.Value.GetBoolean()
                : setting.Value.GetInt32();
            var memberType = member is PropertyInfo p0 ? p0.PropertyType : ((FieldInfo)member).FieldType;
            // An integer becomes the enum value with that underlying number, e.g. 2 maps to
            // whichever member has value 2, without checking that it is defined.
            if (memberType.IsEnum && after is int code) after = Enum.ToObject(memberType, code);
            // The match must be exact, so a long or int? member rejects an Int32 value.
            if (memberType != after.GetType()) throw new FormatException("setting_type_mismatch");
            var before = member is PropertyInfo p ? p.GetValue(target) : ((FieldInfo)member).GetValue(target);
            plan.Add((target, member, before, after));
        }
    }

    static void Set(object target, MemberInfo member, object? value)
    {
        if (member is PropertyInfo p) p.SetValue(target, value); else ((FieldInfo)member).SetValue(target, value);
    }
}
