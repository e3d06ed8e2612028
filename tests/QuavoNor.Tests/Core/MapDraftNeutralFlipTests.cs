/*
 * Checks the neutral flip of a map-draft card, which first sends "cycle" steps until the card has
 * no pending mode and then sends the flip. It stops early if the room reports a conflict, leaves
 * drafting, or cycles back to "pick". The step callback and the HTTP handler both answer with
 * scripted room states. The client test shows the same sequence driven over HTTP after a GET of
 * the room.
 */
using System.Text.Json;
using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Core;

public class MapDraftNeutralFlipTests
{
    /// <summary>
    /// Builds a round-2 room with card c1 in hand; an empty pending string gives an empty pending
    /// array, otherwise one pending entry for c1 with that mode.
    /// </summary>
    static JsonElement Room(string pending, bool conflict = false, string status = "drafting") => FantasyJson.Parse($$"""
        {"status":"{{status}}","round":2,"mySlot":0,"conflict":{{(conflict ? "true" : "false")}},"slots":[{},{}],"hand":[{"uid":"c1"}],
         "pending":[{{(pending.Length > 0 ? "{\"uid\":\"c1\",\"mode\":\"" + pending + "\"}" : "")}}]}
        """);

    /// <summary>Answers each step with the next room state and records the actions sent.</summary>
    static async Task<List<string>> Send(object action, bool neutralFlip, params JsonElement[] replies)
    {
        var sent = new List<string>();
        var next = 0;
        // The starting room has c1 pending as "pick".
        await MapDraftNeutralFlip.Send(Room("pick"), action, neutralFlip, (data, step) =>
        {
            sent.Add(TradeJson.Str(JsonSerializer.SerializeToElement(step), "type"));
            // A step beyond the scripted replies would index past the array and throw, so each
            // expected step needs a reply.
            return Task.FromResult(replies[next++]);
        }, CancellationToken.None);
        return sent;
    }

    [Fact]
    public async Task CyclesThePendingCardOutThenFlipsIt()
    {
        var flip = new { type = "flip", cardUid = "c1" };
        // From "pick", one cycle gives "ban" and a second gives no pending mode, so the flip
        // follows. Without neutral flip, or for a non-flip action, the action is sent alone.
        Assert.Equal(["cycle", "cycle", "flip"], await Send(flip, true, Room("ban"), Room(""), Room("")));
        Assert.Equal(["flip"], await Send(flip, false, Room("")));
        Assert.Equal(["confirm"], await Send(new { type = "confirm" }, true, Room("")));
    }

    [Fact]
    public async Task StopsWhenTheRoomMovesOn()
    {
        var flip = new { type = "flip", cardUid = "c1" };
        // A conflict or a status other than drafting ends the run after the first cycle, with no
        // flip sent.
        Assert.Equal(["cycle"], await Send(flip, true, Room("ban", conflict: true)));
        Assert.Equal(["cycle"], await Send(flip, true, Room("", status: "finished")));
        // When cycling comes back to "pick", the run stops after two cycles instead of looping.
        Assert.Equal(["cycle", "cycle"], await Send(flip, true, Room("ban"), Room("pick")));
    }

    /// <summary>Answers with the given room states in turn and records each request's method, path and action.</summary>
    sealed class Server(params JsonElement[] replies) : HttpMessageHandler
    {
        public readonly List<string> Seen = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // A GET has no content, so the body stays the default element and the recorded action
            // type is empty.
            var body = request.Content is null ? default : FantasyJson.Parse(await request.Content.ReadAsStringAsync(ct));
            // TrimEnd drops the trailing space left when there is no action type, giving the plain
            // GET line.
            Seen.Add((request.Method + " " + request.RequestUri!.AbsolutePath + " " + TradeJson.Str(TradeJson.Get(body, "action"), "type")).TrimEnd());
            // The reply is chosen by how many requests have been seen, so the first request gets
            // the first scripted state.
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(replies[Seen.Count - 1].GetRawText()) };
        }
    }

    [Fact]
    public async Task MapDraftClientRoutesANeutralFlipFromTheRoomsCurrentState()
    {
        var server = new Server(Room("ban"), Room(""), Room(""));
        var action = new { requestId = Guid.NewGuid(), revision = 4, action = new { type = "flip", cardUid = "c1" } };
        // The relative path is routed under /api/map-draft/. The room is fetched first and is
        // pending "ban", so one cycle clears it before the flip.
        await new MapDraftClient(new HttpClient(server)).Call("rooms/ABC123/action", action, "seat", default, neutralFlip: true);
        Assert.Equal(["GET /api/map-draft/rooms/ABC123", "POST /api/map-draft/rooms/ABC123/action cycle", "POST /api/map-draft/rooms/ABC123/action flip"], server.Seen);
    }
}
