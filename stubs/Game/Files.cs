// Stands in for the game's file manager (qv), its files (qo), folders and template metadata (Hex.Files, Hex.Map, bnb).
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Hex.Files;
using Hex.Map;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Hex.Files
{
    public enum FileType { None, MapTemplate }
    public enum RootFolder { MapTemplates }
    public sealed class Folder { public string virtualPath = ""; internal string realPath = ""; }
    public sealed class FolderInfo { public string virtualPath = ""; }
    public sealed class FileEntryInfo { public FileType type; public MetaInfo meta = null!; }
}

namespace Hex.Map
{
    public sealed class MetaInfo { public string title = ""; public string hashSum = ""; public SpawnList spawns = new(); }
    public sealed class SpawnList { public SpawnInfo[] spawns = Array.Empty<SpawnInfo>(); }
    public sealed class SpawnInfo { public int owner; public string factionSid = ""; public string heroSid = ""; public bool isCityDefined; public bool isHeroDefined; }
}

/// <summary>A file known to the file manager.</summary>
public sealed class qo { public string virtualPath = ""; internal string realPath = ""; internal FileEntryInfo info = null!; }

/// <summary>Builds a map template's metadata from its JSON text: title from "name", hash of the bytes, spawns of players 1 and 2.</summary>
public static class bnb
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static MetaInfo nnx(string json)
    {
        using var document = JsonDocument.Parse(json);
        return new MetaInfo
        {
            title = document.RootElement.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "",
            hashSum = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant(),
            spawns = new SpawnList { spawns = new[] { new SpawnInfo { owner = 1 }, new SpawnInfo { owner = 2 } } }
        };
    }
}

/// <summary>The file manager: map templates are files under &lt;game folder&gt;/MapTemplates (user ones in its user folder), addressed by virtual path.</summary>
public sealed class qv
{
    public static qv? bvyg { get; internal set; }
    readonly string gameRoot;
    readonly Dictionary<string, Folder> folders = new(StringComparer.Ordinal);
    readonly Dictionary<string, qo> files = new(StringComparer.Ordinal);

    internal qv(string gameFolder)
    {
        gameRoot = Path.GetFullPath(gameFolder);
        foreach (var path in new[] { "MapTemplates", "MapTemplates/user" }) AddFolder(path);
        foreach (var real in Directory.GetFiles(Path.Combine(gameRoot, "MapTemplates"), "*.rmg.json", SearchOption.AllDirectories))
        {
            var bytes = File.ReadAllBytes(real);
            Register(Path.GetRelativePath(gameRoot, real).Replace('\\', '/'), FileType.MapTemplate, jui(FileType.MapTemplate, new Il2CppStructArray<byte>(bytes)));
        }
    }

    void AddFolder(string virtualPath)
    {
        var folder = new Folder { virtualPath = virtualPath, realPath = Path.Combine(gameRoot, virtualPath) };
        Directory.CreateDirectory(folder.realPath);
        folders[virtualPath] = folder;
    }

    qo Register(string virtualPath, FileType type, MetaInfo meta)
    {
        var file = files.TryGetValue(virtualPath, out var known) ? known : files[virtualPath] = new qo { virtualPath = virtualPath, realPath = Path.Combine(gameRoot, virtualPath) };
        file.info = new FileEntryInfo { type = type, meta = meta };
        return file;
    }

    /// <summary>Files of a folder (not of its sub-folders), by virtual path.</summary>
    public IEnumerable<qo> Files(Folder folder) => files.Values.Where(f => f.virtualPath.StartsWith(folder.virtualPath + "/", StringComparison.Ordinal) && f.virtualPath.IndexOf('/', folder.virtualPath.Length + 1) < 0).OrderBy(f => f.virtualPath, StringComparer.Ordinal);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MetaInfo jui(FileType type, Il2CppStructArray<byte> bytes) => type == FileType.MapTemplate ? bnb.nnx(Encoding.UTF8.GetString(bytes.ToArray())) : new MetaInfo();

    /// <summary>Writes the bytes at the virtual path (its folder must be known) and registers the file with this metadata.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void jtd(string path, bool overwriteSilently, FileType type, MetaInfo meta, Il2CppStructArray<byte> bytes)
    {
        var folder = path[..Math.Max(0, path.LastIndexOf('/'))];
        if (!folders.ContainsKey(folder)) throw new DirectoryNotFoundException(folder);
        File.WriteAllBytes(Path.Combine(gameRoot, path), bytes.ToArray());
        Register(path, type, meta);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Folder jsm(RootFolder root) => folders[root.ToString()];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public FolderInfo jsq(Folder folder) => new() { virtualPath = folder.virtualPath };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool jsy(string virtualPath, out qo file) => files.TryGetValue(virtualPath, out file!);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool jsz(string virtualPath, out Folder folder) => folders.TryGetValue(virtualPath, out folder!);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public FileEntryInfo jsp(qo file) => file.info;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Il2CppStructArray<byte> jtc(qo file, bool fromDisk) => new(File.ReadAllBytes(file.realPath));
}
