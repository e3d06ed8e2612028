using System.Reflection;
using System.Text.Json.Nodes;
using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Online;

/// <summary>
/// The checks the clients make on what the server sends: bad data put into the server's data folder, or a real reply
/// changed on its way back (Rewrite) where the server itself can't send it.
/// </summary>
[Collection("online")]
public class ErrorPathTests(LeagueServerFixture server)
{
    static async Task<string> Code(Func<Task> call) => (await Assert.ThrowsAnyAsync<Exception>(call)).Message;

    [Fact]
    public async Task RefusesAnotherSchemaVersionAndOversizedReplies()
    {
        var settings = Path.Combine(server.Data, "catalog", "settings");
        File.WriteAllText(Path.Combine(settings, "2.json"), """{"schemaVersion":2,"revision":1,"presetId":2,"game":{},"timers":{}}""");
        File.WriteAllText(Path.Combine(settings, "3.json"), "{\"schemaVersion\":1,\"padding\":\"" + new string('x', 4_194_304) + "\"}");
        File.WriteAllBytes(Path.Combine(server.Data, "images", "huge.png"), new byte[1_048_577]);
        var client = new DraftClient(server.Http);
        Assert.Equal("invalid_result", await Code(() => client.Template("A1B2C3", default, true, "Jebus Cross.rmg.json", 2)));
        Assert.Equal("response_too_large", await Code(() => client.Template("A1B2C3", default, true, "Jebus Cross.rmg.json", 3)));
        Assert.Equal("response_too_large", await Code(() => new TradingClient(server.Http).Image("/system/bid/huge.png", default)));
    }

    [Fact]
    public async Task RefusesATamperedTemplate()
    {
        // The template text changes after the server hashed it.
        var http = new HttpClient(new Rewrite((path, reply) => { if (reply["template"] is { } t) reply["template"] = t.GetValue<string>().Replace("Jebus", "Jebus!"); return reply; }));
        Assert.Equal("template_checksum_mismatch", await Code(() => new DraftClient(http).Template("A1B2C3", default)));
        var room = await new MapDraftClient(http).Call("rooms", new { name = "Aster" }, null, default);
        Assert.Equal("template_checksum_mismatch", await Code(() => new MapDraftClient(http).Generate(room.Str("roomCode"), "Jebus Cross.rmg.json", room.Str("token"), default)));
    }

    [Fact]
    public async Task WaitsBeforeAskingAgainForARoomSummaryThatCameBackMalformed()
    {
        // The panel's summary of a search result comes back as a string, not a room: it counts as failed and is not fetched again at once.
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic;
        var panel = new ImportWindowState();
        typeof(ImportWindowState).GetField("http", Any)!.SetValue(panel, new HttpClient(new Rewrite((path, reply) => JsonValue.Create("maintenance"))));
        var item = Assert.Single(await new DraftClient(server.Http).Search("A1B2C3", default));
        var task = typeof(ImportWindowState).GetField("importSummaryTask", Any)!;
        void Ensure() => typeof(ImportWindowState).GetMethod("EnsureImportSummary", Any)!.Invoke(panel, [item]);
        Ensure();
        Assert.True(SpinWait.SpinUntil(() => ((Task)task.GetValue(panel)!).IsCompleted, 12000));
        typeof(ImportWindowState).GetMethod("UpdateImportSummary", Any)!.Invoke(panel, null);
        Assert.Contains(item.RoomCode + ":" + item.UpdatedAt, (Dictionary<string, DateTime>)typeof(ImportWindowState).GetField("importSummaryErrors", Any)!.GetValue(panel)!);
        Ensure();
        Assert.Null(task.GetValue(panel));
    }

    [Fact]
    public async Task RefusesASearchCursorThatDoesNotDecrease()
    {
        var http = new HttpClient(new Rewrite((path, reply) => { reply["nextCursor"] = 2; return reply; }));
        Assert.Equal("invalid_cursor", await Code(() => new DraftClient(http).Search("aster", default)));
    }

    [Fact]
    public async Task DropsAnOlderRevisionAndShowsTheServersCode()
    {
        var api = new MapDraftClient(server.Http);
        var created = await api.Call("rooms", new { name = "Aster" }, null, default);
        string code = created.Str("roomCode");
        var joined = await api.Call($"rooms/{code}/join", new { name = "Borin" }, null, default);
        // A reply to a save made at the older revision is a conflict that changes nothing, and the older snapshot is dropped.
        var stale = await api.Call($"rooms/{code}/action", new { requestId = Guid.NewGuid(), revision = created.Num("revision"), action = new { type = "ready" } }, created.Str("token"), default);
        Assert.True(stale.Yes("conflict"));
        Assert.Equal(joined.Num("revision"), stale.Num("revision"));
        var gate = new MapDraftSnapshotGate();
        Assert.True(gate.Accept(code, stale.Num("revision"), stale.Str("memberId")));
        Assert.False(gate.Accept(code, created.Num("revision"), joined.Str("memberId")));
        // A third player finds the room full; the panel shows the server's code as its own notice.
        var full = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Call($"rooms/{code}/join", new { name = "Cyra" }, null, default));
        var notice = typeof(ImportWindowState).GetMethod("MapDraftError", BindingFlags.Static | BindingFlags.NonPublic)!;
        Assert.Equal("The room is full", notice.Invoke(null, [full]));
    }
}
