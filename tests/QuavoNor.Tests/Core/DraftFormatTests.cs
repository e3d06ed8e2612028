/*
 * Checks how a draft is read and validated, and how room codes and template file names are built.
 * Each draft is read from the JSON sample with the same serializer options DraftFormat uses. The
 * refusal test starts from the valid sample and overwrites one field found by a slash path. It
 * then expects Validate to throw a FormatException whose message is exactly the error code.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Core;

public class DraftFormatTests
{
    static Draft Read(JsonObject draft) => draft.Deserialize<Draft>(DraftFormat.Json)!;

    [Fact]
    public void AcceptsAValidDraft()
    {
        var draft = Read(Samples.Draft());
        DraftFormat.Validate(draft);
        Assert.False(draft.Players[0].IsGoldOnly);
        // A player with null faction and hero and 100 gold counts as gold-only, while the sample's
        // first player does not.
        Assert.True(new DraftPlayer(1, "Aster", null!, null!, 100).IsGoldOnly);
    }

    [Theory]
    [InlineData("players/0/goldDelta", 100, "invalid_gold")]
    [InlineData("players/1/owner", 1, "invalid_player_order")]
    [InlineData("players/0/factionSid", "elves", "unknown_faction")]
    [InlineData("players/0/heroSid", "necro_hero_2", "hero_faction_mismatch")]
    [InlineData("players/0/heroSid", "human_hero_19", "hero_faction_mismatch")]
    [InlineData("heroBans/0", "necro_hero_1", "picked_hero_is_banned")]
    [InlineData("roomCode", "abc123", "invalid_result")]
    public void RefusesABrokenDraft(string path, object value, string code)
    {
        var draft = Samples.Draft();
        var parts = path.Split('/');
        JsonNode node = draft;
        // Walks every segment but the last, using numeric ones as array indexes and the rest as
        // property names, so "players/0/goldDelta" stops on the first player object.
        foreach (var part in parts[..^1]) node = int.TryParse(part, out var i) ? node[i]! : node[part]!;
        // The last segment decides whether an array element is replaced, as for "heroBans/0", or a
        // property is set on the object reached.
        if (int.TryParse(parts[^1], out var index)) node[index] = JsonValue.Create(value); else node[parts[^1]] = JsonValue.Create(value);
        Assert.Equal(code, Assert.Throws<FormatException>(() => DraftFormat.Validate(Read(draft))).Message);
    }

    [Fact]
    public void NamesAndCodes()
    {
        // The input is trimmed, the link's host is accepted and the code is upper-cased, while a
        // link on another host gives invalid_code.
        Assert.Equal("ABC123", DraftFormat.RoomCode(" https://quavonor.example/bid/abc123 "));
        Assert.Equal("invalid_code", Assert.Throws<FormatException>(() => DraftFormat.RoomCode("https://elsewhere.example/bid/ABC123")).Message);
        // The lower-case code "abc123" appears upper-cased in the file name, and the number 2 goes
        // into the artifactsBan suffix.
        Assert.Equal("QuavoNor - Jebus Cross - ABC123 - artifactsBan-2.rmg.json", DraftFormat.TemplateFileName("Jebus Cross", "abc123", 2));
        Assert.True(DraftFormat.IsManagedTemplateName("QuavoNor - Jebus Cross - ABC123"));
        Assert.False(DraftFormat.IsManagedTemplateName("ABC123-MapDraft-Jebus Cross"));
        Assert.False(DraftFormat.IsManagedTemplateName(null));
    }
}
