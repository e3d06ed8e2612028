/*
 * Fetches drafts, player searches, base templates, settings presets, artifact and name catalogs
 * from the league servers, and rejects any reply that fails its checks with an ImportException
 * carrying a short reason code. Every public method goes through Get, which tries each host from
 * PluginEndpoint.Hosts in turn, caps the body size and requires schemaVersion 1. Template builds
 * on the same checks as ByCode and adds a checksum, base-template, artifact-ban and
 * settings-revision comparison. Search walks pages with a "before" cursor that must strictly
 * decrease until the server stops returning one.
 */
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace QuavoNor.DraftBridge;

public sealed class DraftClient(HttpClient http) {
	public async Task<Draft> ByCode(string input, CancellationToken cancellationToken) {
		// The normalized code is used both in the query and in the comparison below, so a reply
		// for any other room is refused.
		var code = DraftFormat.RoomCode(input);
		using var data = await Get("code=" + code, cancellationToken).ConfigureAwait(false);
		var draft = data.RootElement.GetProperty("draft").Deserialize<Draft>(DraftFormat.Json) ?? throw new ImportException("invalid_result");
		DraftFormat.Validate(draft);
		if (draft.RoomCode != code) throw new ImportException("wrong_room");
		return draft;
	}
	public async Task<DownloadedTemplate> Template(string input, CancellationToken cancellationToken, bool useTournamentSettings = false, string baseId = DraftFormat.DefaultBaseId, int settingsPresetId = 1, IReadOnlyCollection<string>? artifactBans = null) {
		var code = DraftFormat.RoomCode(input);
		// Bans are validated once here and reused, so the query and the check on the returned
		// template use the same list.
		var bans = ArtifactSelection.Validate(artifactBans);
		TournamentSettings? preset = null;
		if (useTournamentSettings) {
			if (settingsPresetId <= 0) throw new ImportException("invalid_settings_preset");
			using var data = await Get("preset=" + settingsPresetId, cancellationToken, "/api/template-importer/settings").ConfigureAwait(false);
			preset = data.RootElement.Deserialize<TournamentSettings>(DraftFormat.Json) ?? throw new ImportException("invalid_tournament_settings");
			preset.Validate();
			// A preset without an id is accepted; only a present id that differs from the
			// requested one is refused.
			if (preset.PresetId is { } id && id != settingsPresetId) throw new ImportException("tournament_settings_mismatch");
		}
		// Query parameters are appended conditionally: artifact bans only when there are any, and
		// the preset id with its revision only when tournament settings were loaded.
		using var response = await Get(
			"code=" + code + "&template=1&templateNameFormat=compact&baseTemplate=" + Uri.EscapeDataString(baseId) +
			(bans.Length == 0 ? "" : "&artifactBans=" + Uri.EscapeDataString(JsonSerializer.Serialize(bans))) +
			(preset is null ? "" : "&settingsPreset=" + settingsPresetId + "&tournamentRevision=" + preset.Revision), cancellationToken).ConfigureAwait(false);
		var root = response.RootElement;
		if (root.GetProperty("roomCode").GetString() != code) throw new ImportException("wrong_template");
		var template = root.GetProperty("template").GetString() ?? throw new ImportException("invalid_template");
		// The template text is hashed as UTF-8 with SHA-256, and the hex digest is compared to
		// templateSha256 ignoring case, because ToHexString yields upper case and the server's
		// casing is not fixed here.
		if (!Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(template))).Equals(root.GetProperty("templateSha256").GetString(), StringComparison.OrdinalIgnoreCase)) throw new ImportException("template_checksum_mismatch");
		ArtifactSelection.Verify(template, bans);
		var info = TemplateDocument.ReadInfo(template) ?? throw new ImportException("invalid_template_marker");
		// Both the requested base template and the file name the server reported must match the
		// marker read from the template itself.
		if (info.BaseId != baseId || root.GetProperty("fileName").GetString() != info.FileName) throw new ImportException("wrong_template");
		var draft = info.Draft;
		if (draft.RoomCode != code) throw new ImportException("wrong_room");
		var settings = TournamentSettings.FromTemplate(template);
		// Settings must be embedded exactly when a preset was requested, and then with the same
		// revision and preset id, so an unrequested or stale settings block is refused.
		if ((preset is null) != (settings is null) || preset is not null && (settings?.Revision != preset.Revision || settings?.PresetId != preset.PresetId)) throw new ImportException("tournament_settings_mismatch");
		return new(draft, template);
	}
	public async Task<GeneratorArtifact[]> Artifacts(CancellationToken token) {
		using var data = await Get("", token, "/api/template-generator/artifacts").ConfigureAwait(false);
		var artifacts = data.RootElement.GetProperty("artifacts").Deserialize<GeneratorArtifact[]>(DraftFormat.Json) ?? throw new ImportException("invalid_artifact_catalog");
		// The catalog must hold exactly six artifacts with distinct sids under ordinal comparison.
		if (artifacts.Length != 6 || artifacts.Select(a => a.Sid).Distinct(StringComparer.Ordinal).Count() != artifacts.Length) throw new ImportException("invalid_artifact_catalog");
		foreach (var artifact in artifacts) if (!ArtifactSelection.ValidSid(artifact.Sid) || string.IsNullOrWhiteSpace(artifact.Name) || artifact.Name.Length > 160 ||
			string.IsNullOrWhiteSpace(artifact.NameEn) || artifact.NameEn.Length > 160 || artifact.ImagePath != ArtifactSelection.ImagePath(artifact.Sid)) throw new ImportException("invalid_artifact_catalog");
		return artifacts;
	}
	public async Task<BaseTemplate[]> Bases(CancellationToken token) {
		using var data = await Get("", token, "/api/template-importer/templates").ConfigureAwait(false);
		var templates = data.RootElement.Deserialize<BaseTemplateList>(DraftFormat.Json) ?? throw new ImportException("invalid_template_catalog");
		if (templates.SchemaVersion != 1 || templates.Templates is null || templates.Templates.Length > 200) throw new ImportException("invalid_template_catalog");
		foreach (var template in templates.Templates) {
			// The return value is discarded; the call is made only for its checks on the name,
			// using a fixed sample room code.
			DraftFormat.TemplateName(template.Name, "ABC123");
			// An id must be a bare file name of at most 128 characters ending in ".rmg.json", with
			// no '/' or '\' that could point into another directory.
			if (string.IsNullOrEmpty(template.Id) || template.Id.Length > 128 || template.Id.Contains('/') || template.Id.Contains('\\') ||
				!template.Id.EndsWith(".rmg.json", StringComparison.Ordinal)) throw new ImportException("invalid_template_catalog");
		}
		if (templates.Templates.Select(t => t.Id).Distinct(StringComparer.Ordinal).Count() != templates.Templates.Length) throw new ImportException("invalid_template_catalog");
		return templates.Templates;
	}
	public async Task<SettingsChoice[]> SettingsChoices(CancellationToken token) {
		using var data = await Get("", token, "/api/template-importer/presets").ConfigureAwait(false);
		var choices = data.RootElement.Deserialize<SettingsChoiceList>(DraftFormat.Json) ?? throw new ImportException("invalid_settings_catalog");
		// Preset ids and revisions must be positive, both names non-blank and at most 100
		// characters, and ids unique.
		if (choices.SchemaVersion != 1 || choices.Items is null || choices.Items.Length > 1000 || choices.Items.Any(p => p.Id <= 0 || p.Revision <= 0 || string.IsNullOrWhiteSpace(p.Name) || p.Name.Length > 100 || string.IsNullOrWhiteSpace(p.NameEn) || p.NameEn.Length > 100) || choices.Items.Select(p => p.Id).Distinct().Count() != choices.Items.Length) throw new ImportException("invalid_settings_catalog");
		return choices.Items;
	}
	public async Task<GameDisplayNames> Names(CancellationToken token) {
		using var data = await Get("", token, "/api/template-importer/names").ConfigureAwait(false);
		var names = data.RootElement.Deserialize<GameDisplayNames>(DraftFormat.Json) ?? throw new ImportException("invalid_names_catalog");
		if (names.SchemaVersion != 1 || names.Factions is null || names.Heroes is null || names.Factions.Length > 100 || names.Heroes.Length > 1000) throw new ImportException("invalid_names_catalog");
		return names;
	}
	public Task<SearchItem[]> ByPlayer(string input, CancellationToken cancellationToken) {
		return Search(input, cancellationToken);
	}
	public async Task<SearchItem[]> Search(string input, CancellationToken cancellationToken) {
		input = input.Trim();
		if (input.Length is < 1 or > 200) throw new ImportException("invalid_search_query");
		// Keyed by room code so an item repeated on later pages replaces the earlier copy instead
		// of being listed twice.
		var items = new Dictionary<string, SearchItem>(StringComparer.Ordinal);
		long? before = null;
		// At most 1000 pages are read; reaching the limit ends in too_many_results.
		for (var pageIndex = 0; pageIndex < 1000; pageIndex++) {
			var query = "q=" + Uri.EscapeDataString(input) + (before is null ? "" : "&before=" + before.Value);
			using var data = await Get(query, cancellationToken).ConfigureAwait(false);
			var page = data.RootElement.Deserialize<SearchPage>(DraftFormat.Json) ?? throw new ImportException("invalid_result");
			if (page.SchemaVersion != 1 || page.Items is null) throw new ImportException("invalid_result");
			foreach (var item in page.Items) {
				// A room code must already be in normalized form; one that normalization would
				// change is refused.
				if (DraftFormat.RoomCode(item.RoomCode) != item.RoomCode) throw new ImportException("invalid_result");
				if (item.Draft is not null) DraftFormat.Validate(item.Draft);
				items[item.RoomCode] = item;
			}
			if (page.NextCursor is null) return SearchResults.LatestFirst(items.Values);
			// The cursor must be positive and strictly below the previous one, e.g. 500 then 300
			// continues, while 300 then 300 is refused, so a repeating server cannot loop the
			// search.
			if (page.NextCursor <= 0 || before is not null && page.NextCursor >= before) throw new ImportException("invalid_cursor");
			before = page.NextCursor;
		}
		throw new ImportException("too_many_results");
	}
	/// <summary>
	/// Returns a parsed document that the caller owns and must dispose; the default endpoint is the
	/// draft export.
	/// </summary>
	async Task<JsonDocument> Get(string query, CancellationToken cancellationToken, string endpoint = "/api/bid/game-export") {
		foreach (var host in await PluginEndpoint.Hosts(cancellationToken).ConfigureAwait(false)) {
			try {
				using var response = await http.GetAsync(host + endpoint + (query.Length == 0 ? "" : "?" + query), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
				// Server errors and 404 move on to the next host.
				if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.NotFound) continue;
				// Any other failure status stops at once; 409 and 422 get their own reason codes.
				if (!response.IsSuccessStatusCode) throw new ImportException(response.StatusCode == HttpStatusCode.Conflict ? "settings_revision_changed" : response.StatusCode == HttpStatusCode.UnprocessableEntity ? "unsupported_result" : "request_rejected");
				// The declared length is checked first, but the streaming loop enforces the same 4
				// MiB (4,194,304 bytes) limit, since the header can be absent.
				if (response.Content.Headers.ContentLength > 4_194_304) throw new ImportException("response_too_large");
				await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
				using var buffer = new MemoryStream();
				var chunk = new byte[8192];
				int read;
				while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0) {
					if (buffer.Length + read > 4_194_304) throw new ImportException("response_too_large");
					buffer.Write(chunk, 0, read);
				}
				var data = JsonDocument.Parse(buffer.ToArray(), new JsonDocumentOptions { MaxDepth = 96 });
				// Every endpoint must report schemaVersion 1; the document is disposed here
				// because the caller never receives it.
				if (data.RootElement.GetProperty("schemaVersion").GetInt32() != 1) {
					data.Dispose();
					throw new ImportException("invalid_result");
				}
				return data;
			} catch (HttpRequestException) {
				continue;
			} catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { continue; }
		}
		// Reached only when every host failed or returned a server error or 404.
		throw new ImportException("servers_unavailable");
	}
}
