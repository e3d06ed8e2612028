/*
 * Installs a BepInEx runtime and a checksum-verified plugin package into a game folder, which is
 * either given directly or found through Steam library files. ParseVdf turns Steam's VDF text into
 * nested case-insensitive dictionaries, and FindSteamGame walks them to locate the app manifest
 * and its install folder. Install first extracts both archives into a temporary stage and writes a
 * config that disables the console there. It then copies the staged files into the game, recording
 * backups and moved folders under a per-run transaction folder. An exception during the copy makes
 * the catch block undo these steps before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace QuavoNor.Installer
{
    public static class InstallerEngine
    {
        public const string SteamAppId = "3105440";
        public const string GameExe = "HeroesOldenEra.exe";
        /// <summary>
        /// Relative paths a plugin package must contain after extraction; Install copies each one
        /// from the plugin folder into the stage, replacing any runtime file with the same name.
        /// </summary>
        static readonly string[] PluginFiles = { "BepInEx/plugins/QuavoNor/QuavoNor.dll", "BepInEx/plugins/QuavoNor/QuavoNor.Core.dll", "BepInEx/plugins/QuavoNor/QuavoNor.DataProtection.dll", "BepInEx/plugins/QuavoNor/System.Security.Cryptography.ProtectedData.dll", "BepInEx/patchers/QuavoNorUpdater/QuavoNor.Updater.dll" };
        /// <summary>
        /// Only returns the embedded runtime archive name for the chosen bitness.
        /// </summary>
        public static string RuntimeResource(bool windows64) { return windows64 ? "BepInEx.x64.zip" : "BepInEx.x86.zip"; }
        /// <summary>
        /// Lowercase hex without separators, e.g. BitConverter's "AB-01" becomes "ab01", the form
        /// compared against the plugin hash manifest.
        /// </summary>
        public static string Sha256Hex(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// A folder counts as the game only when both the game executable and GameAssembly.dll sit
        /// directly in it; blank paths are rejected before touching the disk.
        /// </summary>
        public static bool IsGameDirectory(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && File.Exists(Path.Combine(path, GameExe)) && File.Exists(Path.Combine(path, "GameAssembly.dll"));
        }

        /// <summary>
        /// Splits VDF text into tokens. Braces become one-character tokens, quoted strings lose
        /// their quotes, and // comments are dropped up to the end of the line. Unquoted runs stop
        /// at whitespace or a brace. For example, "path" "D:\\Games" yields path and D:\Games.
        /// </summary>
        static List<string> Tokens(string value)
        {
            var tokens = new List<string>();
            int index = 0;
            while (index < value.Length)
            {
                if (char.IsWhiteSpace(value[index])) { index += 1; continue; }
                if (index + 1 < value.Length && value[index] == '/' && value[index + 1] == '/')
                {
                    while (index < value.Length && value[index] != '\n') index += 1;
                    continue;
                }
                if (value[index] == '{' || value[index] == '}') { tokens.Add(value[index++].ToString()); continue; }
                var token = new StringBuilder();
                if (value[index] == '"')
                {
                    index += 1;
                    bool closed = false;
                    while (index < value.Length)
                    {
                        char current = value[index++];
                        if (current == '"') { closed = true; break; }
                        // Only \\ and \" are unescaped; any other backslash is kept as written, so
                        // \n stays two characters.
                        if (current == '\\' && index < value.Length && (value[index] == '\\' || value[index] == '"')) current = value[index++];
                        token.Append(current);
                    }
                    // A string that reaches the end of the text without a closing quote makes the
                    // whole file invalid.
                    if (!closed) throw new InvalidDataException("Invalid Steam VDF");
                }
                else while (index < value.Length && !char.IsWhiteSpace(value[index]) && value[index] != '{' && value[index] != '}') token.Append(value[index++]);
                // An empty quoted string still adds an empty token, which keeps keys and values
                // paired.
                tokens.Add(token.ToString());
            }
            return tokens;
        }

        /// <summary>
        /// Reads alternating key and value tokens into a case-insensitive map and recurses when a
        /// value is an opening brace. The top level must end at end of input, and a nested level
        /// must end at a closing brace. A stray brace, a key with no value, or more than 20 nested
        /// levels throws. A repeated key keeps its last value.
        /// </summary>
        static Dictionary<string, object> ParseObject(List<string> tokens, ref int index, bool nested, int depth)
        {
            if (depth > 20) throw new InvalidDataException("Invalid Steam VDF depth");
            var map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (index < tokens.Count)
            {
                string key = tokens[index++];
                if (key == "}")
                {
                    if (!nested) throw new InvalidDataException("Invalid Steam VDF");
                    return map;
                }
                if (key == "{" || index >= tokens.Count) throw new InvalidDataException("Invalid Steam VDF");
                string value = tokens[index++];
                map[key] = value == "{" ? ParseObject(tokens, ref index, true, depth + 1) : value;
            }
            if (nested) throw new InvalidDataException("Invalid Steam VDF");
            return map;
        }

        public static Dictionary<string, object> ParseVdf(string text)
        {
            int index = 0;
            return ParseObject(Tokens(text), ref index, false, 0);
        }

        /// <summary>
        /// Returns null when the key is missing or maps to a nested object instead of a string.
        /// </summary>
        static string StringValue(Dictionary<string, object> values, string key) { object value; return values.TryGetValue(key, out value) ? value as string : null; }

        /// <summary>
        /// Gathers library folders from each Steam root and its libraryfolders.vdf, then checks
        /// each library for this app's manifest. Returns the first install folder that passes
        /// IsGameDirectory, or null. I/O, permission and path errors skip only that root or
        /// library.
        /// </summary>
        public static string FindSteamGame(IEnumerable<string> steamRoots)
        {
            var libraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string root in steamRoots.Where(s => !string.IsNullOrWhiteSpace(s)))
            {
                try
                {
                    // A root that is itself the game folder is returned at once, so a direct game
                    // path also works as a root.
                    if (IsGameDirectory(root)) return Path.GetFullPath(root);
                    libraries.Add(Path.GetFullPath(root));
                    string file = Path.Combine(root, "steamapps", "libraryfolders.vdf");
                    // Falls back to config when steamapps has no library list.
                    if (!File.Exists(file)) file = Path.Combine(root, "config", "libraryfolders.vdf");
                    if (!File.Exists(file)) continue;
                    var values = ParseVdf(File.ReadAllText(file));
                    object entries;
                    if (!values.TryGetValue("libraryfolders", out entries)) continue;
                    var folders = entries as Dictionary<string, object>;
                    if (folders == null) continue;
                    foreach (var entry in folders)
                    {
                        var child = entry.Value as Dictionary<string, object>;
                        // Handles both layouts: object entries carry a "path" value, while entries
                        // with an all-digit key map straight to a path string; anything else is
                        // ignored.
                        string path = child != null ? StringValue(child, "path") : Regex.IsMatch(entry.Key, "^[0-9]+$") ? entry.Value as string : null;
                        if (!string.IsNullOrWhiteSpace(path)) libraries.Add(Path.GetFullPath(path));
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
            }
            foreach (string root in libraries)
            {
                try
                {
                    string manifest = Path.Combine(root, "steamapps", "appmanifest_" + SteamAppId + ".acf");
                    if (!File.Exists(manifest)) continue;
                    var acf = ParseVdf(File.ReadAllText(manifest));
                    object state;
                    if (!acf.TryGetValue("AppState", out state)) continue;
                    var app = state as Dictionary<string, object>;
                    // The manifest's own appid must match, so a file under the right name with
                    // other contents is skipped.
                    if (app == null || StringValue(app, "appid") != SteamAppId) continue;
                    string installDir = StringValue(app, "installdir");
                    // installdir must be one plain folder name. Rooted paths, separators, drive
                    // colons, "." and ".." are rejected, which keeps the candidate under
                    // steamapps/common.
                    if (string.IsNullOrWhiteSpace(installDir) || Path.IsPathRooted(installDir) || installDir.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || installDir == "." || installDir == "..") continue;
                    string candidate = Path.Combine(root, "steamapps", "common", installDir);
                    if (IsGameDirectory(candidate)) return candidate;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
            }
            return null;
        }

        /// <summary>
        /// Returns BepInEx config text with Enabled set to false in [Logging.Console] and other
        /// lines kept. An existing Enabled line there is rewritten. A section without one gets the
        /// line before the next header or at the end. A missing section is appended after a blank
        /// line. Newlines are CRLF if the input has any CRLF, else LF, and the result ends with
        /// exactly one newline. Empty input gives "\n[Logging.Console]\nEnabled = false\n".
        /// </summary>
        public static string DisableConsole(string input)
        {
            string newline = input.Contains("\r\n") ? "\r\n" : "\n";
            var lines = Regex.Split(input, "\r?\n").ToList();
            bool inConsole = false;
            bool foundConsole = false;
            bool enabledWritten = false;
            for (int i = 0; i < lines.Count; i++)
            {
                if (Regex.IsMatch(lines[i], "^\\s*\\[") )
                {
                    // Leaving a console section that had no Enabled line inserts one here; i is
                    // advanced so the header line is still examined.
                    if (inConsole && !enabledWritten) lines.Insert(i++, "Enabled = false");
                    // Matches the console header case-insensitively, allowing surrounding
                    // whitespace and a trailing # or ; comment.
                    inConsole = Regex.IsMatch(lines[i], "^\\s*\\[Logging\\.Console\\]\\s*(?:[#;].*)?$", RegexOptions.IgnoreCase);
                    // Resets for every console header, so a repeated section gets its own Enabled
                    // line.
                    if (inConsole) { foundConsole = true; enabledWritten = false; }
                }
                else if (inConsole && Regex.IsMatch(lines[i], "^\\s*Enabled\\s*=", RegexOptions.IgnoreCase))
                {
                    lines[i] = "Enabled = false";
                    enabledWritten = true;
                }
            }
            // Covers a console section that runs to the end of the text.
            if (inConsole && !enabledWritten) lines.Add("Enabled = false");
            if (!foundConsole)
            {
                if (lines.Count > 0 && lines.Last() != "") lines.Add("");
                lines.Add("[Logging.Console]");
                lines.Add("Enabled = false");
            }
            return string.Join(newline, lines).TrimEnd('\r', '\n') + newline;
        }

        /// <summary>
        /// Resolves an archive-style path under root and throws unless the result lies strictly
        /// inside it. Empty names, any colon and leading slashes are refused first, and both slash
        /// kinds become the platform separator. For example, root C:\G with "../x" resolves to
        /// C:\x, which fails the "C:\G\" prefix test; "." resolves to C:\G itself and fails too.
        /// </summary>
        public static string SafeTarget(string root, string relative)
        {
            if (string.IsNullOrEmpty(relative) || relative.IndexOf(':') >= 0 || relative.StartsWith("/") || relative.StartsWith("\\")) throw new InvalidDataException("Unsafe archive path");
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsafe archive path");
            return full;
        }
        /// <summary>
        /// Walks from target up to game and throws if any existing component is a reparse point,
        /// such as a symbolic link or junction. Components that don't exist yet are skipped, and
        /// game itself is not checked. If target is not under game, the walk runs past the drive
        /// root and the null parent throws.
        /// </summary>
        private static void NoReparseParents(string game, string target)
        {
            string current = target;
            while (!string.Equals(current, game, StringComparison.OrdinalIgnoreCase))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Reparse points inside the installation folder are not supported");
                current = Path.GetDirectoryName(current);
                if (string.IsNullOrEmpty(current)) throw new IOException("Invalid installation path");
            }
        }

        /// <summary>
        /// Loads the map from entry name to hex hash out of the package's SHA256.json, capped at 64
        /// KiB. If the package has no SHA256.json, it uses the embedded Plugin.hashes.json
        /// resource, and a missing resource throws.
        /// </summary>
        private static Dictionary<string, string> Manifest(ZipArchive zip)
        {
            var entry = zip.GetEntry("SHA256.json");
            if (entry != null && entry.Length > 65536) throw new InvalidDataException("Invalid plugin manifest");
            var serializer = new DataContractJsonSerializer(typeof(Dictionary<string, string>), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            Stream stream = entry != null ? entry.Open() : Assembly.GetExecutingAssembly().GetManifestResourceStream("Plugin.hashes.json");
            using (stream)
            {
                if (stream == null) throw new InvalidDataException("Missing embedded plugin manifest");
                return (Dictionary<string, string>)serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// Unpacks every file entry of a zip into destination and leaves the source stream open. In
        /// plugin mode, every entry except SHA256.json must be listed in the manifest with a
        /// matching SHA-256. Afterwards all PluginFiles must exist. If a check fails it throws,
        /// possibly after earlier entries were already written.
        /// </summary>
        public static void Extract(Stream source, string destination, bool plugin)
        {
            using (var archive = new ZipArchive(source, ZipArchiveMode.Read, true))
            {
                Dictionary<string, string> manifest = plugin ? Manifest(archive) : null;
                foreach (var entry in archive.Entries)
                {
                    // Directory entries have an empty Name and are skipped; folders are created
                    // from file paths.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    string target = SafeTarget(destination, entry.FullName);
                    // Rejects entries whose declared length exceeds 128 MiB before buffering them.
                    if (entry.Length > 134217728L) throw new InvalidDataException("Invalid payload size");
                    using (var input = entry.Open())
                    using (var memory = new MemoryStream())
                    {
                        // Buffers the whole entry so its hash is checked before anything is
                        // written.
                        input.CopyTo(memory);
                        var bytes = memory.ToArray();
                        string expected;
                        // Manifest keys must equal FullName exactly, including slash style and
                        // case.
                        if (plugin && entry.FullName != "SHA256.json" && (!manifest.TryGetValue(entry.FullName, out expected) || Sha256Hex(bytes) != expected)) throw new InvalidDataException("Plugin checksum mismatch");
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.WriteAllBytes(target, bytes);
                    }
                }
                if (plugin && PluginFiles.Any(name => !File.Exists(SafeTarget(destination, name)))) throw new InvalidDataException("Incomplete plugin package");
            }
        }

        /// <summary>
        /// True if any process's main module lives directly in the game folder. When a module can't
        /// be read, it falls back to matching the process name, and a process that fails both
        /// checks is ignored.
        /// </summary>
        public static bool GameRunning(string game)
        {
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    try { if (string.Equals(Path.GetDirectoryName(process.MainModule.FileName), game, StringComparison.OrdinalIgnoreCase)) return true; }
                    catch { try { if (string.Equals(process.ProcessName, "HeroesOldenEra", StringComparison.OrdinalIgnoreCase)) return true; } catch { } }
                }
            }
            return false;
        }

        /// <summary>
        /// Installs both archives into game and returns the transaction folder that holds the
        /// backups and the written-file list. The game folder is touched only after the stage is
        /// complete. progress gets 20 after the runtime extract, then climbs toward 95 per copied
        /// file, then 100; e.g. with 10 files the first copy reports 30 + 65/10 = 36.
        /// </summary>
        public static string Install(string game, Stream runtime, Stream plugin, Action<int> progress)
        {
            // Normalised so comparisons in GameRunning and NoReparseParents match the path strings
            // they build.
            game = Path.GetFullPath(game).TrimEnd(Path.DirectorySeparatorChar);
            if (!IsGameDirectory(game)) throw new InvalidOperationException("invalid_game");
            if (GameRunning(game)) throw new InvalidOperationException("game_running");
            string work = Path.Combine(Path.GetTempPath(), "QuavoNor-" + Guid.NewGuid().ToString("N"));
            string stage = Path.Combine(work, "stage"), pluginTemp = Path.Combine(work, "plugin");
            // Each run gets a new folder inside the game, named from a UTC timestamp and eight
            // GUID hex digits; it is kept after success.
            string transaction = Path.Combine(game, "BepInEx", "QuavoNorInstallerBackups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // writes and moved record finished steps in order so the catch block can undo them in
            // reverse; existing marks which written files have a backup.
            var writes = new List<string>(); var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var moved = new List<string>();
            try
            {
                Directory.CreateDirectory(stage); Directory.CreateDirectory(pluginTemp); Extract(runtime, stage, false); progress(20);
                Extract(plugin, pluginTemp, true);
                foreach (string name in PluginFiles)
                {
                    string target = SafeTarget(stage, name), source = SafeTarget(pluginTemp, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(source, target, true);
                }
                // The stage must contain the loader and core assembly before anything reaches the
                // game.
                if (!File.Exists(Path.Combine(stage, "winhttp.dll")) || !File.Exists(Path.Combine(stage, "BepInEx", "core", "BepInEx.Core.dll"))) throw new InvalidDataException("Incomplete BepInEx");
                const string configRelative = "BepInEx/config/BepInEx.cfg";
                string realConfig = SafeTarget(game, configRelative);
                NoReparseParents(game, realConfig);
                string config = SafeTarget(stage, configRelative);
                Directory.CreateDirectory(Path.GetDirectoryName(config));
                // The staged config is derived from the game's current config, or from empty text,
                // so its other settings are carried into the new file; it is written as UTF-8
                // without a BOM.
                File.WriteAllText(config, DisableConsole(File.Exists(realConfig) ? File.ReadAllText(realConfig) : ""), new UTF8Encoding(false));
                string licenseSource = Path.Combine(stage, "BepInEx", "QuavoNorLicenses");
                Directory.CreateDirectory(licenseSource);
                string pluginLicenseSource = Path.Combine(pluginTemp, "BepInEx", "QuavoNorLicenses");
                if (Directory.Exists(pluginLicenseSource)) foreach (string source in Directory.GetFiles(pluginLicenseSource)) File.Copy(source, Path.Combine(licenseSource, Path.GetFileName(source)), true);
                foreach (string resource in new[] { "BepInEx.License", "ThirdParty.Notice" })
                using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (input != null) using (var output = File.Create(Path.Combine(licenseSource, resource + ".txt"))) input.CopyTo(output);
                }
                // Checked again because extraction takes time and the game may have started
                // meanwhile.
                if (GameRunning(game)) throw new InvalidOperationException("game_running");
                NoReparseParents(game, transaction); Directory.CreateDirectory(transaction);
                // These folders are moved into the transaction folder instead of deleted, so
                // rollback can move them back; only existing ones are recorded.
                foreach (string owned in new[] { "plugins/QuavoNorDraftBridge", "patchers/QuavoNorDraftBridgeUpdater", "QuavoNorDraftBridgeUpdates", "QuavoNorUpdates/pending" })
                {
                    string relative = "BepInEx/" + owned;
                    string path = SafeTarget(game, relative);
                    NoReparseParents(game, path);
                    if (!Directory.Exists(path)) continue;
                    string destination = SafeTarget(Path.Combine(transaction, "moved"), relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)); Directory.Move(path, destination); moved.Add(relative);
                }
                var files = Directory.GetFiles(stage, "*", SearchOption.AllDirectories);
                int done = 0;
                foreach (string source in files)
                {
                    // Strips the stage path and its separator, leaving a relative path reused
                    // under the game and backup folders.
                    string relative = source.Substring(stage.Length + 1);
                    string target = SafeTarget(game, relative);
                    NoReparseParents(game, target);
                    if (File.Exists(target))
                    {
                        string backup = SafeTarget(Path.Combine(transaction, "original"), relative);
                        // The backup never overwrites, since the transaction folder is new;
                        // existing is updated only after the backup exists.
                        Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Copy(target, backup, false); existing.Add(relative);
                    }
                    // The path is recorded before copying, so a copy that fails partway is still
                    // deleted or restored on rollback.
                    Directory.CreateDirectory(Path.GetDirectoryName(target)); writes.Add(relative); File.Copy(source, target, true);
                    progress(30 + (++done * 65 / files.Length));
                }
                File.WriteAllText(Path.Combine(transaction, "installed-files.txt"), string.Join("\n", writes), Encoding.UTF8); progress(100); return transaction;
            }
            catch
            {
                // Restores files that existed before from their backups and deletes new ones,
                // newest first; moved folders are then put back and the original exception is
                // rethrown.
                foreach (string relative in writes.AsEnumerable().Reverse())
                {
                    string target = SafeTarget(game, relative);
                    if (existing.Contains(relative)) File.Copy(SafeTarget(Path.Combine(transaction, "original"), relative), target, true);
                    else if (File.Exists(target)) File.Delete(target);
                }
                foreach (string relative in moved.AsEnumerable().Reverse())
                {
                    string target = SafeTarget(game, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    Directory.Move(SafeTarget(Path.Combine(transaction, "moved"), relative), target);
                }
                throw;
            }
            finally { try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
}
