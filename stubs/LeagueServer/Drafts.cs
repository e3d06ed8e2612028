// Stands in for the league server's draft export (/api/bid/game-export) and template catalogs (/api/template-importer, /api/template-generator).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LeagueServer;

static class Drafts {
	public static void Map(WebApplication app) {
		app.MapGet("/api/template-importer/templates", () => Store.Serve("catalog", "templates.json"));
		app.MapGet("/api/template-importer/presets", () => Store.Serve("catalog", "presets.json"));
		app.MapGet("/api/template-importer/names", () => Store.Serve("catalog", "names.json"));
		app.MapGet("/api/template-importer/settings", (int? preset) => preset is null ? Store.E(400, "invalid_settings_preset") : Store.Serve("catalog", "settings", preset + ".json"));
		app.MapGet("/api/template-generator/artifacts", () => Store.Serve("catalog", "artifacts.json"));
		app.MapGet("/api/bid/game-export", (HttpRequest r) => { lock (Store.Gate) return Export(r.Query); });
	}
	public static JsonObject? Settings(int preset) => Store.Read("catalog", "settings", preset + ".json") as JsonObject;
	static string Player(JsonObject draft, int owner) => (string?)draft["players"]!.AsArray().FirstOrDefault(p => (int?)p?["owner"] == owner)?["name"] ?? "";
	static IResult Export(IQueryCollection q) {
		// The cursor of a draft is its 1-based place among all drafts ordered oldest first, so it is unique and stays put when newer drafts arrive.
		var drafts = Store.All("drafts").OrderBy(d => (string?)d["updatedAt"], StringComparer.Ordinal).ThenBy(d => (string?)d["roomCode"], StringComparer.Ordinal).ToArray();
		if (q["code"].FirstOrDefault() is not { } code) {
			var text = (q["q"].FirstOrDefault() ?? "").Trim();
			if (text.Length is < 1 or > 200) return Store.E(400, "invalid_search_query");
			// A room link (…/bid/<CODE>) searches its code.
			if (Regex.Match(text, "/bid/([A-Fa-f0-9]{6})(?![A-Fa-f0-9])") is { Success: true } link) text = link.Groups[1].Value;
			var before = long.TryParse(q["before"], out var b) ? b : long.MaxValue;
			var hits = drafts.Select((d, i) => (Draft: d, Cursor: i + 1L)).Where(x => x.Cursor < before && (((string?)x.Draft["roomCode"] ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)
				|| x.Draft["players"]!.AsArray().Any(p => ((string?)p?["name"] ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)))).Reverse().ToArray();
			var page = hits.Take(Store.PageSize).ToArray();
			return Store.J(new JsonObject {
				["schemaVersion"] = 1,
				["items"] = new JsonArray(page.Select(x => (JsonNode)new JsonObject { ["roomCode"] = x.Draft["roomCode"]!.DeepClone(), ["player1"] = Player(x.Draft, 1), ["player2"] = Player(x.Draft, 2),
					["updatedAt"] = x.Draft["updatedAt"]!.DeepClone(), ["draft"] = x.Draft.DeepClone() }).ToArray()),
				["nextCursor"] = hits.Length > page.Length ? page[^1].Cursor : null });
		}
		var draft = drafts.FirstOrDefault(d => (string?)d["roomCode"] == code.Trim().ToUpperInvariant());
		if (draft is null) return Store.E(404, "not_found");
		if (q["template"] != "1") return Store.J(new JsonObject { ["schemaVersion"] = 1, ["draft"] = draft.DeepClone() });
		string[] bans;
		try { bans = (JsonSerializer.Deserialize<string[]>(q["artifactBans"].FirstOrDefault() ?? "[]") ?? []).Distinct(StringComparer.Ordinal).ToArray(); }
		catch (JsonException) { return Store.E(400, "invalid_artifact_list"); }
		JsonObject? settings = null;
		if (q["settingsPreset"].FirstOrDefault() is { } preset) {
			settings = int.TryParse(preset, out var id) ? Settings(id) : null;
			if (settings is null) return Store.E(422, "invalid_settings_preset");
			if (q["tournamentRevision"] != settings["revision"]?.ToJsonString()) return Store.E(409, "settings_revision_changed");
			settings["presetId"] = id;
		}
		return Template(draft, q["baseTemplate"].FirstOrDefault() ?? "Jebus Cross.rmg.json", bans, settings, false);
	}
	/// <summary>
	/// Builds a template from templates/{baseId}: sets name, the artifact bans (conditions list and global ban items), and the
	/// quavoNor marker with the draft, base and settings; replies with the text, its lowercase SHA-256 of the UTF-8 bytes and its file name.
	/// </summary>
	public static IResult Template(JsonObject draft, string baseId, string[] bans, JsonObject? settings, bool mapDraft) {
		if (baseId.Contains('/') || baseId.Contains('\\') || !baseId.EndsWith(".rmg.json", StringComparison.Ordinal) || Store.Read("templates", baseId) is not JsonObject template)
			return Store.E(422, "base_template_not_found");
		var baseName = (string?)Store.Read("catalog", "templates.json")?["templates"]?.AsArray().FirstOrDefault(t => (string?)t?["id"] == baseId)?["name"] ?? baseId[..^".rmg.json".Length];
		var code = (string)draft["roomCode"]!;
		var name = mapDraft ? $"{code}-MapDraft-{baseName}" : $"QuavoNor - {baseName} - {code}" + (bans.Length > 0 ? $" - artifactsBan-{bans.Length}" : "");
		template["name"] = name;
		if (bans.Length > 0) {
			Store.Child(Store.Child(template, "templateGenerator"), "conditions")["artifactBans"] = new JsonArray(bans.Select(b => (JsonNode)b).ToArray());
			var global = Store.Child(template, "globalBans");
			var items = global["items"] as JsonArray ?? new JsonArray();
			foreach (var ban in bans) if (!items.Any(i => (string?)i == ban)) items.Add(ban);
			global["items"] = items;
		} else if (template["templateGenerator"]?["conditions"] is JsonObject conditions && conditions.ContainsKey("artifactBans")) conditions["artifactBans"] = new JsonArray();
		var marker = new JsonObject { ["marker"] = mapDraft ? "quavonor.mapdraft" : "quavonor.draftbridge", ["schemaVersion"] = 1, ["draft"] = draft.DeepClone(), ["baseName"] = baseName, ["baseId"] = baseId };
		if (bans.Length > 0) marker["artifactBanCount"] = bans.Length;
		if (settings is not null) marker["tournamentSettings"] = settings.DeepClone();
		template["quavoNor"] = marker;
		var text = template.ToJsonString(Store.Indented);
		return Store.J(new JsonObject { ["schemaVersion"] = 1, ["roomCode"] = code, ["template"] = text,
			["templateSha256"] = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))), ["fileName"] = name + ".rmg.json" });
	}
}
