// Tests of InstallerEngine: Steam's VDF files, the game lookup across libraries, BepInEx.cfg and archive paths.
using System;
using System.IO;
using QuavoNor.Installer;
using Xunit;

namespace QuavoNor.Tests.Installer;

public sealed class SteamLookupTests : InstallerTestFiles
{
    [Fact]
    public void ParseVdfReadsNestedKeysCommentsAndEscapes()
    {
        // Covers a // comment line, nested blocks, tab and space separators, \" and \\ escapes,
        // and the unquoted tokens of UserConfig.
        var vdf = InstallerEngine.ParseVdf("// comment\n\"AppState\"\n{\n\t\"appid\"\t\t\"3105440\"\n\t\"name\" \"a \\\"b\\\" c\\\\d\"\n\tUserConfig { language russian }\n}\n");
        // "AppState" is read as "appstate" and "appid" as "APPID", so key lookups ignore case.
        var app = (System.Collections.Generic.Dictionary<string, object>)vdf["appstate"];
        Assert.Equal("3105440", app["APPID"]);
        Assert.Equal("a \"b\" c\\d", app["name"]);
        Assert.Equal("russian", ((System.Collections.Generic.Dictionary<string, object>)app["UserConfig"])["language"]);
        // An unclosed block, an unterminated string and a stray closing brace each throw
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => InstallerEngine.ParseVdf("\"AppState\" { \"appid\" \"1\""));
        Assert.Throws<InvalidDataException>(() => InstallerEngine.ParseVdf("\"unclosed"));
        Assert.Throws<InvalidDataException>(() => InstallerEngine.ParseVdf("}"));
    }

    /// <summary>
    /// An appmanifest ACF body with the game's app id and the given installdir; the doubled braces
    /// are literal braces.
    /// </summary>
    static string Manifest(string installDir) => $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{InstallerEngine.SteamAppId}\"\n\t\"installdir\"\t\t\"{installDir}\"\n}}\n";

    [Fact]
    public void FindSteamGameFollowsLibraryFoldersAndSkipsABadInstallDir()
    {
        string steam = NewDir(), second = NewDir();
        Write(steam, "steamapps/libraryfolders.vdf", $"\"libraryfolders\"\n{{\n\t\"0\" {{ \"path\" \"{steam}\" }}\n\t\"1\" {{ \"path\" \"{second}\" }}\n}}\n");
        // The installdir "../outside" climbs out of steamapps/common.
        Write(steam, $"steamapps/appmanifest_{InstallerEngine.SteamAppId}.acf", Manifest("../outside"));
        // A real game waits at the path that installdir points to, so the null below shows the
        // path was refused, not that it was missing.
        NewGame(steam, "steamapps/outside");
        // The empty entry is skipped. The second library has no manifest yet, so no game is found.
        Assert.Null(InstallerEngine.FindSteamGame(new[] { "", steam }));
        Write(second, $"steamapps/appmanifest_{InstallerEngine.SteamAppId}.acf", Manifest("The Game"));
        string game = NewGame(second, "steamapps/common/The Game");
        // The null entry and the missing folder are skipped. The game is reached through the first
        // library's list, which names the second library.
        Assert.Equal(game, InstallerEngine.FindSteamGame(new[] { null, Path.Combine(steam, "missing"), steam }));
        // A folder that already holds the game is returned as it is.
        Assert.Equal(game, InstallerEngine.FindSteamGame(new[] { game }));
    }

    [Fact]
    public void FindSteamGameReadsTheOldLibraryListAndWantsTheAppId()
    {
        string steam = NewDir(), second = NewDir();
        // The old list format: numbered keys hold library paths directly, beside a key that is not
        // a library.
        Write(steam, "config/libraryfolders.vdf", $"\"LibraryFolders\" {{ \"TimeNextStatsReport\" \"1\" \"1\" \"{second}\" }}");
        // The manifest carries app id 42, so the manifest's file name alone must not be enough.
        Write(second, $"steamapps/appmanifest_{InstallerEngine.SteamAppId}.acf", Manifest("Game").Replace(InstallerEngine.SteamAppId, "42"));
        NewGame(second, "steamapps/common/Game");
        Assert.Null(InstallerEngine.FindSteamGame(new[] { steam }));
        Write(second, $"steamapps/appmanifest_{InstallerEngine.SteamAppId}.acf", Manifest("Game"));
        // Once the app id matches, the game is found under the second library's steamapps/common.
        Assert.Equal(Path.Combine(second, "steamapps", "common", "Game"), InstallerEngine.FindSteamGame(new[] { steam }));
    }

    /// <summary>
    /// When the Enabled key is present, only its value changes. When it is missing, "Enabled =
    /// false" goes at the end of the matching section, whose name may differ in case and carry a ;
    /// comment. With no such section, a blank line and a new section are added in the file's own
    /// line ending. A newline is added where the text lacks a final one.
    /// </summary>
    [Theory]
    [InlineData("[General]\nX = 1\n\n[Logging.Console]\nEnabled = true\nLogLevel = All\n\n[Other]\nY = 2\n", "[General]\nX = 1\n\n[Logging.Console]\nEnabled = false\nLogLevel = All\n\n[Other]\nY = 2\n")]
    [InlineData("[logging.console] ; the console\nLogLevel = All\n[Other]\nY = 2", "[logging.console] ; the console\nLogLevel = All\nEnabled = false\n[Other]\nY = 2\n")]
    [InlineData("[General]\r\nX = 1\r\n", "[General]\r\nX = 1\r\n\r\n[Logging.Console]\r\nEnabled = false\r\n")]
    [InlineData("[General]\nX = 1", "[General]\nX = 1\n\n[Logging.Console]\nEnabled = false\n")]
    public void DisableConsoleTurnsTheConsoleOffWithOrWithoutItsSection(string config, string expected) =>
        Assert.Equal(expected, InstallerEngine.DisableConsole(config));

    [Theory]
    [InlineData("../outside.dll")]
    [InlineData("BepInEx/../../outside.dll")]
    [InlineData("/etc/passwd")]
    [InlineData("\\windows\\winhttp.dll")]
    [InlineData("C:/winhttp.dll")]
    [InlineData("../game2/winhttp.dll")]
    [InlineData("")]
    public void SafeTargetRefusesAPathOutOfTheFolder(string relative)
    {
        // The game folder is a not-yet-made subfolder, so "../game2" points at a sibling whose
        // name only begins like it.
        string game = Path.Combine(NewDir(), "game");
        Assert.Throws<InvalidDataException>(() => InstallerEngine.SafeTarget(game, relative));
    }

    [Fact]
    public void SafeTargetKeepsAPathInsideTheFolder()
    {
        string game = NewDir();
        // Mixed separators in the relative path come back joined with the platform's separator.
        Assert.Equal(Path.Combine(game, "BepInEx", "core", "BepInEx.Core.dll"), InstallerEngine.SafeTarget(game, "BepInEx\\core/BepInEx.Core.dll"));
    }
}
