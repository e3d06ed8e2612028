// Tests of InstallerEngine: the checked extraction of the payload and the install with its backups and rollback.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using QuavoNor.Installer;
using Xunit;

namespace QuavoNor.Tests.Installer;

/// <summary>
/// Inherits InstallerTestFiles, so every folder a test makes through NewDir or NewGame is deleted
/// when xUnit disposes the test class after that test.
/// </summary>
public sealed class InstallTests : InstallerTestFiles
{
    [Fact]
    public void ExtractWritesACheckedPackage()
    {
        string target = NewDir();
        // The plug-in package is extracted with the third argument true. Each entry's text is its
        // own name, so the loop proves that every entry landed at its own relative path.
        InstallerEngine.Extract(Plugin(), target, true);
        foreach (var entry in PluginEntries) Assert.Equal(entry, File.ReadAllText(Path.Combine(target, entry)));
        // The runtime package carries no SHA256.json and goes over the same folder with the flag
        // false; the winhttp.dll text shows the file was written.
        InstallerEngine.Extract(Runtime(), target, false);
        Assert.Equal("new winhttp", File.ReadAllText(Path.Combine(target, "winhttp.dll")));
    }

    [Fact]
    public void ExtractRefusesAChecksumMismatchAnUnlistedFileAndAnIncompletePackage()
    {
        // The first entry's listed hash is replaced by a 64-character string that is not its
        // digest, so the check must fail on that file.
        var wrong = Assert.Throws<InvalidDataException>(() => InstallerEngine.Extract(Plugin(hashes: m => { m[PluginEntries[0]] = new string('0', 64); return m; }), NewDir(), true));
        Assert.Equal("Plugin checksum mismatch", wrong.Message);
        // The fifth file stays in the zip but its hash is taken out of the manifest. This gives
        // the same message as a wrong hash, so an unlisted file is refused like a changed one.
        var unlisted = Assert.Throws<InvalidDataException>(() => InstallerEngine.Extract(Plugin(hashes: m => { m.Remove(PluginEntries[4]); return m; }), NewDir(), true));
        Assert.Equal("Plugin checksum mismatch", unlisted.Message);
        // Only the first two entries, with a manifest that matches them: every checksum passes,
        // and the package is refused as incomplete instead.
        var incomplete = Assert.Throws<InvalidDataException>(() => InstallerEngine.Extract(Plugin(PluginEntries.Take(2)), NewDir(), true));
        Assert.Equal("Incomplete plugin package", incomplete.Message);
        // The entry name climbs out of the target with "..". The target is a "game" subfolder that
        // does not exist yet, and the extraction refuses the name with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => InstallerEngine.Extract(Zip(new[] { ("../outside.dll", "x") }), Path.Combine(NewDir(), "game"), false));
    }

    /// <summary>
    /// Builds a game folder as an earlier install leaves it: an old winhttp.dll, a config with the
    /// console on, an old plug-in folder and a pending update. The install must back up or move
    /// each of these.
    /// </summary>
    string OldGame()
    {
        string game = NewGame();
        Write(game, "winhttp.dll", "old winhttp");
        Write(game, "BepInEx/config/BepInEx.cfg", "[Logging.Console]\nEnabled = true\n");
        Write(game, "BepInEx/plugins/QuavoNorDraftBridge/Old.dll", "old plug-in");
        Write(game, "BepInEx/QuavoNorUpdates/pending/Update.zip", "pending");
        return game;
    }

