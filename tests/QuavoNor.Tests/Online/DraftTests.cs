using Hex;
using QuavoNor.DraftBridge;
using BridgePlugin = QuavoNor.DraftBridge.Plugin;

namespace QuavoNor.Tests.Online;

/// <summary>The import side of the panel against the stand-in server: search, catalogs, and a draft imported into the game.</summary>
[Collection("online")]
public class DraftTests(LeagueServerFixture server)
{
    [Fact]
    public async Task SearchesByNicknameAndRoomLinkAcrossCursorPages()
    {
        // The server sends one item a page, so a nickname in two drafts takes two pages.
        var client = new DraftClient(server.Http);
        Assert.Equal(["D4E5F6", "A1B2C3"], (await client.Search("aster", default)).Select(i => i.RoomCode));
        var hit = Assert.Single(await client.Search("https://quavonor.example/bid/a1b2c3", default));
        Assert.Equal(("Aster", "Borin", "human_hero_3"), (hit.Player1, hit.Player2, hit.Draft!.Players[0].HeroSid));
        Assert.Empty(await client.Search("nobody", default));
    }

    [Fact]
    public async Task ReadsTheCatalogs()
    {
        var client = new DraftClient(server.Http);
        Assert.Equal("Jebus Cross", Assert.Single(await client.Bases(default), b => b.Id == "Jebus Cross.rmg.json").Name);
        Assert.Equal(1, MapDraftDefaults.LobbyPreset(await client.SettingsChoices(default)));
        var names = await client.Names(default);
        Assert.Contains(names.Factions, f => f.Sid == "human" && f.NameEn == "Humans");
        Assert.NotEmpty(names.Heroes);
        Assert.Equal(6, (await client.Artifacts(default)).Length);
    }

    [Fact]
    public async Task ImportsACompletedDraftIntoTheGame()
    {
        var game = Path.Combine(server.Root, "game");
        foreach (var dir in new[] { "MapTemplates/user", "BepInEx/config", "HeroesOldenEra_Data/il2cpp_data/Metadata" }) Directory.CreateDirectory(Path.Combine(game, dir));
        foreach (var file in new[] { "GameAssembly.dll", "HeroesOldenEra_Data/il2cpp_data/Metadata/global-metadata.dat" }) File.WriteAllText(Path.Combine(game, file), "stand-in\n");
        BepInEx.Paths.SetGameRoot(game);
        GameRuntime.Start(game);
        // The plug-in as Load leaves it on the stand-in game (the build check refuses it), with the game bridge made by hand.
        new BridgePlugin().Load();
        try
        {
            // As the generation modal opened on each example draft: its bid room is completed and shows each player as the draft does.
            var trader = new TradingClient(server.Http);
            var assets = await trader.Call("/api/bid/assets", null, null, default);
            foreach (var code in new[] { "A1B2C3", "D4E5F6" })
            {
                var room = await trader.Call(TradingClient.RoomPath(code), null, null, default);
                var draft = Assert.Single(await new DraftClient(server.Http).Search(code, default)).Draft!;
                Assert.Equal("completed", room.Get("room").Str("status"));
                Assert.Equal(draft.Players.OrderBy(p => p.Owner).Select(p => (p.Name, p.HeroSid, p.GoldDelta)), TradingParticipants.Build(room, assets).Select(p => (p.Name, p.Hero, p.Net)));
            }
            // As the panel's Import: the template with settings preset 1 and one artifact ban, then NativeGame.Import.
            var download = await new DraftClient(server.Http).Template("a1b2c3", default, true, "Jebus Cross.rmg.json", 1, ["excalibur_artifact"]);
            Assert.Equal(3, TournamentSettings.FromTemplate(download.Json)!.Revision);
            new NativeGame().Import(download);
            var file = Path.Combine(game, "MapTemplates", "user", "QuavoNor - Jebus Cross - A1B2C3 - artifactsBan-1.rmg.json");
            Assert.Equal(download.Json, File.ReadAllText(file));
            Assert.EndsWith("/QuavoNor - Jebus Cross - A1B2C3 - artifactsBan-1.rmg.json", BridgePlugin.AppliedPath);
        }
        finally { BridgePlugin.Instance = null; BridgePlugin.Language = "en"; }
    }
}
