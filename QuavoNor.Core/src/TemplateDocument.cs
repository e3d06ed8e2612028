/*
 * Reads map template JSON and, when it carries an quavoNor marker, checks it and returns the
 * embedded draft with base id, base name, template name and file name. It returns null for
 * unmarked templates and for the one named "QuavoNor - Jebus Cross", and throws
 * FormatException when a marker fails a check.
 */
using System.Globalization;
using System.Text.Json;

namespace QuavoNor.DraftBridge;

public sealed record ManagedTemplateInfo(
	Draft Draft,
	string BaseId,
	string BaseName,
	string Name,
	string FileName);

public static class TemplateDocument {
	public static Draft? ReadPicks(string json) => ReadInfo(json)?.Draft;

	public static ManagedTemplateInfo? ReadInfo(string json) {
		// A cheap substring test skips parsing for most templates that have no marker.
		if (!json.Contains("\"quavoNor\"", StringComparison.Ordinal)) return null;
		using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 96 });
		if (!document.RootElement.TryGetProperty("quavoNor", out var marker)) return null;
		if (document.RootElement.GetProperty("name").GetString() == "QuavoNor - Jebus Cross") return null;
		var mapDraft = marker.GetProperty("marker").GetString() == "quavonor.mapdraft";
		// Since && binds tighter than ||, this throws when the marker is neither known value or
		// when schemaVersion is not 1.
		if (!mapDraft && marker.GetProperty("marker").GetString() != DraftFormat.Marker || marker.GetProperty("schemaVersion").GetInt32() != 1) throw new FormatException("invalid_template_marker");
		var draft = JsonSerializer.Deserialize<Draft>(marker.GetProperty("draft"), DraftFormat.Json) ?? throw new FormatException("invalid_result");
		DraftFormat.Validate(draft, mapDraft);
		var baseName = marker.GetProperty("baseName").GetString() ?? throw new FormatException("invalid_base_name");
		var baseId = marker.GetProperty("baseId").GetString() ?? throw new FormatException("invalid_base_id");
		// The base id must be a bare file name no longer than 128 characters that ends in
		// .rmg.json.
		if (baseId.Length > 128 || baseId.Contains('/') || baseId.Contains('\\') || !baseId.EndsWith(".rmg.json", StringComparison.Ordinal)) throw new FormatException("invalid_base_id");
		var artifactCount = 0;
		if (marker.TryGetProperty("artifactBanCount", out var countElement)) {
			// The count is optional but must be a number from 0 to 512. It has to equal the number
			// of entries that validate in the artifactBans list.
			if (countElement.ValueKind != JsonValueKind.Number || !countElement.TryGetInt32(out artifactCount) || artifactCount is < 0 or > 512) throw new FormatException("invalid_artifact_count");
			var artifacts = JsonSerializer.Deserialize<string[]>(document.RootElement.GetProperty("templateGenerator").GetProperty("conditions").GetProperty("artifactBans"), DraftFormat.Json) ?? throw new FormatException("invalid_artifact_list");
			if (ArtifactSelection.Validate(artifacts).Length != artifactCount) throw new FormatException("invalid_artifact_count");
			ArtifactSelection.Verify(json, artifacts);
		}
		var expected = DraftFormat.TemplateName(baseName, draft.RoomCode, artifactCount);
		if (mapDraft) expected = $"{draft.RoomCode}-MapDraft-{baseName}";
		var actual = document.RootElement.GetProperty("name").GetString();
		// Non-map drafts also accept this older form, e.g. base "X", room "R12", count 3 gives
		// "QuavoNor - X - R12 - artifactsBan-3".
		var legacyActual = "QuavoNor - " + baseName + " - " + draft.RoomCode + (artifactCount == 0 ? "" : " - artifactsBan-" + artifactCount.ToString(CultureInfo.InvariantCulture));
		if (actual != expected && (mapDraft || actual != legacyActual)) throw new FormatException("invalid_template_marker");
		// The name in the document is kept as given, and the file name adds .rmg.json to it.
		expected = actual;
		return new(draft, baseId, baseName, expected, expected + ".rmg.json");
	}
}
