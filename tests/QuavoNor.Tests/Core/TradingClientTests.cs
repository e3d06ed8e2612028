/*
 * Checks TradingClient against a handler that answers every request with one reply and records it.
 * A room token goes in X-Room-Token and an access token as a Bearer authorization. GETs carry no
 * body and POSTs carry JSON. A server error code is thrown as an InvalidOperationException
 * message, and image bodies are capped at one mebibyte.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Core;

public class TradingClientTests
{
    /// <summary>Answers every request with one reply and records what was asked.</summary>
    sealed class Server(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public readonly List<string> Seen = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // An absent header is recorded as empty, and Single requires exactly one value.
            var token = request.Headers.TryGetValues("X-Room-Token", out var values) ? values.Single() : "";
            // Empty parts leave double spaces inside the line, and TrimEnd removes only the
            // trailing ones.
            Seen.Add($"{request.Method} {request.RequestUri!.PathAndQuery} {token} {request.Headers.Authorization} {(request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct))}".TrimEnd());
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    [Fact]
    public async Task GetsWithoutABodyAndPostsJson()
    {
        var server = new Server(HttpStatusCode.OK, """{"myRole":"player1","room":{"status":"waiting"}}""");
        var client = new TradingClient(new HttpClient(server));
        // RoomPath upper-cases the code, and "seat" is sent as the room token.
        var room = await client.Call(TradingClient.RoomPath("abc123"), null, "seat", CancellationToken.None);
        Assert.Equal("waiting", TradeJson.Str(TradeJson.Get(room, "room"), "status"));
        // With no room token and access token "access", the recorded line has an empty token part
        // and "Bearer access".
        await client.Call("/api/bid/rooms", new { playerName = "Aster" }, null, CancellationToken.None, "access");
        await client.Call("/api/bid/assets", null, ct: CancellationToken.None);
        Assert.Equal(["GET /api/bid/rooms/ABC123 seat", """POST /api/bid/rooms  Bearer access {"playerName":"Aster"}""", "GET /api/bid/assets"], server.Seen);
    }

    [Fact]
    public async Task ThrowsTheServersErrorCode()
    {
        var conflict = new Server(HttpStatusCode.Conflict, """{"error":"room_full"}""");
        Assert.Equal("room_full", (await Assert.ThrowsAsync<InvalidOperationException>(() => new TradingClient(new HttpClient(conflict)).Call("/api/bid/rooms/ABC123/join", new { }))).Message);
        var missing = new Server(HttpStatusCode.NotFound, """{"error":"not_found"}""");
        Assert.Equal("not_found", (await Assert.ThrowsAsync<InvalidOperationException>(() => new TradingClient(new HttpClient(missing)).Call("/api/bid/rooms/my?code=ABC123"))).Message);
        // Exactly one request was made for the not-found call.
        Assert.Single(missing.Seen);
        var gone = new Server(HttpStatusCode.NotFound, "");
        // A 404 with an empty body has no error code to read, so the HTTP exception surfaces
        // instead.
        await Assert.ThrowsAsync<HttpRequestException>(() => new TradingClient(new HttpClient(gone)).Call("/api/bid/presets"));
    }

    [Fact]
    public async Task CapsImagesAtOneMebibyte()
    {
        Assert.Equal(3, (await new TradingClient(new HttpClient(new Server(HttpStatusCode.OK, "png"))).Image("/system/bid/gold.png", default)).Length);
        // 1,048,577 bytes is one more than 1,048,576, so the image is refused with an IOException.
        var large = new Server(HttpStatusCode.OK, new string('x', 1_048_577));
        await Assert.ThrowsAsync<IOException>(() => new TradingClient(new HttpClient(large)).Image("/system/bid/gold.png", default));
    }
}
