using System.Reflection;
using System.Text.Json;
using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Online;

/// <summary>Trading and map-draft rooms through the panel's clients, two players signed out.</summary>
[Collection("online")]
public class RoomTests(LeagueServerFixture server)
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    [Fact]
    public async Task TradingRoomIsCreatedJoinedReadiedAndActedOn()
    {
        var trader = new TradingClient(server.Http);
        // As CreateTrade: the first preset's params with its name.
        var preset = (await trader.Call("/api/bid/presets", null, null, default)).Items()[0];
        var settings = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(preset.Get("params").GetRawText())!;
        settings["presetName"] = JsonSerializer.SerializeToElement(preset.Str("nameEn"));
        var created = await trader.Call("/api/bid/rooms", new { playerName = "Aster", settings }, null, default);
        string code = created.Get("room").Str("room_code"), host = created.Str("token");
        Assert.True(Guid.TryParse(host, out _));
        // As ConnectTrade: a viewer of a waiting room joins.
        Assert.Equal("", (await trader.Call(TradingClient.RoomPath(code), null, null, default)).Str("myRole"));
        var guest = (await trader.Call(TradingClient.RoomPath(code, "/join"), new { playerName = "Borin" }, null, default)).Str("token");
        foreach (var seat in new[] { host, guest }) await trader.Call(TradingClient.RoomPath(code, "/ready"), new { }, seat, default);
        await trader.Call(TradingClient.RoomPath(code, "/action"), new { action = "raise", amount = 100, slotIndex = 0 }, host, default);
        var room = await trader.Call(TradingClient.RoomPath(code), null, guest, default);
        Assert.Equal(("player2", "full", "Classic"), (room.Str("myRole"), room.Get("room").Str("status"), room.Get("room").Get("settings").Str("presetName")));
        Assert.True(room.Get("room").Yes("player1_ready") && room.Get("room").Yes("player2_ready"));
        Assert.Equal("room_full", (await Assert.ThrowsAsync<InvalidOperationException>(() => trader.Call(TradingClient.RoomPath(code, "/join"), new { playerName = "Cyra" }, null, default))).Message);
        // The seat proof is saved as the panel saves it, and a new panel reads it back when trading opens.
        var panel = new ImportWindowState();
        ((Dictionary<string, string>)typeof(ImportWindowState).GetField("tradeSeats", Any)!.GetValue(panel)!)[code] = host;
        typeof(ImportWindowState).GetMethod("SaveTradeSeats", Any)!.Invoke(panel, null);
        var next = new ImportWindowState();
        typeof(ImportWindowState).GetMethod("OpenTrading", Any)!.Invoke(next, null);
        Assert.Equal(host, ((Dictionary<string, string>)typeof(ImportWindowState).GetField("tradeSeats", Any)!.GetValue(next)!)[code]);
    }

    [Fact]
    public async Task MapDraftRoomIsCreatedJoinedSetUpAndGenerated()
    {
        var api = new MapDraftClient(server.Http);
        var created = await api.Call("rooms", new { name = "Aster", sourceCode = (string?)null }, null, default);
        Assert.NotEmpty((await api.Call("catalog", null, null, default)).Get("templates").Items());
        string code = created.Str("roomCode"), host = created.Str("token");
        var joined = await api.Call($"rooms/{code}/join", new { name = "Borin" }, null, default);
        Assert.Equal((64, 1), (joined.Str("token").Length, joined.Num("mySlot")));
        // The autosave is due 0.6 s after the last edit; the reply to the save clears the edits.
        var autosave = new MapDraftSettingsAutosave();
        autosave.Observe("250|4|40", true, 10);
        Assert.False(autosave.IsDue(10.5));
        Assert.True(autosave.IsDue(10.7));
        var saved = await api.Call($"rooms/{code}/action", new { requestId = Guid.NewGuid(), revision = joined.Num("revision"),
            action = new { type = "settings", dust = 250, choices = 4, timer = 40, timerEnabled = true, deck = "Default", hideResult = false, sandbox = false } }, host, default);
        Assert.False(autosave.PreserveOnReply("250|4|40", saved.Yes("conflict")));
        Assert.Equal(250, saved.Get("settings").Num("dust"));
        var picked = await api.Call($"rooms/{code}/action", new { requestId = Guid.NewGuid(), revision = saved.Num("revision"),
            action = new { type = "slot", slotIndex = 1, field = "faction", value = "undead" } }, joined.Str("token"), default);
        Assert.Equal(saved.Num("revision") + 1, picked.Num("revision"));
        var map = await api.Generate(code, "Jebus Cross.rmg.json", host, default, 1);
        Assert.Equal(("Aster", "Borin", "undead"), (map.Draft.Players[0].Name, map.Draft.Players[1].Name, map.Draft.Players[1].FactionSid));
        Assert.Equal(code + "-MapDraft-Jebus Cross", TemplateDocument.ReadInfo(map.Json)!.Name);
        Assert.Equal(1, TournamentSettings.FromTemplate(map.Json)!.PresetId);
    }
}
