/*
 * Sends trading and map-draft room requests to the selected hosts. A call without a body is a GET
 * and one with a body a JSON POST; the room seat token goes in X-Room-Token and the account access
 * token as a bearer token. Hosts are tried in order like DraftClient: a server error, a transport
 * failure or a bare 404 moves on to the next host. A reply carrying {"error":"<code>"} throws
 * InvalidOperationException(<code>) at once, so callers can match the server's code.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace QuavoNor.DraftBridge;

public sealed class TradingClient(HttpClient http)
{
    public static string RoomPath(string code, string suffix = "") => "/api/bid/rooms/" + DraftFormat.RoomCode(code) + suffix;

    public Task<JsonElement> Call(string path, object? body, CancellationToken ct) => Call(path, body, null, ct);

    /// <summary>Returns a copy of the reply's root, an object or an array.</summary>
    public async Task<JsonElement> Call(string path, object? body = null, string? token = null, CancellationToken cancel = default, string? access = null)
    {
        var bytes = await Send(path, body, token, access, 4_194_304, true, cancel).ConfigureAwait(false);
        using var document = JsonDocument.Parse(bytes);
        return document.RootElement.Clone();
    }

    /// <summary>Image bytes are capped at 1 MiB.</summary>
    public Task<byte[]> Image(string path, CancellationToken ct) => Send(path, null, null, null, 1_048_576, false, ct);

    async Task<byte[]> Send(string path, object? body, string? token, string? access, int limit, bool json, CancellationToken cancel)
    {
        foreach (var host in await PluginEndpoint.Hosts(cancel).ConfigureAwait(false))
        {
            try
            {
                using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, host + path);
                if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                if (token is not null) request.Headers.Add("X-Room-Token", token);
                if (access is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
                if ((int)response.StatusCode >= 500) continue;
                var bytes = await NetworkBytes.Read(response.Content, limit, cancel).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) return bytes;
                if (Error(bytes) is { } code) throw new InvalidOperationException(code);
                if (response.StatusCode == HttpStatusCode.NotFound) continue;
                throw new InvalidOperationException(json ? "request_rejected" : "image_unavailable");
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!cancel.IsCancellationRequested) { }
        }
        throw new HttpRequestException("servers_unavailable");
    }

    static string? Error(byte[] bytes)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("error", out var code) && code.ValueKind == JsonValueKind.String ? code.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
