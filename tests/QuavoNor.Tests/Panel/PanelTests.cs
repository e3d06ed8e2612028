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
            shown.Frames(1);
            Assert.Empty(shown.Drawn); // the menu is still fading in
            Assert.True(shown.Opened());
            Assert.Equal(1f, ScMainMenu.me!.navigationAlpha.alpha);
        }
        using var hidden = new PanelHost(showAtStartup: false);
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

    [Theory, InlineData(true), InlineData(false)]
    public void Closes(bool fantasy)
    {
        using var host = new PanelHost(fantasy: fantasy);
        Assert.True(host.Opened());
        if (fantasy) host.ClickHeader("en", 17.5f, -17.5f); else host.Click("×");
        Thread.Sleep(350);
        host.Frames();
        Assert.Empty(host.Drawn);
        Assert.False(ImportWindow.BlocksGameInput());
    }
}
