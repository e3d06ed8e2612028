using System.Text.Json;

namespace QuavoNor.DraftBridge.Updates;

public sealed record UpdateOffer(UpdateRelease Release);

public sealed class UpdateClient
{
    readonly HttpClient http;

    public UpdateClient(HttpClient http) => this.http = http;

    public async Task<UpdateOffer?> Check(string installed, CancellationToken token)
    {
        var release = JsonSerializer.Deserialize<UpdateRelease>(await Fetch("/mods/quavonor/latest.json?check=" + DateTime.UtcNow.Ticks, 16 * 1024, token).ConfigureAwait(false), UpdateRelease.Json) ?? throw new InvalidDataException("invalid_update_manifest");
        release.Validate();
        return UpdateRelease.ParseVersion(release.Version) > UpdateRelease.ParseVersion(installed) ? new UpdateOffer(release) : null;
    }

    public async Task Stage(UpdateOffer offer, string bepinexRoot, CancellationToken token)
    {
        offer.Release.Validate();
        var updates = UpdateInstaller.Storage(bepinexRoot); Directory.CreateDirectory(updates);
        var pending = Path.Combine(updates, "pending");
        if (Directory.Exists(pending)) throw new InvalidOperationException("update_already_pending");
        var tmp = Path.Combine(updates, "download-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(tmp);
        try
        {
            foreach (var file in offer.Release.Files)
                await File.WriteAllBytesAsync(Path.Combine(tmp, file.Name), await Fetch($"/mods/quavonor/{offer.Release.Version}/{file.Name}", file.Size, token).ConfigureAwait(false), token).ConfigureAwait(false);
            offer.Release.Verify(tmp);
            await File.WriteAllTextAsync(Path.Combine(tmp, "manifest.json"), JsonSerializer.Serialize(offer.Release, UpdateRelease.Json), token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested(); Directory.Move(tmp, pending);
        }
        finally { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); }
    }

    async Task<byte[]> Fetch(string path, long limit, CancellationToken token)
    {
        foreach (var host in await PluginEndpoint.Hosts(token).ConfigureAwait(false))
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                using var response = await http.GetAsync(host + path, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) continue;
                if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("update_response_too_large");
                await using var input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
                using var output = new MemoryStream();
                byte[] buffer = new byte[8192]; int read;
                while ((read = await input.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
                {
                    if (output.Length + read > limit) throw new InvalidDataException("update_response_too_large");
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
            catch (HttpRequestException) { continue; }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { continue; }
        }
        throw new IOException("update_servers_unavailable");
    }

}
