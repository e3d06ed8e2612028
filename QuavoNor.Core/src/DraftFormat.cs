/*
 * Builds and checks the names and draft results used by managed templates, plus small records for
 * lists of templates, settings choices and display names. TemplateName turns a base name, a room
 * code and an optional artifact ban count into a template title, and RoomCode reduces the room
 * code to one canonical form. Validate checks a Draft's room code, players, factions, heroes and
 * bans, throwing FormatException with a short code. ImportException carries such a code.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Linq;
namespace QuavoNor.DraftBridge;

public sealed record SearchPage(
    int SchemaVersion,
    SearchItem[] Items,
    long? NextCursor);

public static class DraftFormat
{
    public const string DefaultBaseName = "Jebus Cross";
    public const string DefaultBaseId = DefaultBaseName + ".rmg.json";
    public const string Marker = "quavonor.draftbridge";

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        MaxDepth = 96
    };

    /// <summary>
    /// Six uppercase hex characters; RoomCode upper-cases first, so "ab12cd" passes as "AB12CD".
    /// </summary>
    static readonly Regex CodePattern = new("^[A-F0-9]{6}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Maps a faction sid to its hero prefix: an "undead" player's hero must look like
    /// "necro_hero_5".
    /// </summary>
    static readonly Dictionary<string, string> Prefixes = new()
    {
        ["human"] = "human", ["undead"] = "necro", ["unfrozen"] = "unfrozen",
        ["nature"] = "nature", ["demon"] = "demon", ["dungeon"] = "dungeon"
    };

    public static string TemplateName(string baseName, string roomCode, int artifactBanCount = 0)
    {
        // Rejects names over 80 characters or containing control characters or characters Windows
        // forbids in file names, since the name becomes part of a file name.
        if (string.IsNullOrWhiteSpace(baseName) || baseName.Length > 80 || Regex.IsMatch(baseName, "[<>:\"/\\\\|?*\\x00-\\x1f]"))
            throw new FormatException("invalid_base_name");
        if (artifactBanCount < 0 || artifactBanCount > 512)
            throw new FormatException("invalid_artifact_count");

        // For example "Jebus Cross", "ab12cd" and 3 give "QuavoNor - Jebus Cross - AB12CD -
        // artifactsBan-3". A count of zero leaves out the suffix.
        return "QuavoNor - " + baseName + " - " + RoomCode(roomCode) +
               (artifactBanCount > 0 ? " - artifactsBan-" + artifactBanCount.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
    }

    public static string TemplateFileName(string baseName, string roomCode, int artifactBanCount = 0) =>
        TemplateName(baseName, roomCode, artifactBanCount) + ".rmg.json";

    public static string RoomCode(string input)
    {
        input = input.Trim();
        // Links are accepted only over https on the two listed hosts with a path of exactly
        // "bid/<code>"; the last segment is then checked like a bare code.
        if (Uri.TryCreate(input, UriKind.Absolute, out Uri? url))
        {
            if (url.Scheme != "https" || (url.Host != "quavonor.example" && url.Host != "quavonor-online.example"))
                throw new FormatException("invalid_code");
            string[] parts = url.AbsolutePath.Trim('/').Split('/');
            if (parts.Length != 2 || parts[0] != "bid") throw new FormatException("invalid_code");
            input = parts[1];
        }
        input = input.ToUpperInvariant();
        if (!CodePattern.IsMatch(input)) throw new FormatException("invalid_code");
        return input;
    }

    /// <summary>
    /// Hero numbers run from 1 to 18 without leading zeros. Six factions times 18 gives the 108
    /// that Validate allows as the most bans.
    /// </summary>
    public static bool HeroSid(string? sid) => sid != null && Regex.IsMatch(sid,
        "^(human|necro|unfrozen|nature|demon|dungeon)_hero_([1-9]|1[0-8])$",
        RegexOptions.CultureInvariant);

    public static bool IsManagedTemplateName(string? name) => name?.StartsWith("QuavoNor - ", StringComparison.Ordinal) == true;

    public static void Validate(Draft draft, bool mapDraft = false)
    {
        // The room code must already be canonical: a lowercase code normalizes to a different
        // string and fails here.
        if (draft.SchemaVersion != 1 || RoomCode(draft.RoomCode) != draft.RoomCode ||
            draft.Players == null || draft.Players.Length != 2 || draft.HeroBans == null || draft.HeroBans.Length > 108)
            throw new FormatException("invalid_result");
        // Owners must be exactly 1 and 2, in either order.
        if (!draft.Players.Select(p => p.Owner).OrderBy(n => n).SequenceEqual(new[] { 1, 2 }))
            throw new FormatException("invalid_player_order");
        // Outside map drafts the gold moves zero-sum, e.g. +500 and -500.
        if (!mapDraft && draft.Players.Sum(p => p.GoldDelta) != 0) throw new FormatException("invalid_gold");
        foreach (DraftPlayer p in draft.Players)
        {
            if (p.Name == null || p.Name.Length > 100 || Math.Abs(p.GoldDelta) > 2_000_000_000L)
                throw new FormatException("invalid_result");
            if (p.FactionSid != null && !Prefixes.ContainsKey(p.FactionSid))
                throw new FormatException("unknown_faction");
            // A hero needs a faction, and its prefix must match that faction.
            if (p.HeroSid != null && (!HeroSid(p.HeroSid) || p.FactionSid == null || !p.HeroSid.StartsWith(Prefixes[p.FactionSid] + "_hero_", StringComparison.Ordinal)))
                throw new FormatException("hero_faction_mismatch");
            if (p.HeroSid != null && draft.HeroBans.Contains(p.HeroSid, StringComparer.Ordinal))
                throw new FormatException("picked_hero_is_banned");
        }
        // Ban sids are checked only after every player passes, so a player error is reported
        // first.
        if (draft.HeroBans.Any(s => !HeroSid(s))) throw new FormatException("unknown_hero");
    }
}

public sealed class ImportException : Exception
{
    public string Code { get; }
    /// <summary>
    /// The code doubles as the exception message.
    /// </summary>
    public ImportException(string code) : base(code) { Code = code; }
}



public sealed record BaseTemplate(string Id, string Name);
public sealed record BaseTemplateList(int SchemaVersion, BaseTemplate[] Templates);
public sealed record SettingsChoice(int Id, string Name, string NameEn, int Revision);
public sealed record SettingsChoiceList(int SchemaVersion, SettingsChoice[] Items);
public sealed record GameDisplayName(string Sid, string Name, string NameEn);
public sealed record GameDisplayNames(int SchemaVersion, GameDisplayName[] Factions, GameDisplayName[] Heroes) { public static readonly GameDisplayNames Empty = new(1, [], []); }