    [Fact]
    public void InstallWritesTheFilesBacksUpWhatItOverwritesAndMovesTheOldFoldersAside()
    {
        string game = OldGame();
        var progress = new List<int>();
        // Install returns the path of its transaction folder; progress.Add records every progress
        // value it reports.
        string transaction = InstallerEngine.Install(game, Runtime(), Plugin(), progress.Add);
        foreach (var entry in PluginEntries) Assert.Equal(entry, File.ReadAllText(Path.Combine(game, entry)));
        Assert.Equal("new winhttp", File.ReadAllText(Path.Combine(game, "winhttp.dll")));
        Assert.Equal("core", File.ReadAllText(Path.Combine(game, "BepInEx/core/BepInEx.Core.dll")));
        // Only the Enabled value of the console section changes; the rest of the config text
        // stays.
        Assert.Equal("[Logging.Console]\nEnabled = false\n", File.ReadAllText(Path.Combine(game, "BepInEx/config/BepInEx.cfg")));
        // The transaction is a subfolder of BepInEx/QuavoNorInstallerBackups, which Snapshot
        // leaves out.
        Assert.StartsWith(Path.Combine(game, "BepInEx", "QuavoNorInstallerBackups") + Path.DirectorySeparatorChar, transaction);
        // original/ keeps the earlier text of each file the install overwrote, under its
        // game-relative path.
        Assert.Equal("old winhttp", File.ReadAllText(Path.Combine(transaction, "original/winhttp.dll")));
        Assert.Equal("[Logging.Console]\nEnabled = true\n", File.ReadAllText(Path.Combine(transaction, "original/BepInEx/config/BepInEx.cfg")));
        // The old plug-in folder and the pending updates are gone from the game, yet the checks
        // below find their files under moved/, so nothing was deleted.
        Assert.False(Directory.Exists(Path.Combine(game, "BepInEx/plugins/QuavoNorDraftBridge")));
        Assert.False(Directory.Exists(Path.Combine(game, "BepInEx/QuavoNorUpdates/pending")));
        Assert.Equal("old plug-in", File.ReadAllText(Path.Combine(transaction, "moved/BepInEx/plugins/QuavoNorDraftBridge/Old.dll")));
        Assert.Equal("pending", File.ReadAllText(Path.Combine(transaction, "moved/BepInEx/QuavoNorUpdates/pending/Update.zip")));
        // installed-files.txt is split on '\n'. The exact count of eight pieces ties this test to
        // what the engine lists and how it ends the list.
        var installed = File.ReadAllText(Path.Combine(transaction, "installed-files.txt")).Split('\n');
        Assert.Equal(8, installed.Length);
        Assert.Contains("winhttp.dll", installed);
        // Only the first and last values are fixed: reports start at 20 and finish at 100.
        Assert.Equal(new[] { 20, 100 }, new[] { progress.First(), progress.Last() });
    }

    [Fact]
    public void TheBuiltPackageInstallsTheAssembliesTheCoreLoads()
    {
        string game = NewGame();
        // Loads the installer built in the repo's Debug net48 output. That project must be built
        // first. Repo is the nearest parent folder holding QuavoNor.sln.
        string exe = Path.Combine(QuavoNor.Tests.Online.LeagueServerFixture.Repo, "QuavoNor.Installer", "bin", "Debug", "net48", "QuavoNor.Installer.exe");
        using (var plugin = Assembly.LoadFile(exe).GetManifestResourceStream("Plugin.zip")) InstallerEngine.Install(game, Runtime(), plugin, p => { });
        // Every assembly the installed core references that the runtime lacks stands beside it.
        string folder = Path.Combine(game, "BepInEx", "plugins", "QuavoNor"), runtime = Path.GetDirectoryName(typeof(object).Assembly.Location);
        // Names each reference of the installed core as a .dll. A name counts as outside when no
        // file of that name sits in the folder of the test runtime's core library.
        var outside = Assembly.LoadFile(Path.Combine(folder, "QuavoNor.Core.dll")).GetReferencedAssemblies().Select(a => a.Name + ".dll").Where(n => !File.Exists(Path.Combine(runtime, n))).ToArray();
        // Guards against a filter that keeps nothing, which would let the Assert.All below pass
        // with no check made.
        Assert.Contains("System.Security.Cryptography.ProtectedData.dll", outside);
        Assert.All(outside, n => Assert.True(File.Exists(Path.Combine(folder, n)), n));
    }

    [Fact]
    public void InstallRollsAllBackWhenAStepFails()
    {
        string game = OldGame();
        var before = Snapshot(game);
        int copies = 0;
        // Throws on the third progress report strictly between 30 and 100. The install then fails
        // partway through its work, and the same IOException must reach the caller after rollback.
        var error = Assert.Throws<IOException>(() => InstallerEngine.Install(game, Runtime(), Plugin(), p => { if (p > 30 && p < 100 && ++copies == 3) throw new IOException("disk full"); }));
        Assert.Equal("disk full", error.Message);
        // Snapshot leaves out the backups, so equality means every file outside them has its old
        // text again and no new file stays behind.
        Assert.Equal(before, Snapshot(game));
        // An incomplete package fails before anything in the game folder changes.
        Assert.Throws<InvalidDataException>(() => InstallerEngine.Install(game, Runtime(), Plugin(PluginEntries.Take(2)), p => { }));
        Assert.Equal(before, Snapshot(game));
        // A new empty folder lacks the game files, so Install refuses it with the message
        // "invalid_game".
        Assert.Equal("invalid_game", Assert.Throws<InvalidOperationException>(() => InstallerEngine.Install(NewDir(), Runtime(), Plugin(), p => { })).Message);
    }
}
