/*
 * Tests that NativeGame finds the game's input and lobby methods by reflection, and the errors it
 * raises when a type or lobby member is absent.
 */
using System.Reflection;
using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Plugin;

/// <summary>NativeGame's look-ups of the game's input and lobby members, and their errors when something is missing.</summary>
public class NativeGameTests
{
    [Fact]
    public void FindsTheInputDispatcherContextsAndLobbyMembers()
    {
        var game = new NativeGame();
        // Exactly one input dispatcher is expected.
        Assert.Equal("kqd", Assert.Single(game.GameInputDispatchers).Name);
        // Sorting ordinally keeps the check independent of the order reflection returns the
        // methods in.
        Assert.Equal(new[] { "MapMain.MapInputContext", "cbe" }, game.GameInputContexts.Select(m => m.DeclaringType!.FullName).Order(StringComparer.Ordinal));
        Assert.Equal(("fs", "hsk"), (game.MapChangeBuilder.DeclaringType!.Name, game.MapChangeBuilder.Name));
        Assert.Equal(("gd", "hnr"), (game.LobbySubmitter.DeclaringType!.Name, game.LobbySubmitter.Name));
    }

    [Fact]
    public void MissingGameTypeFailsWithItsName()
    {
        // Find is private and static, so it is invoked by reflection, and its exception arrives
        // wrapped in TargetInvocationException.
        var find = typeof(NativeGame).GetMethod("Find", BindingFlags.Static | BindingFlags.NonPublic)!;
        var error = Assert.Throws<TargetInvocationException>(() => find.Invoke(null, ["Hex.InputSys.MissingDispatcher"])).InnerException;
        // The message is exactly the missing type's full name.
        Assert.Equal("Hex.InputSys.MissingDispatcher", Assert.IsType<TypeLoadException>(error).Message);
    }

    [Fact]
    public void LobbyLackingModeOrStartInfoFailsNamingTheMember()
    {
        var game = new NativeGame();
        // Anonymous objects act as lobbies, so each case leaves out one member.
        Assert.Contains("GameMode", Assert.Throws<MissingMemberException>(() => game.PrepareLobbySubmit(new { Name = "lobby" }, new qo())).Message);
        Assert.Contains("GameStartInfo", Assert.Throws<MissingMemberException>(() => game.PrepareLobbySubmit(new { GameMode = 2 }, new qo())).Message);
        // Modes 2 and 1000 read GameStartInfo; when it is present but null, the call fails with
        // lobby_start_info_missing.
        Assert.Equal("lobby_start_info_missing", Assert.Throws<InvalidOperationException>(() => game.PrepareLobbySubmit(new { GameMode = 1000, GameStartInfo = (object?)null }, new qo())).Message);
        // Other play modes return before reading anything else.
        game.PrepareLobbySubmit(new { GameMode = 1 }, new qo());
    }
}
