/*
 * Tests that NativeGame.Import saves a downloaded template under MapTemplates/user, refuses nested
 * imports and foreign files, and sets the host's lobby map only in the right lobby. Each test
 * builds a StandInGame, starts it to get a NativeGame, and then inspects the saved file,
 * Plugin.AppliedPath, the lobby and the commands it sent.
 */
using System.Reflection;
using HarmonyLib;
using Hex;
using Hex.SharedLibrary.Commands.Lobby;
using QuavoNor.DraftBridge;
using QuavoNor.Tests.Core;
using BridgePlugin = QuavoNor.DraftBridge.Plugin;

namespace QuavoNor.Tests.Plugin;

/// <summary>NativeGame.Import on the stand-in game: the template goes through the game's file manager and into the host's lobby.</summary>
public class NativeGameImportTests
{
    /// <summary>
    /// Every import in this class is expected to write to this path.
    /// </summary>
    const string Saved = "MapTemplates/user/QuavoNor - Jebus Cross - ABC123.rmg.json";
    /// <summary>
    /// The picks always come from the default sample, even when a different JSON text is passed, as
    /// in the marker and hero_5 cases below.
    /// </summary>
    static DownloadedTemplate Download(string json) => new(TemplateDocument.ReadPicks(Samples.Template())!, json);
    /// <summary>
    /// Reads the saved file back through qv.bvyg and returns its (faction, hero) spawn pairs, or an
    /// empty array when jsy returns false.
    /// </summary>
    static (string, string)[] Spawns(string path) => qv.bvyg!.jsy(path, out var file) ? qv.bvyg.jsp(file).meta.spawns.spawns.Select(s => (s.factionSid, s.heroSid)).ToArray() : [];

    [Fact]
    public void SavesReadsBackAndSelectsTheTemplateInTheHostLobby()
    {
        using var stand = new StandInGame();
        var game = stand.Start();
        // The lobby and file explorer are created before the import, so the test checks that
        // already-open views receive the new template.
        var lobby = GameRuntime.CreateLobby(2);
        var picker = GameRuntime.OpenFileExplorer();
        var json = Samples.Template();
        // A lobby of mode 2 hosted by default receives the map, so the import reports LobbyUpdated
        // true.
        Assert.Equal(new ImportFeedback(true, null), game.Import(Download(json)));
        // The file is saved byte for byte as downloaded.
        Assert.Equal(json, stand.Text(Saved));
        Assert.Equal(new[] { ("human", "human_hero_2"), ("undead", "necro_hero_1") }, Spawns(Saved));
        Assert.Equal(Saved, BridgePlugin.AppliedPath);
        Assert.Equal(Saved, lobby.Map!.virtualPath);
        // Exactly one send took place, carrying exactly one command, and that command is the map
        // change.
        Assert.IsType<CmdLobbySetMap>(Assert.Single(Assert.Single(GameRuntime.LobbyPage.sent)));
        Assert.Contains(picker.entries, f => f.virtualPath == Saved);
    }

    /// <summary>
    /// Harmony patch methods are static, so this field passes the game to the postfix and carries
    /// its exception back to the test.
    /// </summary>
    static (NativeGame Game, Exception? Error) nested;
    static void ImportAgain() { try { nested.Game.Import(Download(Samples.Template())); } catch (Exception e) { nested.Error = e; } }

    [Fact]
    public void RefusesASecondImportWhileOneRunsButNotAfterOneFailed()
    {
        using var stand = new StandInGame();
        var game = stand.Start();
        var harmony = new Harmony("quavonor.tests.import");
        // Every call to qv.jtd during the first import triggers ImportAgain, so a second Import
        // starts while the first is still running.
        harmony.Patch(AccessTools.Method(typeof(qv), "jtd"), postfix: new HarmonyMethod(typeof(NativeGameImportTests).GetMethod(nameof(ImportAgain), BindingFlags.Static | BindingFlags.NonPublic)));
        nested = (game, null);
        try { Assert.False(game.Import(Download(Samples.Template())).LobbyUpdated); }
        finally { harmony.UnpatchAll(harmony.Id); }
        Assert.Equal("import_in_progress", Assert.IsType<InvalidOperationException>(nested.Error).Message);
        // A marker other than QuavoNor's makes the import throw; this is the failed import that
        // must not block the next one.
        Assert.Equal("invalid_template_marker", Assert.ThrowsAny<Exception>(() => game.Import(Download("{\"name\":\"Plain\",\"quavoNor\":{\"marker\":\"other\"}}"))).Message);
        // The next import runs, and overwrites the file the first one saved.
        Assert.Equal(new ImportFeedback(false, null), game.Import(Download(Samples.Template(draft: Samples.Draft(hero1: "human_hero_5")))));
        Assert.Equal("human_hero_5", Spawns(Saved)[0].Item2);
    }

    [Fact]
    public void LeavesAForeignFileAtItsPathAlone()
    {
        // A file with foreign content already sits at the save path before the game starts.
        using var stand = new StandInGame((Saved, "{\"name\":\"Mine\"}"));
        var game = stand.Start();
        Assert.Equal("output_file_not_owned", Assert.Throws<InvalidOperationException>(() => game.Import(Download(Samples.Template()))).Message);
        Assert.Equal("{\"name\":\"Mine\"}", stand.Text(Saved));
        // After the refused import, AppliedPath is still empty.
        Assert.Equal("", BridgePlugin.AppliedPath);
    }

    [Theory]
    [InlineData(false, 2)]
    [InlineData(true, 1)]
    public void SavesButLeavesALobbyItDoesNotHostOrOfAnotherMode(bool host, int mode)
    {
        using var stand = new StandInGame();
        var game = stand.Start();
        var lobby = GameRuntime.CreateLobby(mode);
        GameRuntime.LobbyPage.host = host;
        Assert.Equal(new ImportFeedback(false, null), game.Import(Download(Samples.Template())));
        // The template is still saved and recorded as applied.
        Assert.Equal(Saved, BridgePlugin.AppliedPath);
        // The lobby keeps its earlier map and nothing is sent.
        Assert.Equal("MapTemplates/Two Players.rmg.json", lobby.Map!.virtualPath);
        Assert.Empty(GameRuntime.LobbyPage.sent);
    }
}
