using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Online;

[CollectionDefinition("online")]
public class OnlineCollection : ICollectionFixture<LeagueServerFixture> { }

/// <summary>
/// Starts the built stand-in league server (stubs/LeagueServer) on a free loopback port over a temporary copy of its data
/// folder, one item a search page and 30-second access tokens (so every use refreshes). Points QUAVONOR_SERVER at it and the
/// account, seat and room-token stores at a temporary XDG_DATA_HOME, then starts PluginEndpoint as the panel does when it
/// opens. Puts everything back and stops the server at the end.
/// </summary>
public sealed class LeagueServerFixture : IAsyncLifetime
{
    public static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    public readonly string Root = Directory.CreateTempSubdirectory("quavonor-online-").FullName;
    public string Data => Path.Combine(Root, "data");
    public string Server { get; private set; } = "";
    /// <summary>The panel's client: no redirects, a twelve-second timeout.</summary>
    public readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12) };
    readonly string? savedServer = Environment.GetEnvironmentVariable("QUAVONOR_SERVER"), savedProfile = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly CancellationTokenSource panel = new();
    Process? process;

    static string FindRepo(string dir) => File.Exists(Path.Combine(dir, "QuavoNor.sln")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!);
    static void Copy(string from, string to)
    {
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(dir.Replace(from, to));
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) File.Copy(file, file.Replace(from, to));
    }

    public async Task InitializeAsync()
    {
        Copy(Path.Combine(Repo, "stubs", "LeagueServer", "data"), Data);
        var dll = Directory.GetFiles(Path.Combine(Repo, "stubs", "LeagueServer", "bin"), "LeagueServer.dll", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).First();
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Server = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        { ArgumentList = { dll, "--urls", Server, "--data", Data, "--page-size", "1", "--access-seconds", "30" }, RedirectStandardOutput = true, RedirectStandardError = true })!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        for (var tries = 0; !await Healthy(); tries++)
        {
            if (tries == 150 || process.HasExited) throw new InvalidOperationException("league_server_not_started");
            await Task.Delay(200);
        }
        // The key is read from the real profile first, as the game would, so nothing written later with it is unreadable there.
        WindowsDataProtection.Transform([0], true);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "profile"));
        Environment.SetEnvironmentVariable("QUAVONOR_SERVER", Server);
        PluginEndpoint.Pause();
        PluginEndpoint.Start(Http, panel.Token);
        Assert.Equal([Server], await PluginEndpoint.Hosts(default));
    }

    async Task<bool> Healthy()
    {
        try { return (await Http.GetAsync(Server + "/api/health")).IsSuccessStatusCode; }
        catch (HttpRequestException) { return false; }
    }

    public Task DisposeAsync()
    {
        panel.Cancel();
        Environment.SetEnvironmentVariable("QUAVONOR_SERVER", savedServer);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedProfile);
        if (process is { HasExited: false }) { process.Kill(true); process.WaitForExit(); }
        Http.Dispose();
        Directory.Delete(Root, true);
        return Task.CompletedTask;
    }
}

/// <summary>Passes requests on to the stand-in server and lets a test change the JSON of its replies: a bad server.</summary>
sealed class Rewrite(Func<string, JsonNode, JsonNode> change) : DelegatingHandler(new HttpClientHandler { AllowAutoRedirect = false })
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var response = await base.SendAsync(request, ct);
        var node = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!;
        response.Content = new StringContent(change(request.RequestUri!.PathAndQuery, node).ToJsonString(), Encoding.UTF8, "application/json");
        return response;
    }
}
