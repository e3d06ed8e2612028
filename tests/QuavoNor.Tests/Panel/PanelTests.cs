/*
 * Drives the panel frame by frame through PanelHost, with one host per test in a using block so
 * that Dispose resets the statics the panel changes before the next test starts. The tests check
 * opening at the main menu, the interface FantasyUI picks, language switching, typing, the details
 * toggle on a larger screen and closing.
 */
using Hex.MainMenu;
using QuavoNor.DraftBridge;
using static QuavoNor.Tests.Panel.PanelHost;
using BridgePlugin = QuavoNor.DraftBridge.Plugin;

namespace QuavoNor.Tests.Panel;

/// <summary>The panel driven frame by frame through the stand-in Unity, started as the plug-in starts it past its build check.</summary>
public class PanelTests
{
    [Fact]
    public void OpensAtTheMainMenuOnlyWhenShowAtStartupIsSet()
    {
        using (var shown = new PanelHost(showAtStartup: true))
        {
            // One frame right after start draws nothing, and Opened then keeps running frames
            // until something is drawn.
            shown.Frames(1);
            Assert.Empty(shown.Drawn); // the menu is still fading in
            Assert.True(shown.Opened());
            Assert.Equal(1f, ScMainMenu.me!.navigationAlpha.alpha);
        }
        using var hidden = new PanelHost(showAtStartup: false);
        // Opened(40) runs up to forty frames of about 15 ms each, plus its 300 ms wait, and with
        // ShowAtStartup false the panel must still draw nothing.
        Assert.False(hidden.Opened(40)); // past two probes of the ready menu
    }

    [Theory, InlineData(true), InlineData(false)]
    public void DrawsTheInterfaceFantasyUiChooses(bool fantasy)
    {
        using var host = new PanelHost(fantasy: fantasy);
        Assert.True(host.Opened());
        Assert.Equal(fantasy, host.Texts.Contains(S("en", "fantasy_version", BridgePlugin.Version)));
        Assert.Equal(!fantasy, host.Texts.Contains(S("en", "title", BridgePlugin.Version)));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void SwitchesLanguage(bool fantasy)
    {
        using var host = new PanelHost(fantasy: fantasy);
        Assert.True(host.Opened());
        Assert.Contains("Trades", host.Texts);
        host.Click("RU");
        Assert.Equal("ru", BridgePlugin.Language);
        Assert.Contains("Торги", host.Texts);
        Assert.DoesNotContain("Trades", host.Texts);
        // The choice is written back to the PreferredLanguage line of the config file, and Dispose
        // resets Language to en so the next host starts in English.
        Assert.Contains("PreferredLanguage = ru", File.ReadAllText(Path.Combine(host.Folder, "BepInEx", "config", BridgePlugin.Id + ".cfg")));
        host.Click("EN");
        Assert.Contains("Trades", host.Texts);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void TakesTypedTextInTheSearchBox(bool fantasy)
    {
        using var host = new PanelHost(fantasy: fantasy);
        Assert.True(host.Opened());
        host.Click(S("en", "hint"));
        Assert.True(ImportWindow.KeyboardCaptured);
        BepInEx.Host.Runner.Type("ABC123");
        host.Frames();
        Assert.Contains("ABC123", host.Texts);
    }

    [Fact]
    public void TheDetailsToggleOpensAndClosesTheResultsPopup()
    {
        // On a larger screen the panel is drawn at another density, and the toggle scales with it.
        var screen = (UnityEngine.Screen.width, UnityEngine.Screen.height);
        (UnityEngine.Screen.width, UnityEngine.Screen.height) = (2560, 1440);
        try
        {
            using var host = new PanelHost();
            Assert.True(host.Opened());
            var draft = new Draft(1, "ABC123", "2025-01-10T18:00:00Z", [new(1, "Aster", "human", "human_hero_2", 250), new(2, "Borin", "undead", "necro_hero_1", -250)], []);
            host.Set("results", new SearchItem[] { new("ABC123", "Aster", "Borin", draft.UpdatedAt, draft, null) });
            host.Frames();
            host.Click("Aster vs Borin");
            host.Click(S("en", "fantasy_details"));
            Assert.Equal(true, host.Field("fantasyDetailsOpen"));
            host.Click(S("en", "fantasy_details"));
            Assert.Equal(false, host.Field("fantasyDetailsOpen"));
        }
        finally { (UnityEngine.Screen.width, UnityEngine.Screen.height) = screen; }
    }

    [Theory, InlineData(true), InlineData(false)]
    public void Closes(bool fantasy)
    {
        using var host = new PanelHost(fantasy: fantasy);
        Assert.True(host.Opened());
        // The fantasy close icon sits 17.5 units left of the header's right edge and 17.5 above
        // the version line, scaled by the header's density. The classic header draws a × button
        // instead.
        if (fantasy) host.ClickHeader("en", 17.5f, -17.5f); else host.Click("×");
        Thread.Sleep(350);
        host.Frames();
        Assert.Empty(host.Drawn);
        Assert.False(ImportWindow.BlocksGameInput());
    }
}
