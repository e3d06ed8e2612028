/*
 * Builds sample JSON for the tests: a two-player draft and a template that holds it inside a
 * quavoNor marker object. Optional parameters let tests change gold, hero, marker, name, draft,
 * settings and schema version.
 */
using System.Text.Json.Nodes;

namespace QuavoNor.Tests.Core;

/// <summary>Drafts and marked templates as the league server sends them.</summary>
static class Samples
{
    /// <summary>
    /// The default gold deltas of +250 and -250 add to zero, owners are 1 then 2, and the banned
    /// hero is neither pick.
    /// </summary>
    public static JsonObject Draft(int gold1 = 250, int gold2 = -250, string hero1 = "human_hero_2") => new()
    {
        ["schemaVersion"] = 1, ["roomCode"] = "ABC123", ["updatedAt"] = "2025-01-10T18:00:00Z", ["heroBans"] = new JsonArray("dungeon_hero_3"),
        ["players"] = new JsonArray(
            new JsonObject { ["owner"] = 1, ["name"] = "Aster", ["factionSid"] = "human", ["heroSid"] = hero1, ["goldDelta"] = gold1 },
            new JsonObject { ["owner"] = 2, ["name"] = "Borin", ["factionSid"] = "undead", ["heroSid"] = "necro_hero_1", ["goldDelta"] = gold2 })
    };

    public static string Template(string marker = "quavonor.draftbridge", string name = "QuavoNor - Jebus Cross - ABC123", JsonObject? draft = null,
        JsonObject? settings = null, int schemaVersion = 1)
    {
        // A fresh Draft() is built for each call because a System.Text.Json node can belong to
        // only one parent.
        var quavoNor = new JsonObject { ["marker"] = marker, ["schemaVersion"] = schemaVersion, ["draft"] = draft ?? Draft(), ["baseName"] = "Jebus Cross", ["baseId"] = "Jebus Cross.rmg.json" };
        // tournamentSettings is added only when settings are given, so the default template
        // carries none.
        if (settings is not null) quavoNor["tournamentSettings"] = settings;
        return new JsonObject { ["name"] = name, ["quavoNor"] = quavoNor }.ToJsonString();
    }

    /// <summary>Tournament settings in the marker; keys must be listed in room-settings-fields.json.</summary>
    public static JsonObject Settings(JsonObject game, JsonObject timers) =>
        new() { ["schemaVersion"] = 1, ["revision"] = 2, ["presetId"] = 1, ["game"] = game, ["timers"] = timers };
}
