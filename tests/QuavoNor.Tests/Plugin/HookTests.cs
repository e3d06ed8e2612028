/*
 * Starts StandInGame with the given template files and the hooks patched in, then calls the game's
 * own methods and checks what the Plugin hooks change. Cases cover the spawn metadata of marked
 * templates, the template and settings a new lobby preselects, which templates yield room
 * settings, which lobby modes carry those settings on submit, and the host's map change batch.
 */
using Hex;
using Hex.GameHub.Lobby;
using Hex.SharedLibrary.Commands.Lobby;
using Hex.SharedLibrary.Models.Lobby;
using QuavoNor.Tests.Core;
using BridgePlugin = QuavoNor.DraftBridge.Plugin;

namespace QuavoNor.Tests.Plugin;

/// <summary>Plugin's hooks patched onto the stand-in game's methods as Load patches them, run by the game's own calls.</summary>
public class HookTests
{
    const string Managed = "MapTemplates/user/QuavoNor - Jebus Cross - ABC123.rmg.json", Plain = "MapTemplates/Two Players.rmg.json";
    /// <summary>
    /// Tournament's MapSpeed 3, TurnTime 90 and TimerEnabled true make Patched. BattleSpeed is not
    /// set and stays at Default's 1.
    /// </summary>
    static readonly string Tournament = Samples.Template(settings: Samples.Settings(new() { ["MapSpeed"] = 3 }, new() { ["TurnTime"] = 90, ["TimerEnabled"] = true }));
    /// <summary>
    /// A path that jsy cannot find fails the test with its name, instead of passing a null file on.
    /// </summary>
    static qo File(string path) => qv.bvyg!.jsy(path, out var file) ? file : throw new FileNotFoundException(path);
    static (int, int, int, bool) Settings(GameStartInfo s) => (s.MapSpeed, s.BattleSpeed, s.SideTimerSettings.TurnTime, s.SideTimerSettings.TimerEnabled);
    static readonly (int, int, int, bool) Default = (1, 1, 120, false), Patched = (3, 1, 90, true);

    [Fact]
    public void MetadataHookFillsTheSpawnsOfMarkedTemplatesOnly()
    {
        using var stand = new StandInGame((Managed, Samples.Template()), ("MapTemplates/user/Broken.rmg.json", Samples.Template(marker: "other")));
        stand.Start(hooks: true);
        (string, string)[] Spawns(string path) => qv.bvyg!.jsp(File(path)).meta.spawns.spawns.Select(s => (s.factionSid, s.heroSid)).ToArray();
        Assert.Equal(new[] { ("human", "human_hero_2"), ("undead", "necro_hero_1") }, Spawns(Managed));
        // The plain template and the user template with the other marker keep empty spawns, and
        // the latter logs a FormatException rejection.
        Assert.All(Spawns(Plain).Concat(Spawns("MapTemplates/user/Broken.rmg.json")), s => Assert.Equal(("", ""), s));
        Assert.Contains("Marked template metadata rejected: FormatException", stand.Log);
    }

    [Fact]
    public void NewLobbyPreselectsTheAppliedTemplateWithItsSettings()
    {
        using var stand = new StandInGame((Managed, Tournament));
        stand.Start(hooks: true);
        BridgePlugin.SetAppliedPath(Managed);
        var lobby = GameRuntime.CreateLobby(2);
        var request = Assert.Single(GameRuntime.LobbyCreator.requests);
        // With Managed applied, the lobby request and the created lobby both get Patched settings.
        Assert.Equal((Managed, Patched), (request.File.virtualPath, Settings(request.StartInfo)));
        Assert.Equal(Patched, Settings(lobby.GameStartInfo));
    }

    [Fact]
    public void DefaultTemplateStaysTheGamesWithoutAMatchingAppliedTemplate()
    {
        using var stand = new StandInGame((Managed, Tournament), ("MapTemplates/user/Renamed.rmg.json", Tournament));
        stand.Start(hooks: true);
        // Campaign mode with Managed applied, no applied path, and a user file with Tournament's
        // content under another name all keep Plain.
        foreach (var (mode, applied) in new[] { (EGameMode.Campaign, Managed), (EGameMode.AdventureMap, ""), (EGameMode.AdventureMap, "MapTemplates/user/Renamed.rmg.json") })
        {
            BridgePlugin.SetAppliedPath(applied);
            Assert.Equal(Plain, ckg.rww(mode, qv.bvyg!)!.virtualPath);
        }
    }

    [Fact]
    public void RoomSettingsComeOnlyFromAManagedTemplateWithKnownSpeeds()
    {
        var fast = Samples.Template(settings: Samples.Settings(new() { ["MapSpeed"] = 7 }, new()));
        using var stand = new StandInGame((Managed, Tournament), ("MapTemplates/user/Fast.rmg.json", fast));
        stand.Start(hooks: true);
        Assert.Equal(Patched, Settings(cjt.rux(File(Managed), 2)));
        Assert.Equal(Default, Settings(cjt.rux(File(Plain), 2)));
        // MapSpeed 7 is refused with unsupported_speed_code, so Fast gives Default, just like the
        // plain template.
        Assert.Equal(Default, Settings(cjt.rux(File("MapTemplates/user/Fast.rmg.json"), 2)));
        Assert.Contains("Tournament settings rejected: unsupported_speed_code", stand.Log);
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(2, true)]
    [InlineData(1000, true)]
    [InlineData(1, false)]
    public void LobbySubmitCarriesTheSettingsInTeamAllPickAndFreeForAll(int mode, bool carried)
    {
        using var stand = new StandInGame((Managed, Tournament));
        stand.Start(hooks: true);
        // Modes 0, 2 and 1000 carry Patched in the single request, while mode 1 keeps Default.
        GameRuntime.LobbyCreator.hnr(new LobbyState { GameMode = mode }, File(Managed), "Lobby");
        Assert.Equal(carried ? Patched : Default, Settings(Assert.Single(GameRuntime.LobbyCreator.requests).StartInfo));
    }

    [Fact]
    public void HostsMapChangeBatchCarriesTheSettings()
    {
        using var stand = new StandInGame((Managed, Tournament));
        stand.Start(hooks: true);
        var lobby = GameRuntime.CreateLobby(2);
        // The value in before is read ahead of the map change, and the test checks that it still
        // holds Default after the lobby's info turns Patched.
        var before = lobby.GameStartInfo;
        GameRuntime.LobbyPage.hjs(File(Managed), 2);
        Assert.Collection(GameRuntime.LobbyPage.sent.Single(), c => Assert.IsType<CmdLobbySetMap>(c), c => Assert.Equal(Patched, Settings(Assert.IsType<CmdLobbySetStartInfoSettings>(c).settings)));
        Assert.Equal((Patched, Default), (Settings(lobby.GameStartInfo), Settings(before)));
        // The plain map, and then the managed map once host is false, each send a batch holding
        // only CmdLobbySetMap.
        GameRuntime.LobbyPage.hjs(File(Plain), 2);
        GameRuntime.LobbyPage.host = false;
        GameRuntime.LobbyPage.hjs(File(Managed), 2);
        Assert.All(GameRuntime.LobbyPage.sent.Skip(1), batch => Assert.IsType<CmdLobbySetMap>(Assert.Single(batch)));
    }
}
