/*
 * The update manifest read from latest.json and kept as pending/manifest.json: a version and, for
 * each file Apply replaces, its size and lowercase SHA-256. Validate checks the manifest itself;
 * Verify checks the files of a folder against it, the way the installer hashes what it installs.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace QuavoNor.DraftBridge.Updates;
public sealed record UpdateFile(string Name,long Size,string Sha256);
public sealed record UpdateRelease(string Version,UpdateFile[] Files)
{
 public static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=true};
 /// <summary>The files of BepInEx/plugins/QuavoNor that an update replaces.</summary>
 public static readonly string[] Names={"QuavoNor.dll","QuavoNor.Core.dll"};
 /// <summary>Only plain dotted numbers such as 0.5.20 are versions, so one can also name a download folder.</summary>
 public static Version ParseVersion(string value)=>Regex.IsMatch(value??"","^[0-9]{1,9}(\\.[0-9]{1,9}){1,3}$")?System.Version.Parse(value!):throw new InvalidDataException("invalid_update_version");
 /// <summary>Each of Names exactly once, sizes from 1 byte to 64 MiB, hashes as 64 lowercase hex digits.</summary>
 public void Validate(){ParseVersion(Version);if(Files is null||Files.Length!=Names.Length||!Files.Select(f=>f?.Name).OrderBy(n=>n,StringComparer.Ordinal).SequenceEqual(Names.OrderBy(n=>n,StringComparer.Ordinal))||Files.Any(f=>f.Size is<1 or>67_108_864||!Regex.IsMatch(f.Sha256??"","^[0-9a-f]{64}$")))throw new InvalidDataException("invalid_update_manifest");}
 public void Verify(string folder){Validate();foreach(var file in Files){var path=Path.Combine(folder,file.Name);if(!File.Exists(path)||new FileInfo(path).Length!=file.Size)throw new InvalidDataException("update_file_mismatch");if(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant()!=file.Sha256)throw new InvalidDataException("update_file_mismatch");}}
}
