using System.Text.RegularExpressions;
using QuavoNor.DraftBridge;
using UnityEngine;
using static QuavoNor.Tests.Panel.PanelHost;

namespace QuavoNor.Tests.Panel;

/// <summary>
/// Issue 6: every screen finds its texts and images. A key missing from strings.json draws trade_wait's text instead; a missing or
/// unreadable resource logs a warning (theme atlases, logo, contact icons), throws out of OnGUI (strings.json, contacts.json; the
/// host logs it), or leaves its texture unset (map-draft dust, fantasy contact icons). Offline catalogs and the fonts, which the
/// repository leaves out, are the only warnings allowed.
/// </summary>
public class PanelResourceTests
{
    static readonly Regex RawKey = new("^[a-z][a-z0-9]*(_[a-z0-9]+)+$");
    static readonly string[] Allowed = ["QuavoNor disabled: unsupported_game_build", "Merriweather ", "Template catalog: ", "Settings catalog: ", "Names catalog: "];

    [Theory, InlineData(true, "en"), InlineData(false, "en"), InlineData(true, "ru"), InlineData(false, "ru")]
    public void DrawsEveryScreenWithItsTextsAndResources(bool fantasy, string language)
    {
        using var host = new PanelHost(fantasy: fantasy, language: language);
        string T(string key) => S(language, key);
        void Screen(string marker)
        {
            Assert.Contains(marker, host.Texts);
            Assert.DoesNotContain(host.Texts, t => t.Contains(T("trade_wait")) || RawKey.IsMatch(t) || Strings[language].ContainsKey(t));
        }
        Assert.True(host.Opened());
        Screen(T("search_section"));
        if (fantasy) host.ClickHeader(language, 16, 34); // the sound button opens the feedback settings
        else host.Click(T("no_settings") + " ▾"); // the settings preset list
        Screen(fantasy ? T("feedback_title") : T("no_settings"));
        if (fantasy) { BepInEx.Host.Runner.Key(KeyCode.Escape); host.Frames(); }
        host.Click(T("trade_tab"));
        Screen(T("trade_create"));
        host.Click(T("map_draft_tab"));
        Screen(T("map_draft_create_title"));
        Assert.DoesNotContain(host.Log.Split('\n'), l => (l.Contains("[Warning") || l.Contains("[Error")) && !Allowed.Any(l.Contains));
        Assert.NotNull(host.Field("logo"));
        Assert.Equal(!fantasy, host.Field("mapDraftDust") is not null); // the fantasy landing has no dust; its rooms load it
        Assert.Equal(3, ((Dictionary<string, Texture2D>)host.Field("contactIcons")!).Values.Count(icon => icon is not null));
        Assert.Equal(fantasy, ((FantasyTheme)host.Field("fantasyTheme")!).Ready);
    }
}
