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
        var room = await api.Call("rooms", new { name = "Aster", sourceCode = (string?)null }, null, default);
        Assert.NotEmpty((await api.Call("catalog", null, null, default)).Get("templates").Items());
        // A room made from a trade carries the trade's hero bans, which the hero picker hides.
        Assert.Equal(["necro_hero_1", "necro_hero_2", "necro_hero_3", "human_hero_1", "human_hero_2", "human_hero_4"],
            (await api.Call("rooms", new { name = "Aster", sourceCode = "A1B2C3" }, null, default)).Get("heroBans").Items().Select(b => b.GetString()));
        string code = room.Str("roomCode"), host = room.Str("token");
        // As MapDraftCommand and the fantasy panel's flip: every action goes out at the revision last seen.
        async Task<JsonElement> Act(string seat, object action, bool neutralFlip = false) => room = await api.Call($"rooms/{code}/action",
            new { requestId = Guid.NewGuid(), revision = room.Num("revision"), action }, seat, default, neutralFlip: neutralFlip);
        // The guest pastes the invite link the host copied (the endpoint followed by invitePath) and joins with its invite.
        var invitation = MapDraftClient.ParseInvitation(PluginEndpoint.Current + room.Str("invitePath"));
        var joined = room = await api.Call($"rooms/{invitation.Code}/join", new { name = "Borin", invite = invitation.Invite }, null, default);
        string guest = joined.Str("token");
        Assert.Equal((64, 1), (guest.Length, joined.Num("mySlot")));
        // The autosave is due 0.6 s after the last edit; the reply to the save clears the edits.
        var autosave = new MapDraftSettingsAutosave();
        autosave.Observe("250|4|40", true, 10);
        Assert.False(autosave.IsDue(10.5));
        Assert.True(autosave.IsDue(10.7));
        var saved = await Act(host, new { type = "settings", dust = 250, choices = 4, timer = 40, timerEnabled = true, deck = "Default", hideResult = true, sandbox = false });
        Assert.False(autosave.PreserveOnReply("250|4|40", saved.Yes("conflict")));
        Assert.Equal(250, saved.Get("settings").Num("dust"));
        var picked = await Act(guest, new { type = "slot", slotIndex = 1, field = "faction", value = "undead" });
        Assert.Equal(saved.Num("revision") + 1, picked.Num("revision"));
        // Both factions chosen: the room is configured, the panel's stage asks for Ready, and both seats ready start round 1.
        await Act(host, new { type = "slot", slotIndex = 0, field = "faction", value = "human" });
        Assert.Equal((MapDraftSetupStage.Ready, true), (MapDraftGuidance.Stage(room), room.Yes("configured")));
        await Act(guest, new { type = "ready" });
        await Act(host, new { type = "ready" });
        Assert.Equal(("drafting", 1, 4, 250, JsonValueKind.Number), (room.Str("status"), room.Num("round"), room.Get("hand").Items().Length,
            room.Get("slots").Items()[0].Num("dust"), room.Get("deadline").ValueKind));
        // "View cards" lists the room's cards whose group is the deck.
        Assert.Contains(room.Get("cards").Items(), c => c.Str("group_name") == room.Get("settings").Str("deck"));
        var twoSided = room.Get("hand").Items().First(c => c.Get("sides").Items().Length == 2);
        await Act(host, new { type = "flip", cardUid = twoSided.Str("uid") }, true);
        Assert.NotEqual(twoSided.Num("cardId"), room.Get("hand").Items().Single(c => c.Str("uid") == twoSided.Str("uid")).Num("cardId"));
        // Each round every open seat picks its first card and confirms; in round 2 the host sells its pick and finishes, selling
        // its dust for gold, and the guest goes on until the deck runs out.
        var gold = 0;
        for (var rounds = 1; room.Str("status") == "drafting"; rounds++)
            foreach (var seat in new[] { host, guest })
            {
                Assert.True(rounds < 10);
                room = await api.Call($"rooms/{code}", null, seat, default);
                var mine = room.Get("slots").Items()[room.Num("mySlot")];
                if (mine.Yes("ended")) continue;
                if (seat == host && room.Num("round") == 2)
                {
                    var sold = mine.Get("picks").Items()[0];
                    gold = (mine.Num("dust") + MapDraftCardEconomy.Resale(room.Get("cards").Items().Single(c => c.Num("id") == sold.Num("cardId")).Num("cost"))) * 50;
                    await Act(host, new { type = "sell", pickOrder = sold.Num("order") });
                    await Act(host, new { type = "finish" });
                    continue;
                }
                await Act(seat, new { type = "cycle", cardUid = room.Get("hand").Items()[0].Str("uid") });
                Assert.Equal("pick", room.Get("pending").Items().Single().Str("mode"));
                await Act(seat, new { type = "confirm" });
            }
        // The results stay hidden from the other side until both vote to reveal them.
        var others = (await api.Call($"rooms/{code}", null, host, default)).Get("slots").Items()[1];
        Assert.True(others.Num("pickCount") > others.Get("picks").Items().Length);
        await Act(guest, new { type = "reveal" });
        await Act(host, new { type = "reveal" });
        Assert.Equal((true, others.Num("pickCount")), (room.Yes("allRevealed"), room.Get("slots").Items()[1].Get("picks").Items().Length));
        var map = await api.Generate(code, "Jebus Cross.rmg.json", host, default, 1);
        Assert.Equal(("Aster", "Borin", "undead", gold), (map.Draft.Players[0].Name, map.Draft.Players[1].Name, map.Draft.Players[1].FactionSid, map.Draft.Players[0].GoldDelta));
        Assert.Equal(code + "-MapDraft-Jebus Cross", TemplateDocument.ReadInfo(map.Json)!.Name);
        Assert.Equal(1, TournamentSettings.FromTemplate(map.Json)!.PresetId);
    }
}
