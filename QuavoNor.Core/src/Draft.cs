/*
 * Checks artifact ban lists against template JSON, checks avatar image bytes for allowed size and
 * dimensions, and defines the draft, downloaded-template and search-result records. `Validate`
 * normalises a requested list. `Verify` then checks that list against the
 * `templateGenerator.conditions.artifactBans` and `globalBans.items` arrays of a JSON document.
 * Every rejection becomes an `ImportException` with a short code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavoNor.DraftBridge;

public sealed record GeneratorArtifact(string Sid, string Name, string NameEn, string ImagePath);

public static class ArtifactSelection
{
    /// <summary>
    /// A sid is 1 to 128 ASCII letters, digits or underscores; null fails.
    /// </summary>
    public static bool ValidSid(string? sid) => sid is not null && System.Text.RegularExpressions.Regex.IsMatch(sid, "^[A-Za-z0-9_]{1,128}$");
    public static string ImagePath(string sid) => "/system/game_info/db/artifacts/" + sid + ".webp";
    public static string[] Validate(IReadOnlyCollection<string>? input)
    {
        if (input is null) return Array.Empty<string>();
        // The 512 limit is checked before duplicates are removed, so repeated sids count toward
        // it.
        if (input.Count > 512 || input.Any(sid => !ValidSid(sid))) throw new ImportException("invalid_artifact_list");
        return input.Distinct(StringComparer.Ordinal).ToArray();
    }
    public static void Verify(string json, string[] requested)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            // An empty request passes when the `artifactBans` path is absent; once the path exists
            // it must match.
            if (requested.Length == 0 && (!root.TryGetProperty("templateGenerator", out var generator) || !generator.TryGetProperty("conditions", out var conditions) || !conditions.TryGetProperty("artifactBans", out _))) return;
            var element = root.GetProperty("templateGenerator").GetProperty("conditions").GetProperty("artifactBans");
            if (element.ValueKind != System.Text.Json.JsonValueKind.Array) throw new ImportException("artifact_bans_mismatch");
            var actual = element.EnumerateArray().Select(s => s.GetString()!).ToArray();
            // The comparison is by set, so order and duplicates are ignored: requested [a,b]
            // matches actual [b,a,a].
            if (!new HashSet<string>(requested, StringComparer.Ordinal).SetEquals(actual)) throw new ImportException("artifact_bans_mismatch");
            if (requested.Length == 0) return;
            // `globalBans.items` is only required when the request is non-empty, and each
            // requested sid must appear there.
            var global = root.GetProperty("globalBans").GetProperty("items");
            if (global.ValueKind != System.Text.Json.JsonValueKind.Array) throw new ImportException("artifact_bans_mismatch");
            var banned = global.EnumerateArray().Select(s => s.GetString()!).ToHashSet(StringComparer.Ordinal);
            if (requested.Any(sid => !banned.Contains(sid))) throw new ImportException("artifact_bans_mismatch");
        }
        catch (KeyNotFoundException) { throw new ImportException("artifact_bans_mismatch"); }
        catch (InvalidOperationException) { throw new ImportException("artifact_bans_mismatch"); }
    }
}

public static class AvatarImage
{
    public static bool Safe(byte[] b)
    {
        bool Size(int w, int h) => w > 0 && h > 0 && w <= 2048 && h <= 2048;
        // Anything under 24 bytes or over 1 MiB is rejected before header bytes are read.
        if (b.Length < 24 || b.Length > 1048576) return false;
        // Width and height are big-endian 32-bit values at offsets 16 and 20; negative values fail
        // `Size`.
        if (b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71 && b[12] == 73 && b[13] == 72 && b[14] == 68 && b[15] == 82)
            return Size(System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16, 4)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20, 4)));
        if (b[0] != 255 || b[1] != 216) return false;
        var i = 2;
        // Walks marker segments: byte 255, optional fill bytes of 255, then a marker code.
        while (i + 4 < b.Length)
        {
            if (b[i++] != 255) return false;
            while (i < b.Length && b[i] == 255)
                i++;
            if (i >= b.Length)
                return false;
            var m = b[i++];
            // Reaching either of these markers before a frame header rejects the image.
            if (m == 217 || m == 218)
                return false;
            if (m == 1 || (m >= 208 && m <= 215)) continue;
            if (i + 1 >= b.Length)
                return false;
            // The length includes its own two bytes, so `i + length` is the next marker.
            var length = b[i] << 8 | b[i + 1];
            if (length < 2 || i + length > b.Length)
                return false;
            if (m is 192 or 193 or 194 or 195 or 197 or 198 or 199 or 201 or 202 or 203 or 205 or 206 or 207)
                return length >= 7 && Size(b[i + 5] << 8 | b[i + 6], b[i + 3] << 8 | b[i + 4]);
            i += length;
        }
        return false;
    }
}

public sealed record DraftPlayer(int Owner, string Name, string FactionSid, string HeroSid, int GoldDelta)
{ public bool IsGoldOnly => string.IsNullOrEmpty(FactionSid) && string.IsNullOrEmpty(HeroSid); }

public sealed record Draft(
    int SchemaVersion,
    string RoomCode,
    string UpdatedAt,
    DraftPlayer[] Players,
    string[] HeroBans);

public sealed record DownloadedTemplate(Draft Draft, string Json);

public sealed record SearchItem(
    string RoomCode,
    string Player1,
    string Player2,
    string UpdatedAt,
    Draft? Draft,
    string? Error);
