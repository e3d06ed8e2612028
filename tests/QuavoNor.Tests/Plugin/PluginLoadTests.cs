using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BridgePlugin = QuavoNor.DraftBridge.Plugin;

namespace QuavoNor.Tests.Plugin;

/// <summary>Plugin.Load on the stand-in game: what it does before the game-build check, and the check refusing the game.</summary>
public class PluginLoadTests
{
    /// <summary>
    /// This is the plug-in's own config file, which Load rewrites.
    /// </summary>
    const string Config = "BepInEx/config/ru.quavonor.cfg";

    [Fact]
    public void ResetsTheLaunchStateThenRefusesTheStandInGame()
    {
        // The config starts with values left over from an earlier launch.
        using var game = new StandInGame((Config, "[Search]\nLastValue = ABC123\n[Import]\nSettingsPresetId = 4\nBaseTemplate = Other.rmg.json\nAppliedTemplate = MapTemplates/user/Old.rmg.json\n[Interface]\nShowAtStartup = false\n"));
        // The component count is taken first, so the refused load can be shown to add none.
        var components = IL2CPPChainloader.Components.Count;
        game.Load();
        // The search query, preset and applied path are cleared, and the base template is reset to
        // Jebus Cross.
        Assert.Equal(("", 0, "Jebus Cross.rmg.json", ""), (BridgePlugin.LastQuery, BridgePlugin.LastSettingsPreset, BridgePlugin.LastBase, BridgePlugin.AppliedPath));
        // ShowAtStartup is not part of the reset and stays false.
        Assert.False(BridgePlugin.ShowAtStartup);
        Assert.All(new[] { "LastValue = \n", "SettingsPresetId = 0\n", "BaseTemplate = Jebus Cross.rmg.json\n", "AppliedTemplate = \n", "ShowAtStartup = false\n" }, line => Assert.Contains(line, game.Text(Config)));
        // The reset is logged before the build check refuses the game.
        Assert.Matches("(?s)Launch state reset.*QuavoNor disabled: unsupported_game_build", game.Log);
        Assert.Null(BridgePlugin.Game);
        Assert.Equal(components, IL2CPPChainloader.Components.Count);
    }

    [Theory]
    [InlineData("", "ru")]
    [InlineData("[Interface]\nPreferredLanguage = en\n", "en")]
    public void ThePreservedLanguageFileSuppliesOnlyTheDefault(string own, string language)
    {
        const string preserved = "[Interface]\nPreferredLanguage = ru\n";
        using var game = new StandInGame(("BepInEx/config/ru.quavonor.draftbridge.cfg", preserved), (Config, own));
        game.Load();
        BridgePlugin.RefreshLanguage();
        Assert.Equal(language, BridgePlugin.Language);
        // The older file is only read, never rewritten.
        Assert.Equal(preserved, game.Text("BepInEx/config/ru.quavonor.draftbridge.cfg"));
    }

    [Fact]
    public void SwitchesOffUnityLogListeningWithOneWarning()
    {
        using var game = new StandInGame(("BepInEx/config/BepInEx.cfg", "[Logging]\nUnityLogListening = true\n"));
        game.Load();
        Assert.Contains("UnityLogListening = false", game.Text("BepInEx/config/BepInEx.cfg"));
        Paths.SetGameRoot(game.Folder);
        // The second load finds listening already false.
        game.Load();
        // Two loads produce only one warning.
        Assert.Single(Regex.Matches(game.Log, "UnityLogListening disabled for the next launch"));
    }
}
