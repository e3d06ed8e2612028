using System.Security.Cryptography;
using System.Text.Json;
using BepInEx.Host;
using QuavoNor.DraftBridge.Updates;

namespace QuavoNor.Tests.Plugin;

/// <summary>The update patcher (the built QuavoNor.Updater.dll) in the host: a staged update is applied before plug-ins load.</summary>
public class UpdatePatcherTests
{
    const string Installed = "BepInEx/plugins/QuavoNor", Pending = "BepInEx/QuavoNorUpdates/pending";
    static string Built(string name) => Path.Combine(AppContext.BaseDirectory, name);

    /// <summary>The updater built beside the tests: the same configuration's output of QuavoNor/Updater.</summary>
    static string Updater()
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        var repo = output;
        while (!File.Exists(Path.Combine(repo.FullName, "QuavoNor.sln"))) repo = repo.Parent!;
        return Path.Combine(repo.FullName, "QuavoNor", "Updater", "bin", output.Parent!.Name, "net6.0", "QuavoNor.Updater.dll");
    }

    /// <summary>A game folder with the patcher, an installed QuavoNor.Core.dll and an old QuavoNor.dll, and the built pair staged
    /// as UpdateClient.Stage leaves it; tamper changes a staged file after its manifest entry was made.</summary>
    static StandInGame Staged(bool tamper)
    {
        var stand = new StandInGame();
        string In(string folder, string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(stand.Folder, folder)).FullName, name);
        File.Copy(Updater(), In("BepInEx/patchers/QuavoNorUpdater", "QuavoNor.Updater.dll"));
        File.Copy(Built("QuavoNor.Core.dll"), In(Installed, "QuavoNor.Core.dll"));
        File.WriteAllText(In(Installed, "QuavoNor.dll"), "0.5.19");
        var files = UpdateRelease.Names.Select(name => { File.Copy(Built(name), In(Pending, name)); var bytes = File.ReadAllBytes(Built(name)); return new UpdateFile(name, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()); }).ToArray();
        File.WriteAllText(In(Pending, "manifest.json"), JsonSerializer.Serialize(new UpdateRelease("0.5.21", files), UpdateRelease.Json));
        if (tamper) using (var file = File.OpenWrite(In(Pending, "QuavoNor.dll"))) file.WriteByte(0);
        return stand;
    }

    [Fact]
    public void AppliesAStagedUpdateBeforeThePlugInLoads()
    {
        using var stand = Staged(false);
        Runner.Start(stand.Folder);
        Assert.Equal(File.ReadAllBytes(Built("QuavoNor.dll")), File.ReadAllBytes(Path.Combine(stand.Folder, Installed, "QuavoNor.dll")));
        Assert.False(Directory.Exists(Path.Combine(stand.Folder, Pending)));
        Assert.Matches("(?s)QuavoNor update applied.*Loading \\[QuavoNor 0.5.20\\].*QuavoNor disabled: unsupported_game_build", stand.Log);
    }

    [Fact]
    public void AFailedUpdateIsLoggedAndLeavesTheInstalledFiles()
    {
        using var stand = Staged(true);
        Runner.Start(stand.Folder);
        Assert.Equal("0.5.19", stand.Text(Installed + "/QuavoNor.dll"));
        Assert.True(Directory.Exists(Path.Combine(stand.Folder, Pending)));
        Assert.Matches("(?s)QuavoNor update failed: update_file_mismatch.*Chainloader startup complete", stand.Log);
    }
}
