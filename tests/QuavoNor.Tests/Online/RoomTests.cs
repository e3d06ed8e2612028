using System.Reflection;
using System.Text.Json;
using QuavoNor.DraftBridge;
using QuavoNor.Tests.Plugin;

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
        var created = await trader.Call("/api/bid/rooms", new { playerName = "Dara", settings }, null, default);
        string code = created.Get("room").Str("room_code"), host = created.Str("token");
        Assert.True(Guid.TryParse(host, out _));
        // As ConnectTrade: a viewer of a waiting room joins.
        Assert.Equal("", (await trader.Call(TradingClient.RoomPath(code), null, null, default)).Str("myRole"));
        var guest = (await trader.Call(TradingClient.RoomPath(code, "/join"), new { playerName = "Borin" }, null, default)).Str("token");
        foreach (var seat in new[] { host, guest }) await trader.Call(TradingClient.RoomPath(code, "/ready"), new { }, seat, default);
        var room = await trader.Call(TradingClient.RoomPath(code), null, guest, default);
        Assert.Equal(("player2", "bidding", "Classic"), (room.Str("myRole"), room.Get("room").Str("status"), room.Get("room").Get("settings").Str("presetName")));
        Assert.True(room.Get("room").Yes("player1_ready") && room.Get("room").Yes("player2_ready"));
        Assert.Equal("room_full", (await Assert.ThrowsAsync<InvalidOperationException>(() => trader.Call(TradingClient.RoomPath(code, "/join"), new { playerName = "Cyra" }, null, default))).Message);
        // As the panel in the room: each seat in turn reads the room and sends what TradingPhases offers it, the first choices (as many as
        // it asks for), else a raise (200 for Dara, 100 for Borin) when nobody has raised in the slot and a pass after.
        var assets = await trader.Call("/api/bid/assets", null, null, default);
        for (var turn = 0; turn < 40 && room.Get("room").Str("status") != "completed"; turn++)
        {
            var seat = turn % 2 == 0 ? host : guest;
            var phase = TradingPhases.Build(room = await trader.Call(TradingClient.RoomPath(code), null, seat, default), assets);
            var raised = room.Get("room").Get("bid_state").Get("slots").Items().ElementAtOrDefault(phase.Index).Get("lastRaiser").ValueKind == JsonValueKind.String;
            var body = phase.Choices.FirstOrDefault() is { } choice ? new() { ["action"] = choice.Action, ["slotIndex"] = phase.Index,
                [choice.Field] = phase.Multi > 0 ? phase.Choices.Take(phase.Multi).Select(c => c.Value).ToArray() : choice.Value }
                : phase.Commands.FirstOrDefault(c => c.Key == (raised ? "trade_pass" : "trade_raise"))?.Body;
            if (body?["action"] is "raise") body["amount"] = seat == host ? 200 : 100;
            if (body is not null) await trader.Call(TradingClient.RoomPath(code, "/action"), body, seat, default);
        }
        // The panel's Import of the completed room: its draft is what the room showed each player, and it is saved through the game.
        var players = TradingParticipants.Build(room, assets);
        Assert.Equal(("completed", "red", -100), (room.Get("room").Str("status"), players[0].Color, players[0].Net));
        var download = await new DraftClient(server.Http).Template(code, default);
        Assert.Equal(players.Select(p => (p.Name, p.Hero, p.Net)), download.Draft.Players.OrderBy(p => p.Owner).Select(p => (p.Name, p.HeroSid, p.GoldDelta)));
        using (var game = new StandInGame())
        {
            game.Start().Import(download);
            Assert.Equal(download.Json, game.Text($"MapTemplates/user/QuavoNor - Jebus Cross - {code}.rmg.json"));
        }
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
