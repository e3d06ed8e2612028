/*
 * Checks UpdateInstaller.Apply, which installs a staged update from the storage folder's "pending"
 * directory into the target folder. Files are checked against the manifest's sizes and SHA-256
 * hashes. Each install is journaled in transaction.json with a backup folder, so a failed or
 * interrupted install puts the old files back. Each test instance works in its own temporary root,
 * which Dispose deletes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuavoNor.DraftBridge.Updates;

namespace QuavoNor.Tests.Core;

public sealed class UpdateInstallerTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("quavonor-update-").FullName;
    string Target(string name) => Path.Combine(UpdateInstaller.Target(root), name);
    string Storage(string name) => Path.Combine(UpdateInstaller.Storage(root), name);
    public void Dispose() => Directory.Delete(root, true);

    static UpdateRelease Release(string version, string plugin, string core) => new(version, [File("QuavoNor.dll", plugin), File("QuavoNor.Core.dll", core)]);
    /// <summary>
    /// Builds a manifest entry from the text's UTF-8 byte count and its lower-case hex SHA-256
    /// hash.
    /// </summary>
    static UpdateFile File(string name, string text) => new(name, Encoding.UTF8.GetByteCount(text), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant());

    void Install(string plugin, string core)
    {
        Directory.CreateDirectory(UpdateInstaller.Target(root));
        System.IO.File.WriteAllText(Target("QuavoNor.dll"), plugin); System.IO.File.WriteAllText(Target("QuavoNor.Core.dll"), core);
    }

    /// <summary>
    /// The staged contents are passed separately from the release, so tests can stage files that
    /// disagree with the manifest.
    /// </summary>
    void Stage(UpdateRelease release, string plugin, string core)
    {
        Directory.CreateDirectory(Storage("pending"));
        System.IO.File.WriteAllText(Path.Combine(Storage("pending"), "QuavoNor.dll"), plugin);
        System.IO.File.WriteAllText(Path.Combine(Storage("pending"), "QuavoNor.Core.dll"), core);
        System.IO.File.WriteAllText(Path.Combine(Storage("pending"), "manifest.json"), JsonSerializer.Serialize(release, UpdateRelease.Json));
    }

    (string, string) Installed() => (System.IO.File.ReadAllText(Target("QuavoNor.dll")), System.IO.File.ReadAllText(Target("QuavoNor.Core.dll")));

    [Fact]
    public void AppliesAStagedUpdate()
    {
        Install("plugin 1", "core 1");
        Stage(Release("0.5.21", "plugin 2", "core 2"), "plugin 2", "core 2");
        // Returns true when it installed something; pending is then removed, so a second call
        // finds nothing and returns false.
        Assert.True(UpdateInstaller.Apply(root));
        Assert.Equal(("plugin 2", "core 2"), Installed());
        Assert.False(Directory.Exists(Storage("pending")));
        Assert.False(UpdateInstaller.Apply(root));
    }

    [Fact]
    public void RestoresTheOldFilesWhenAWriteFails()
    {
        Install("plugin 1", "core 1");
        Stage(Release("0.5.21", "plugin 2", "core 2"), "plugin 2", "core 2");
        // The callback passed as the second argument throws during the write. The exception still
        // reaches the caller after the old files are restored and the journal is removed.
        Assert.Throws<IOException>(() => UpdateInstaller.Apply(root, i => throw new IOException("disk_full")));
        Assert.Equal(("plugin 1", "core 1"), Installed());
        Assert.False(System.IO.File.Exists(Storage("transaction.json")));
    }

    [Fact]
    public void RecoversAnInterruptedUpdate()
    {
        // The journal of an install cut off after the plug-in was replaced and the core, which was
        // not there before, was added.
        Install("plugin 2", "core 2");
        var backup = "backup-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Storage(backup));
        // Only the plug-in is backed up because the core had no earlier copy.
        System.IO.File.WriteAllText(Path.Combine(Storage(backup), "QuavoNor.dll"), "plugin 1");
        System.IO.File.WriteAllText(Storage("transaction.json"), JsonSerializer.Serialize(new { Backup = backup, Existed = new[] { true, false }, Committed = false }));
        // With nothing staged, Apply returns false but still rolls back the journal. The plug-in
        // comes back from the backup, and the core is deleted since it did not exist before.
        Assert.False(UpdateInstaller.Apply(root));
        Assert.Equal("plugin 1", System.IO.File.ReadAllText(Target("QuavoNor.dll")));
        Assert.False(System.IO.File.Exists(Target("QuavoNor.Core.dll")));
        Assert.False(System.IO.File.Exists(Storage("transaction.json")));
    }

    [Fact]
    public void RefusesFilesThatDoNotMatchTheManifest()
    {
        Install("plugin 1", "core 1");
        Stage(Release("0.5.21", "plugin 2", "core 2"), "plugin 2", "core X");
        // "core X" fails the check, so nothing is written to the target.
        Assert.Equal("update_file_mismatch", Assert.Throws<InvalidDataException>(() => UpdateInstaller.Apply(root)).Message);
        Assert.Equal(("plugin 1", "core 1"), Installed());
        // A manifest listing only the plug-in is refused as invalid.
        Assert.Equal("invalid_update_manifest", Assert.Throws<InvalidDataException>(() => new UpdateRelease("0.5.21", [File("QuavoNor.dll", "x")]).Validate()).Message);
        // A version holding path segments is refused.
        Assert.Equal("invalid_update_version", Assert.Throws<InvalidDataException>(() => UpdateRelease.ParseVersion("0.5.21/../x")).Message);
        // Parts compare as numbers, so 20 ranks above 8 although "20" sorts before "8" as text.
        Assert.True(UpdateRelease.ParseVersion("0.5.20") > UpdateRelease.ParseVersion("0.5.8"));
    }
}
