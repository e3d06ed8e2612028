/*
 * Tracks which of two fixed origins answers a health check. Start switches to managed mode,
 * empties the selection until the first probe finishes, and launches a loop that probes again
 * every 15 seconds until Pause or the caller's token cancels it. Probe tries the sites in order
 * and selects the first whose /api/health reports status "ok", or clears the selection when none
 * does. Hosts waits for the first probe and hands out a copy of the selection; before Start, both
 * sites are offered.
 */
using System.Text.Json;

namespace QuavoNor.DraftBridge;

/// <summary>Account/avatar access is limited to exactly two official application origins.</summary>
public static class PluginEndpoint
{
    /// <summary>QUAVONOR_SERVER (a base address such as http://127.0.0.1:5080), when set, is the only site; read on each use.</summary>
    static Uri? Server => Uri.TryCreate(Environment.GetEnvironmentVariable("QUAVONOR_SERVER"), UriKind.Absolute, out var server) ? server : null;
    static string[] Sites => Server is { } server ? new[] { server.GetLeftPart(UriPartial.Authority) } : new[] { "https://quavonor.example", "https://quavonor-alt.example" };
    /// <summary>Whether url is on a site: https on the default port of one of hosts, or QUAVONOR_SERVER's scheme, host and port when set.</summary>
    public static bool OnSite(Uri url, params string[] hosts) => Server is { } server ? url.Scheme == server.Scheme && url.Host == server.Host && url.Port == server.Port : url.Scheme == "https" && url.IsDefaultPort && hosts.Contains(url.Host);
    static Task? firstProbe;
    static CancellationTokenSource? probing;
    static string[] selected = Sites;
    static string current = Sites[0];
    /// <summary>
    /// Keeps the last site that answered, even after the selection has been emptied.
    /// </summary>
    public static string Current => Volatile.Read(ref current);
    public static bool Available => Volatile.Read(ref selected).Length is > 0;
    public static bool Managed { get; private set; }

    public static void Start(HttpClient http, CancellationToken token)
    {
        // A restart is allowed only after the previous probing source has been cancelled.
        if (probing is { IsCancellationRequested: false }) return;
        probing?.Dispose();
        probing = CancellationTokenSource.CreateLinkedTokenSource(token);
        Managed = true;
        // Available stays false until the first probe succeeds.
        Volatile.Write(ref selected, Array.Empty<string>());
        firstProbe = Probe(http, probing.Token);
        // Runs without being awaited; the loop waits for the first probe, then probes again every
        // 15 seconds.
        _ = Loop(http, firstProbe, probing.Token);
    }

    /// <summary>Account/network work must not outlive session exit.</summary>
    public static void Pause() => probing?.Cancel();

    static async Task Loop(HttpClient http, Task initial, CancellationToken token)
    {
        try
        {
            await initial;
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(15000, token);
                await Probe(http, token);
            }
        }
        catch (OperationCanceledException) { }
    }
    public static async Task Probe(HttpClient http, CancellationToken token)
    {
        foreach (var site in Sites)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Each site gets three seconds before the next one is tried.
                timeout.CancelAfter(3000);
                using var res = await http.GetAsync(site + "/api/health", HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                if (!res.IsSuccessStatusCode) continue;
                using var document = JsonDocument.Parse(await NetworkBytes.Read(res.Content, 16384, timeout.Token));
                // A missing "status" throws KeyNotFoundException and a non-string value throws
                // InvalidOperationException; both are caught and the next site is tried.
                if (document.RootElement.GetProperty("status").GetString() is not "ok") continue;
                // A result is not published when probing was cancelled after the response arrived.
                token.ThrowIfCancellationRequested();
                Volatile.Write(ref current, site);
                Volatile.Write(ref selected, new[] { site });
                return;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            catch (HttpRequestException) { }
            catch (IOException) { }
            catch (JsonException) { }
            catch (KeyNotFoundException) { }
            catch (InvalidOperationException) { }
        }
        // On cancellation the previous selection is left as it was instead of being emptied.
        token.ThrowIfCancellationRequested();
        Volatile.Write(ref selected, Array.Empty<string>());
    }

    /// <summary>Waits for the initial probe, then returns a copy of the reachable origins.</summary>
    public static async Task<string[]> Hosts(CancellationToken token)
    {
        if (firstProbe is not null) await firstProbe.WaitAsync(token);
        // The copy keeps callers from changing the shared array.
        return Volatile.Read(ref selected).ToArray();
    }
}
