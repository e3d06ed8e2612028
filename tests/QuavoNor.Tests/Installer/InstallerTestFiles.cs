// Helpers for the installer tests: temporary folders, zips in memory, a game folder and the plug-in package.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using QuavoNor.Installer;

namespace QuavoNor.Tests.Installer;

/// <summary>
/// Gives the installer tests temporary folders, game folders and zip packages built in memory. Each
/// folder it makes is recorded so that Dispose can remove it.
/// </summary>
public abstract class InstallerTestFiles : IDisposable
{
    /// <summary>
    /// Every folder NewDir made, deleted by Dispose.
    /// </summary>
    readonly List<string> dirs = new();
    /// <summary>
    /// The five paths of a full plug-in package. Tests use them by index (0 and 4) and by Take(2),
    /// so their order matters.
    /// </summary>
    public static readonly string[] PluginEntries = { "BepInEx/plugins/QuavoNor/QuavoNor.dll", "BepInEx/plugins/QuavoNor/QuavoNor.Core.dll", "BepInEx/plugins/QuavoNor/QuavoNor.DataProtection.dll", "BepInEx/plugins/QuavoNor/System.Security.Cryptography.ProtectedData.dll", "BepInEx/patchers/QuavoNorUpdater/QuavoNor.Updater.dll" };
    protected string NewDir() { var d = Directory.CreateTempSubdirectory("qn-installer-").FullName; dirs.Add(d); return d; }
    /// <summary>
    /// An IOException during deletion is swallowed, so a file still held open doesn't fail the
    /// test; any other exception still surfaces.
    /// </summary>
    public void Dispose() { foreach (var d in dirs) try { Directory.Delete(d, true); } catch (IOException) { } }
    protected static string Write(string root, string relative, string text)
    { var path = Path.Combine(root, relative); Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, text); return path; }
    /// <summary>
    /// Makes the files a game folder needs (InstallerEngine.GameExe and GameAssembly.dll) with
    /// placeholder text. It uses root/relative when root is given, else a new temporary folder.
    /// </summary>
    protected string NewGame(string root = null, string relative = "")
    { var game = Path.Combine(root ?? NewDir(), relative); Write(game, InstallerEngine.GameExe, "exe"); Write(game, "GameAssembly.dll", "native"); return game; }
    protected static MemoryStream Zip(IEnumerable<(string Name, string Text)> entries)
    {
        var stream = new MemoryStream();
        // leaveOpen is true, so disposing the archive writes the zip's directory while the
        // MemoryStream stays usable.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries) using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        // Rewinds so that readers start at the first byte of the zip.
        stream.Position = 0; return stream;
    }
    /// <summary>
    /// A runtime package of two files with no SHA256.json.
    /// </summary>
    protected static MemoryStream Runtime() => Zip(new[] { ("winhttp.dll", "new winhttp"), ("BepInEx/core/BepInEx.Core.dll", "core") });
    /// <summary>The plug-in package: each entry's text is its name; <paramref name="hashes"/> may change the SHA256.json it carries.</summary>
    protected static MemoryStream Plugin(IEnumerable<string> entries = null, Func<Dictionary<string, string>, Dictionary<string, string>> hashes = null)
    {
        entries ??= PluginEntries;
        // Hashes the UTF-8 bytes of each name. These match what Zip wrote, since every entry's
        // text is its name and StreamWriter writes UTF-8 with no byte-order mark by default.
        var manifest = entries.ToDictionary(e => e, e => InstallerEngine.Sha256Hex(Encoding.UTF8.GetBytes(e)));
        // The callback may change, add or remove pairs; whatever dictionary it returns becomes the
        // manifest.
        if (hashes != null) manifest = hashes(manifest);
        var json = "{" + string.Join(",", manifest.Select(p => $"\"{p.Key}\":\"{p.Value}\"")) + "}";
        // The files come first and SHA256.json is added as one more entry of the same zip.
        return Zip(entries.Select(e => (e, e)).Append(("SHA256.json", json)));
    }
    /// <summary>Every file under <paramref name="root"/> with its text, but the installer's backups.</summary>
    protected static Dictionary<string, string> Snapshot(string root) =>
        Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(root, f).Replace('\\', '/'))
            .Where(r => !r.StartsWith("BepInEx/QuavoNorInstallerBackups/")).ToDictionary(r => r, r => File.ReadAllText(Path.Combine(root, r)));
}
