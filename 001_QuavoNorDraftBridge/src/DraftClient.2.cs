using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuavoNor.DraftBridge;

/// <summary>
/// Reads drafts, templates and catalogs from the plugin endpoints and validates every reply.
/// </summary>
public sealed class DraftClient
{
    private readonly HttpClient http;

    public DraftClient(HttpClient http)
    {
        this.http = http;
    }

    public async Task<Draft> ByCode(string input, CancellationToken cancellationToken)
    {
        var code = DraftFormat.RoomCode(input);
        using var doc = await Get("code=" + code, cancellationToken).ConfigureAwait(false);
        var value = doc.RootElement.GetProperty("draft");
        var draft = JsonSerializer.Deserialize<Draft>(value, DraftFormat.Json)
            ?? throw new ImportException("invalid_result");
        DraftFormat.Validate(draft);
        if (draft.RoomCode != code) throw new ImportException("wrong_room");
        return draft;
    }

    public async Task<DownloadedTemplate> Template(
        string input, CancellationToken cancellationToken,
        bool useTournamentSettings = false,
        string baseId = "Jebus Cross.rmg.json",
        int settingsPresetId = 1,
        IReadOnlyCollection<string>? artifactBans = null)
    {
        var code = DraftFormat.RoomCode(input);
        var bans = ArtifactSelection.Validate(artifactBans);
        TournamentSettings? preset = null;
        if (useTournamentSettings)
        {
            if (settingsPresetId <= 0) throw new ImportException("invalid_settings_preset");
            using var presetDoc = await Get("preset=" + settingsPresetId, cancellationToken, "/api/template-importer/settings").ConfigureAwait(false);
            preset = JsonSerializer.Deserialize<TournamentSettings>(presetDoc.RootElement, DraftFormat.Json)
                ?? throw new ImportException("invalid_tournament_settings");
            preset.Validate();
            if (preset.PresetId is { } id && id != settingsPresetId)
                throw new ImportException("tournament_settings_mismatch");
        }
        using var doc = await Get(
            "code=" + code + "&template=1&baseTemplate=" + Uri.EscapeDataString(baseId) +
            (bans.Length == 0 ? "" :
             "&artifactBans=" + Uri.EscapeDataString(
                 JsonSerializer.Serialize(bans)))
            + (preset is null ? "" :
             "&settingsPreset=" + settingsPresetId + "&tournamentRevision=" + preset.Revision),
            cancellationToken).ConfigureAwait(false);
        var root = doc.RootElement;
        if (root.GetProperty("roomCode").GetString() != code) throw new ImportException("wrong_template");
        var template = root.GetProperty("template").GetString() ?? throw new ImportException("invalid_template");
        var actualHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(template)));
        if (!actualHash.Equals(root.GetProperty("templateSha256").GetString(), StringComparison.OrdinalIgnoreCase))
        {
            throw new ImportException("template_checksum_mismatch");
        }
        ArtifactSelection.Verify(template, bans);
        var marker = TemplateDocument.ReadInfo(template) ?? throw new ImportException("invalid_template_marker");
        if (marker.BaseId != baseId || root.GetProperty("fileName").GetString() != marker.FileName)
            throw new ImportException("wrong_template");
        var draft = marker.Draft;
        if (draft.RoomCode != code) throw new ImportException("wrong_room");
        var actual = TournamentSettings.FromTemplate(template);
        if ((preset is null) != (actual is null) ||
            preset is not null && (actual?.Revision != preset.Revision || actual?.PresetId != preset.PresetId))
            throw new ImportException("tournament_settings_mismatch");
        return new(draft, template);
    }

    public async Task<GeneratorArtifact[]> Artifacts(CancellationToken token)
    {
        using var doc = await Get("", token, "/api/template-generator/artifacts").ConfigureAwait(false);
        var items = JsonSerializer.Deserialize<GeneratorArtifact[]>(
            doc.RootElement.GetProperty("artifacts"), DraftFormat.Json)
            ?? throw new ImportException("invalid_artifact_catalog");
        if (items.Length != 6 ||
            items.Select(a => a.Sid).Distinct(StringComparer.Ordinal).Count() != items.Length)
        {
            throw new ImportException("invalid_artifact_catalog");
        }
        foreach (var artifact in items)
        {
            if (!ArtifactSelection.ValidSid(artifact.Sid) ||
                string.IsNullOrWhiteSpace(artifact.Name) || artifact.Name.Length > 160 ||
                string.IsNullOrWhiteSpace(artifact.NameEn) || artifact.NameEn.Length > 160 ||
                artifact.ImagePath != ArtifactSelection.ImagePath(artifact.Sid))
            {
                throw new ImportException("invalid_artifact_catalog");
            }
        }
        return items;
    }

    public async Task<BaseTemplate[]> Bases(CancellationToken token)
    {
        using var doc = await Get("", token, "/api/template-importer/templates").ConfigureAwait(false);
        var result = JsonSerializer.Deserialize<BaseTemplateList>(doc.RootElement, DraftFormat.Json)
            ?? throw new ImportException("invalid_template_catalog");
        if (result.SchemaVersion != 1 || result.Templates is null || result.Templates.Length > 200)
            throw new ImportException("invalid_template_catalog");
        foreach (var template in result.Templates)
        {
            DraftFormat.TemplateName(template.Name, "ABC123", 0);
            if (string.IsNullOrEmpty(template.Id) || template.Id.Length > 128 ||
                template.Id.Contains('/') || template.Id.Contains('\\') ||
                !template.Id.EndsWith(".rmg.json", StringComparison.Ordinal))
            {
                throw new ImportException("invalid_template_catalog");
            }
        }
        if (result.Templates.Select(t => t.Id).Distinct(StringComparer.Ordinal).Count() !=
            result.Templates.Length)
            throw new ImportException("invalid_template_catalog");
        return result.Templates;
    }

    public async Task<SettingsChoice[]> SettingsChoices(CancellationToken token)
    {
        using var doc = await Get("", token, "/api/template-importer/presets").ConfigureAwait(false);
        var result = JsonSerializer.Deserialize<SettingsChoiceList>(doc.RootElement, DraftFormat.Json)
            ?? throw new ImportException("invalid_settings_catalog");
        if (result.SchemaVersion != 1 || result.Items is null || result.Items.Length > 1000 ||
            result.Items.Any(p => p.Id <= 0 || p.Revision <= 0 ||
                string.IsNullOrWhiteSpace(p.Name) || p.Name.Length > 100 ||
                string.IsNullOrWhiteSpace(p.NameEn) || p.NameEn.Length > 100) ||
            result.Items.Select(p => p.Id).Distinct().Count() != result.Items.Length)
            throw new ImportException("invalid_settings_catalog");
        return result.Items;
    }

    public async Task<GameDisplayNames> Names(CancellationToken token)
    {
        using var doc = await Get("", token, "/api/template-importer/names").ConfigureAwait(false);
        var result = JsonSerializer.Deserialize<GameDisplayNames>(doc.RootElement, DraftFormat.Json)
            ?? throw new ImportException("invalid_names_catalog");
        if (result.SchemaVersion != 1 || result.Factions is null || result.Heroes is null ||
            result.Factions.Length > 100 || result.Heroes.Length > 1000)
            throw new ImportException("invalid_names_catalog");
        return result;
    }

    public Task<SearchItem[]> ByPlayer(string input, CancellationToken cancellationToken) =>
        Search(input, cancellationToken);

    public async Task<SearchItem[]> Search(string input, CancellationToken cancellationToken)
    {
        input = input.Trim();
        if (input.Length is < 1 or > 200) throw new ImportException("invalid_search_query");
        var items = new Dictionary<string, SearchItem>(StringComparer.Ordinal);
        long? before = null;
        for (var pageIndex = 0; pageIndex < 1000; pageIndex++)
        {
            using var doc = await Get(
                "q=" + Uri.EscapeDataString(input) + (before is null ? "" : "&before=" + before),
                cancellationToken).ConfigureAwait(false);
            var page = JsonSerializer.Deserialize<SearchPage>(doc.RootElement, DraftFormat.Json)
                ?? throw new ImportException("invalid_result");
            if (page.SchemaVersion != 1 || page.Items is null)
                throw new ImportException("invalid_result");
            foreach (var item in page.Items)
            {
                if (DraftFormat.RoomCode(item.RoomCode) != item.RoomCode)
                    throw new ImportException("invalid_result");
                if (item.Draft is not null) DraftFormat.Validate(item.Draft);
                items[item.RoomCode] = item;
            }
            if (page.NextCursor is null) return SearchResults.LatestFirst(items.Values);
            if (page.NextCursor <= 0 || before is not null && page.NextCursor >= before)
                throw new ImportException("invalid_cursor");
            before = page.NextCursor;
        }
        throw new ImportException("too_many_results");
    }

    private async Task<JsonDocument> Get(
        string query, CancellationToken cancellationToken,
        string endpoint = "/api/bid/game-export")
    {
        const int limit = 4 * 1024 * 1024;
        foreach (var origin in await PluginEndpoint.Hosts(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                using var response = await http.GetAsync(
                    origin + endpoint + (query.Length == 0 ? "" : "?" + query),
                    HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                if ((int)response.StatusCode >= 500 || response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    continue;
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                        throw new ImportException("settings_revision_changed");
                    if (response.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
                        throw new ImportException("unsupported_result");
                    throw new ImportException("request_rejected");
                }
                if (response.Content.Headers.ContentLength > limit) throw new ImportException("response_too_large");
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                using var buffer = new MemoryStream();
                var chunk = new byte[8192];
                for (int count; (count = await stream.ReadAsync(chunk.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0;)
                {
                    if (buffer.Length + count > limit) throw new ImportException("response_too_large");
                    buffer.Write(chunk, 0, count);
                }
                var doc = JsonDocument.Parse(buffer.ToArray(), new JsonDocumentOptions { MaxDepth = 96 });
                if (doc.RootElement.GetProperty("schemaVersion").GetInt32() != 1)
                {
                    doc.Dispose();
                    throw new ImportException("invalid_result");
                }
                return doc;
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { }
        }
        throw new ImportException("servers_unavailable");
    }
}
