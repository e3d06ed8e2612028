/*
 * Runs a browser sign-in using a PKCE verifier and challenge, with a one-shot HTTP listener on a
 * loopback port receiving the result. It then keeps the access and refresh tokens in memory and in
 * the injected store. Every server request goes through Call, which asks PluginEndpoint for the
 * reachable origins and moves to the next one on transport failure, 5xx or 404. Restore,
 * TradingAccess, Login and Logout all hold the single-slot gate, so loading, refreshing and
 * clearing tokens never overlap. The loaded flag makes the store be read at most once unless Login
 * or Logout has already set it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuavoNor.DraftBridge;

/// <summary>Secure browser/PKCE/loopback account for online desktop sessions.</summary>
public sealed class PluginAccount
{
    const string Client = "quavonor-desktop";
    readonly HttpClient http;
    readonly IAccountStore store;
    /// <summary>
    /// Null until the store has been read or a sign-in has saved tokens, and null again after
    /// Logout or a cleared session.
    /// </summary>
    AccountTokens? tokens;
    /// <summary>
    /// Separates "store not read yet" from "read and empty", so a failed or empty load is not
    /// retried on every call.
    /// </summary>
    bool loaded;
    readonly SemaphoreSlim gate = new(1, 1);
    sealed record StartResult(string AuthorizationUrl);
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public PluginAccount(HttpClient http, IAccountStore store)
    {
        this.http = http;
        this.store = store;
    }

    /// <summary>
    /// Always 43 characters: 32 random bytes make 44 base64 characters ending in one '=', which is
    /// trimmed, and '+' and '/' become '-' and '_' to give the base64url alphabet that ValidSecret
    /// accepts.
    /// </summary>
    public static string Secret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// The S256 challenge is the SHA-256 of the ASCII verifier in the same unpadded base64url form,
    /// so it is also 43 characters.
    /// </summary>
    public static string Challenge(string verifier) => Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static bool ValidSecret(string? text)
    {
        // Accepts exactly the shape Secret produces, so tokens and authorization codes from the
        // server must be 43 base64url characters or they are rejected.
        return text is { Length: 43 } && text.All(c => (c is >= 'a' and <= 'z') || (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9') || c is '-' or '_');
    }

    /// <summary>
    /// Sends a GET when body is null and a JSON POST otherwise, adds a Bearer header only when an
    /// access token is given, and deserializes the reply into T.
    /// </summary>
    async Task<T> Call<T>(string path, object? body, string? access, CancellationToken ct)
    {
        // If no origin answered the health probe, this array is empty, the loop never runs and the
        // method ends with account_unavailable.
        var hosts = await PluginEndpoint.Hosts(ct).ConfigureAwait(false);
        for (var index = 0; index < hosts.Length; index++)
        {
            try
            {
                using var req = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, hosts[index] + path);
                if (body is not null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                if (access is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
                using var res = await http.SendAsync(req, ct);
                // A 5xx or 404 counts as that origin being unavailable, so the next origin is
                // tried; on the last origin it becomes account_unavailable, which the catch
                // filters below let propagate.
                if ((int)res.StatusCode >= 500 || res.StatusCode == HttpStatusCode.NotFound)
                {
                    if (index + 1 < hosts.Length) continue;
                    throw new HttpRequestException("account_unavailable");
                }
                // Restore relies on this exception type to refresh once and then to clear the
                // session.
                if (res.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("account_expired");
                if (!res.IsSuccessStatusCode) throw new InvalidOperationException("account_request_failed");
                // Rejects early on the declared length; Bounded enforces the same 16384-byte limit
                // while reading, for replies without a length.
                if (res.Content.Headers.ContentLength is > 16384) throw new InvalidOperationException("account_response_invalid");
                using var stream = await res.Content.ReadAsStreamAsync(ct);
                var value = JsonSerializer.Deserialize<T>(await Bounded(stream, 16384, ct), Json);
                if (value is null) throw new InvalidOperationException("account_response_invalid");
                return value;
            }
            catch (HttpRequestException) when (index + 1 < hosts.Length)
            {
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested && index + 1 < hosts.Length)
            {
            }
        }
        // Reached only when there are no origins; a transport failure or timeout on the last
        // origin propagates from the catch filters instead.
        throw new HttpRequestException("account_unavailable");
    }

    void Save(AccountTokens value)
    {
        // Both tokens must be well formed, the access token must not have expired yet, and the
        // refresh token must outlive it, otherwise nothing is stored.
        if (!ValidSecret(value.AccessToken) || !ValidSecret(value.RefreshToken) || value.AccessExpiresAt <= DateTimeOffset.UtcNow || value.RefreshExpiresAt <= value.AccessExpiresAt)
            throw new InvalidOperationException("account_response_invalid");
        tokens = value;
        store.Save(value);
    }

    async Task Refresh(CancellationToken ct)
    {
        if (tokens is null) throw new UnauthorizedAccessException();
        // The server returns a full new pair, and both tokens replace the old ones. A 401 here
        // surfaces as UnauthorizedAccessException.
        Save(await Call<AccountTokens>("/api/plugin-auth/token", new { clientId = Client, grantType = "refresh_token", refreshToken = tokens.RefreshToken }, null, ct));
    }

    /// <summary>Use an existing app session; a session that can no longer be renewed is cleared and null is returned.</summary>
    public async Task<AccountProfile?> Restore(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // A store that throws while loading is cleared and treated as signed out.
            if (!loaded) { try { tokens = store.Load(); } catch { store.Clear(); } loaded = true; }
            if (tokens is null) return null;
            // An expired refresh token jumps to the outer catch, which clears the session.
            if (tokens.RefreshExpiresAt <= DateTimeOffset.UtcNow) throw new UnauthorizedAccessException();
            // Refreshes 30 seconds early so the access token does not expire while the request is
            // in flight.
            if (tokens.AccessExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30)) await Refresh(ct);
            // A 401 on the profile call leads to one refresh and one retry. A second 401 clears
            // the session, but network and format errors propagate and keep the stored tokens.
            try { return await Call<AccountProfile>("/api/plugin-auth/me", null, tokens.AccessToken, ct); }
            catch (UnauthorizedAccessException) { await Refresh(ct); return await Call<AccountProfile>("/api/plugin-auth/me", null, tokens.AccessToken, ct); }
        }
        catch (UnauthorizedAccessException) { tokens = null; store.Clear(); return null; }
        finally { gate.Release(); }
    }

    /// <summary>Short-lived access token when the session holds the bid:play scope; otherwise null.</summary>
    public async Task<string?> TradingAccess(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            if (!loaded) { try { tokens = store.Load(); } catch { store.Clear(); } loaded = true; }
            // Scope is a space-separated list matched by exact entry, so "bid:player" would not
            // count.
            if (tokens is null || !tokens.Scope.Split(' ').Contains("bid:play")) return null;
            // An expired session returns null here without clearing the store, unlike Restore.
            if (tokens.RefreshExpiresAt <= DateTimeOffset.UtcNow) return null;
            if (tokens.AccessExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30)) await Refresh(ct);
            // Scope is checked again because the refreshed tokens replace the old ones and may
            // carry a different scope.
            return tokens.Scope.Split(' ').Contains("bid:play") ? tokens.AccessToken : null;
        }
        finally { gate.Release(); }
    }

    public async Task<AccountProfile> Login(string lang, Action<string> openBrowser, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The whole sign-in, including the wait for the browser, is limited to five minutes.
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            var token = timeout.Token;
            // Port 0 lets the system choose a free port, and the listener is bound to loopback
            // only.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start(4);
            try
            {
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var redirect = $"http://127.0.0.1:{port}/callback";
                var verifier = Secret();
                var state = Secret();
                var start = await Call<StartResult>("/api/plugin-auth/start", new { clientId = Client, codeChallenge = Challenge(verifier), codeChallengeMethod = "S256", state, redirectUri = redirect, lang, scopes = new[] { "profile:read", "bid:play" } }, null, token);
                // The authorization URL is opened only when it is https on the expected host and
                // path, on the default port and without user info.
                if (!Uri.TryCreate(start.AuthorizationUrl, UriKind.Absolute, out var authUrl) || !PluginEndpoint.OnSite(authUrl, "quavonor.example") || authUrl.AbsolutePath != "/plugin-login" || authUrl.UserInfo.Length > 0)
                    throw new InvalidOperationException("account_response_invalid");
                openBrowser(authUrl.AbsoluteUri);
                var code = await Callback(listener, port, state, lang, token);
                // The code is exchanged together with the verifier and the same redirect URI; Save
                // rejects a malformed token pair before anything is stored.
                Save(await Call<AccountTokens>("/api/plugin-auth/token", new { clientId = Client, grantType = "authorization_code", code, codeVerifier = verifier, redirectUri = redirect }, null, token));
                // Prevents a later Restore from reading the store over the tokens just saved.
                loaded = true;
                return await Call<AccountProfile>("/api/plugin-auth/me", null, tokens!.AccessToken, token);
            }
            finally { listener.Stop(); }
        }
        finally { gate.Release(); }
    }

    public async Task Logout(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        // Local tokens and the store are cleared in the finally block even when the server call
        // fails, although that failure still reaches the caller.
        try { if (tokens is not null) await Call<JsonElement>("/api/plugin-auth/logout", new { refreshToken = tokens.RefreshToken }, null, ct); }
        finally { tokens = null; loaded = true; store.Clear(); gate.Release(); }
    }

    /// <summary>
    /// Accepts connections until one carries the matching state and a valid code or a denial. Every
    /// connection gets a reply and is closed, and any request that does not match gets a 400 while
    /// the loop keeps waiting.
    /// </summary>
    static async Task<string> Callback(TcpListener listener, int port, string state, string lang, CancellationToken ct)
    {
        while (true)
        {
            using var socket = await listener.AcceptTcpClientAsync(ct);
            using var stream = socket.GetStream();
            using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each connection gets three seconds to send its request and receive the reply.
            readTimeout.CancelAfter(TimeSpan.FromSeconds(3));
            string? code = null;
            var denied = false;
            var valid = false;
            try
            {
                var header = new List<byte>();
                var one = new byte[1];
                // Reads one byte at a time until the blank line ending the headers or 8192 bytes,
                // so no request body is ever consumed.
                while (header.Count < 8192)
                {
                    if (await stream.ReadAsync(one, readTimeout.Token) == 0) break;
                    header.Add(one[0]);
                    if (header.Count >= 4 && Encoding.ASCII.GetString(header.TakeLast(4).ToArray()) == "\r\n\r\n") break;
                }
                var lines = Encoding.ASCII.GetString(header.ToArray()).Split("\r\n");
                var parts = lines[0].Split(' ');
                var host = lines.FirstOrDefault(l => l.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))?[5..].Trim();
                if (parts.Length == 3 && parts[0] == "GET" && parts[1].StartsWith("/callback?", StringComparison.Ordinal) && host == $"127.0.0.1:{port}")
                {
                    var target = parts[1];
                    // target[10..] skips the ten characters of "/callback?". A key that appears
                    // more than once maps to "", so for example "state=a&state=b" can never match
                    // the state.
                    var query = target[10..].Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                        .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.Count() == 1 ? Uri.UnescapeDataString(g.Single()[1]) : "");
                    valid = query.GetValueOrDefault("state") == state;
                    code = query.GetValueOrDefault("code");
                    denied = query.GetValueOrDefault("error") == "access_denied";
                    // A match also needs a well-formed code, unless the server reports
                    // access_denied.
                    valid &= ValidSecret(code) || denied;
                }
                // The Russian text is shown when lang is "ru".
                var message = valid ? (lang == "ru" ? "Подтверждение получено. Можно вернуться в игру." : "Confirmation received. You can return to the game.") : "Invalid callback.";
                var body = Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>QuavoNor</title><p>" + message + "</p>");
                var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(valid ? "200 OK" : "400 Bad Request")}\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'\r\nConnection: close\r\nContent-Length: {body.Length}\r\n\r\n");
                await stream.WriteAsync(head, readTimeout.Token);
                await stream.WriteAsync(body, readTimeout.Token);
            }
            catch (IOException) { }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            // valid is decided before the reply is written, so a failed or timed-out write does
            // not discard a good code. IO errors and the per-connection timeout are swallowed,
            // while cancellation of ct propagates.
            if (!valid) continue;
            // A denial that carries the correct state ends the sign-in instead of waiting for
            // another request.
            if (denied) throw new UnauthorizedAccessException("account_denied");
            return code!;
        }
    }

    public async Task<byte[]?> Avatar(string? value, CancellationToken ct)
    {
        // Returns null for empty input, disallowed URLs or a declared size over 1 MiB. A body that
        // exceeds the limit while streaming throws from Bounded.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // A path with a single leading '/' is resolved against the first reachable origin; a '//'
        // prefix is excluded because it would be scheme-relative.
        if (value.StartsWith('/') && !value.StartsWith("//"))
        {
            var hosts = await PluginEndpoint.Hosts(ct);
            if (hosts.Length is 0) return null;
            value = hosts[0] + value;
        }
        if (!Uri.TryCreate(value, UriKind.Absolute, out var url) || (url.Scheme != "https" || !url.IsDefaultPort) && !PluginEndpoint.OnSite(url) || url.UserInfo.Length > 0) return null;
        var host = url.Host;
        // Accepts the two application hosts, any listed domain or its subdomains, and two exact
        // hosts. The "." prefix keeps a name such as "xsteamstatic.com" from matching.
        if (!PluginEndpoint.OnSite(url, "quavonor.example", "quavonor-alt.example")
            && !new[] { "steamstatic.com", "googleusercontent.com", "jtvnw.net", "twitchcdn.net" }.Any(s => host == s || host.EndsWith("." + s, StringComparison.Ordinal))
            && host is not ("steamcdn-a.akamaihd.net" or "avatars.akamai.steamstatic.com")) return null;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        ct = timeout.Token;
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Reads headers only, so the declared length is checked before any body is downloaded.
        using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!res.IsSuccessStatusCode || res.Content.Headers.ContentLength is > 1048576) return null;
        using var stream = await res.Content.ReadAsStreamAsync(ct);
        return await Bounded(stream, 1048576, ct);
    }

    /// <summary>
    /// Throws as soon as the total would pass the limit, and a body of exactly limit bytes is
    /// allowed. For example, with a limit of 16384, four full 4096-byte reads fit, and one more
    /// byte throws.
    /// </summary>
    static async Task<byte[]> Bounded(Stream stream, int limit, CancellationToken ct)
    {
        using var output = new MemoryStream();
        var bytes = new byte[4096];
        int n;
        while ((n = await stream.ReadAsync(bytes, ct)) > 0)
        {
            if (output.Length + n > limit) throw new InvalidOperationException("account_response_invalid");
            output.Write(bytes, 0, n);
        }
        return output.ToArray();
    }
}
