using System.Text.Json;

namespace QuavoNor.DraftBridge;

public sealed record ManagedTemplateInfo(Draft Draft, string BaseId, string BaseName, string Name, string FileName);

public static class TemplateDocument
{
    public static Draft? ReadPicks(string json) => ReadInfo(json)?.Draft;

    public static ManagedTemplateInfo? ReadInfo(string json)
    {
        if (!json.Contains("\"quavoNor\"", StringComparison.Ordinal)) return null;
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 96 });
        if (!document.RootElement.TryGetProperty("quavoNor", out var marker)) return null;
        if (document.RootElement.GetProperty("name").GetString() == "QuavoNor - Jebus Cross") return null;
        if (marker.GetProperty("marker").GetString() != "quavonor.draftbridge" || marker.GetProperty("schemaVersion").GetInt32() != 1)
            throw new FormatException("invalid_template_marker");
        var draft = JsonSerializer.Deserialize<Draft>(marker.GetProperty("draft"), DraftFormat.Json)
            ?? throw new FormatException("invalid_result");
        DraftFormat.Validate(draft);
        var baseName = marker.GetProperty("baseName").GetString() ?? throw new FormatException("invalid_base_name");
        var baseId = marker.GetProperty("baseId").GetString() ?? throw new FormatException("invalid_base_id");
        if (baseId.Length > 128 || baseId.Contains('/') || baseId.Contains('\\') || !baseId.EndsWith(".rmg.json", StringComparison.Ordinal)) throw new FormatException("invalid_base_id");
        var count = 0;
        if (marker.TryGetProperty("artifactBanCount", out var countElement))
        {
            if (countElement.ValueKind != JsonValueKind.Number || !countElement.TryGetInt32(out count) || count is < 0 or > 512)
                throw new FormatException("invalid_artifact_count");
            var artifacts = JsonSerializer.Deserialize<string[]>(document.RootElement.GetProperty("templateGenerator").GetProperty("conditions").GetProperty("artifactBans"), DraftFormat.Json)
                ?? throw new FormatException("invalid_artifact_list");
            if (ArtifactSelection.Validate(artifacts).Length != count) throw new FormatException("invalid_artifact_count");
            ArtifactSelection.Verify(json, artifacts);
        }
        var name = DraftFormat.TemplateName(baseName, draft.RoomCode, count);
        if (document.RootElement.GetProperty("name").GetString() != name) throw new FormatException("invalid_template_marker");
        return new ManagedTemplateInfo(draft, baseId, baseName, name, name + ".rmg.json");
    }
}
