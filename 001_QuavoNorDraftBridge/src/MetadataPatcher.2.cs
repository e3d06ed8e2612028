using System.Reflection;

namespace QuavoNor.DraftBridge;

public static class MetadataPatcher
{
    public static bool Apply(string json, object metadata)
    {
        var draft = TemplateDocument.ReadPicks(json);
        if (draft is null) return false;
        if (Read(metadata, "title") as string is not string title || title != TemplateDocument.ReadInfo(json).Name)
            throw new FormatException("metadata_title_mismatch");
        var spawns = Elements(Read(Read(metadata, "spawns") ?? throw new FormatException("missing_spawns"), "spawns")
            ?? throw new FormatException("missing_spawns"));
        if (spawns.Length != 2 || !spawns.Select(s => Convert.ToInt32(Read(s, "owner"))).OrderBy(x => x).SequenceEqual(new[] { 1, 2 }))
            throw new FormatException("invalid_player_order");
        var writes = new List<(object Target, MemberInfo Member, object? Old, object? New)>();
        foreach (var player in draft.Players)
        {
            var spawn = spawns.Single(s => Convert.ToInt32(Read(s, "owner")) == player.Owner);
            foreach (var (name, value) in new (string, object?)[] {
                ("factionSid", player.FactionSid ?? ""), ("heroSid", player.HeroSid ?? ""), ("isCityDefined", false), ("isHeroDefined", false)
            })
            {
                var member = Member(spawn.GetType(), name);
                writes.Add((spawn, member, Get(member, spawn), value));
            }
        }
        var applied = 0;
        try
        {
            foreach (var write in writes) { Set(write.Member, write.Target, write.New); applied++; }
        }
        catch
        {
            for (var index = applied - 1; index >= 0; index--) Set(writes[index].Member, writes[index].Target, writes[index].Old);
            throw;
        }
        return true;
    }

    public static object Read(object target, string name) => Get(Member(target.GetType(), name), target);

    private static MemberInfo Member(Type type, string name) => (MemberInfo?)type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public)
        ?? type.GetField(name, BindingFlags.Instance | BindingFlags.Public) ?? throw new MissingMemberException(type.FullName, name);

    private static object? Get(MemberInfo member, object target) => member is PropertyInfo p ? p.GetValue(target) : ((FieldInfo)member).GetValue(target);
    private static void Set(MemberInfo member, object target, object? value) { if (member is PropertyInfo p) p.SetValue(target, value); else ((FieldInfo)member).SetValue(target, value); }

    private static object[] Elements(object array)
    {
        if (array is Array legacy) return legacy.Cast<object>().ToArray();
        var count = Convert.ToInt32(Read(array, "Length")); if (count != 2) throw new FormatException("invalid_player_order");
        var item = array.GetType().GetProperty("Item") ?? throw new MissingMemberException("array.Item"); var parameter = item.GetIndexParameters().Single().ParameterType;
        return Enumerable.Range(0, count).Select(i => item.GetValue(array, new[] { Convert.ChangeType(i, parameter) }) ?? throw new FormatException("missing_spawn")).ToArray();
    }
}
