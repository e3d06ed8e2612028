/*
 * Lets the host turn a finished draft's JSON into a map template, save it through the game's file
 * manager, and carry its tournament settings into lobby requests. The game's types and methods are
 * found by name through reflection. NativeGame's constructor resolves all of them up front, so a
 * missing member fails at startup instead of partway through a write. Import writes the template,
 * reads it back to check title, hash and bytes, and records the path with Plugin.SetAppliedPath.
 * Only after that does it try lobby selection and a browser refresh, and failures there don't undo
 * the save. InteropCompatibility separately compares a native entry point with expected bytes and
 * writes the Il2CppInterop hook state to JSON.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime.Injection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace QuavoNor.DraftBridge;

/// <summary>
/// Unity component whose callbacks all forward to a single ImportWindowState. The IntPtr
/// constructor is the form Il2CppInterop needs to wrap the native object of an injected type.
/// </summary>
public sealed class ImportWindow : MonoBehaviour
{
    /// <summary>
    /// Created once per component, so Update, OnGUI and OnDestroy all act on the same state object.
    /// </summary>
    private readonly ImportWindowState state = new();

    public ImportWindow(IntPtr pointer) : base(pointer)
    {
    }

    public void Update() => state.Update();

    public void OnGUI() => state.OnGUI();

    public void OnDestroy() => state.OnDestroy();

    /// <summary>
    /// Static passthroughs report whatever ImportWindowState reports, not anything held by this
    /// instance, so callers need no component reference.
    /// </summary>
    internal static bool KeyboardCaptured => ImportWindowState.KeyboardCaptured;

    internal static bool BlocksGameInput() => ImportWindowState.BlocksGameInput();
}

/// <summary>
/// Compares the first bytes of one native game function with an expected prefix. It also records
/// whether each Il2CppInterop injector hook is applied and where its detour sits relative to a
/// computed base.
/// </summary>
internal static class InteropCompatibility
{
    private const string GameHash = "caadfd5a5b07afdde2c60b17082cbb3d29a11d84a2137932043335807c733ab6";
    private const string RuntimeHash = "65ab051a681c2c1e52df7596ff738be401aae72cff882ff18241cf54a3ea38a4";
    /// <summary>
    /// Subtracted from timerAddress to get the base that every hook offset in the report is
    /// measured from.
    /// </summary>
    private const int TimerRva = 0x1F616C0;
    private const int FieldDefaultRva = 0x49DA00;
    private const BindingFlags StaticFields = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Address of the function whose leading bytes are compared with TimerEntry.
    /// VerifyTimerUntouched throws while it is still zero.
    /// </summary>
    private static IntPtr timerAddress;
    /// <summary>
    /// Expected leading bytes at timerAddress. Matches copies exactly this many bytes and compares
    /// them in order.
    /// </summary>
    private static readonly byte[] TimerEntry = Convert.FromHexString("48895C24084889742410574883EC40488B4110");
    private static readonly byte[] FieldDefaultEntry = Convert.FromHexString("48895C24084889742410574883EC40488B5910488BF9488BF2482BBB80000000");

    /// <summary>
    /// Streams the file through SHA-256 and returns the digest as lowercase hex, so it can be
    /// compared with the lowercase constants above.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.Create().ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Copies expected.Length bytes from unmanaged memory and compares them one by one. The whole
    /// range must be readable, or Marshal.Copy faults instead of returning false.
    /// </summary>
    private static bool Matches(IntPtr address, byte[] expected)
    {
        var actual = new byte[expected.Length];
        Marshal.Copy(address, actual, 0, actual.Length);
        return actual.SequenceEqual(expected);
    }

    private static IntPtr fieldDefaultAddress;

    /// <summary>
    /// Checks both files' hashes and both native entry points, then makes Il2CppInterop's
    /// GetFieldDefaultValueHook target the field-default resolver instead of the timer function its
    /// own lookup finds. Must run before the first type injection, which applies the hooks.
    /// </summary>
    internal static void Install()
    {
        if (Hash(Path.Combine(Paths.GameRootPath, "GameAssembly.dll")) != GameHash) throw new InvalidOperationException("interop_game_assembly_mismatch");
        if (Hash(typeof(Il2CppInterop.Runtime.IL2CPP).Assembly.Location) != RuntimeHash) throw new InvalidOperationException("interop_runtime_mismatch");
        var gameAssembly = Process.GetCurrentProcess().Modules.Cast<ProcessModule>().FirstOrDefault(m => string.Equals(m.ModuleName, "GameAssembly.dll", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("interop_game_assembly_not_loaded");
        timerAddress = gameAssembly.BaseAddress + TimerRva;
        fieldDefaultAddress = gameAssembly.BaseAddress + FieldDefaultRva;
        if (!Matches(timerAddress, TimerEntry)) throw new InvalidOperationException("interop_game_timer_entry_modified");
        if (!Matches(fieldDefaultAddress, FieldDefaultEntry)) throw new InvalidOperationException("interop_field_default_entry_modified");
        var hook = typeof(Il2CppInterop.Runtime.IL2CPP).Assembly.GetType("Il2CppInterop.Runtime.Injection.InjectorHelpers", true)!.GetField("GetFieldDefaultValueHook", StaticFields)?.GetValue(null);
        var finder = hook?.GetType().GetMethod("FindTargetMethod", InstanceFields) ?? throw new InvalidOperationException("interop_field_default_hook_missing");
        new HarmonyLib.Harmony(Plugin.Id + ".interop").Patch(finder, prefix: new HarmonyLib.HarmonyMethod(typeof(InteropCompatibility).GetMethod(nameof(FieldDefaultTarget), StaticFields)));
    }

    /// <summary>Replaces the hook's own target search with the corrected address.</summary>
    private static bool FieldDefaultTarget(ref IntPtr __result)
    {
        __result = fieldDefaultAddress;
        return false;
    }

    /// <summary>
    /// Throws before touching the disk when the address is unset or its bytes differ. The report is
    /// therefore written only after a passing check, which is why gameTimerEntryUnchanged is a
    /// literal true.
    /// </summary>
    internal static void VerifyTimerUntouched()
    {
        if (timerAddress == IntPtr.Zero || !Matches(timerAddress, TimerEntry)) throw new InvalidOperationException("interop_game_timer_entry_modified");
        var directory = Path.Combine(Paths.BepInExRootPath, "QuavoNor-diagnostics");
        Directory.CreateDirectory(directory);
        // GetType with throwOnError and the null-forgiving GetField calls make a renamed injector
        // type, hook field or base field throw, rather than producing a partial report.
        var injectorHelpers = typeof(Il2CppInterop.Runtime.IL2CPP).Assembly.GetType("Il2CppInterop.Runtime.Injection.InjectorHelpers", true)!;
        var loaderBase = (timerAddress - TimerRva).ToInt64();
        var hooks = new List<object>();
        foreach (var name in new[] { "GenericMethodGetMethodHook_Unity6", "GetTypeInfoFromTypeDefinitionIndexHook", "GetFieldDefaultValueHook", "FromIl2CppTypeHook", "FromNameHook" })
        {
            var hook = injectorHelpers.GetField(name, StaticFields)!.GetValue(null)!;
            var baseType = hook.GetType().BaseType!;
            var applied = (bool)baseType.GetField("_isApplied", InstanceFields)!.GetValue(hook)!;
            var detour = baseType.GetField("_method", InstanceFields)!.GetValue(hook) as Delegate;
            // Offset is a long. A detour at base + 0x1A00 is written as "1A00", while a hook with
            // no delegate gets -1, which formats as FFFFFFFFFFFFFFFF.
            var offset = detour is null ? -1 : Marshal.GetFunctionPointerForDelegate(detour).ToInt64() - loaderBase;
            hooks.Add(new { name, applied, targetRva = offset.ToString("X") });
        }
        // Overwrites the same file on every run. The anonymous objects serialize with their member
        // names as JSON keys.
        File.WriteAllText(Path.Combine(directory, "interop-compatibility.json"), JsonSerializer.Serialize(new
        {
            utc = DateTime.UtcNow,
            originalResolverRva = TimerRva,
            correctedResolverRva = FieldDefaultRva,
            gameTimerEntryUnchanged = true,
            runtimeSha256 = RuntimeHash,
            gameAssemblySha256 = GameHash,
            hooks
        }));
    }
}

/// <summary>
/// LobbyUpdated is true only when ApplyToCurrentLobby selected the template. Warning holds the
/// lobby failure message and is null otherwise.
/// </summary>
internal sealed record ImportFeedback(bool LobbyUpdated, string? Warning);

/// <summary>
/// The lobby GameMode values (read by name as ints) whose start info carries tournament settings.
/// </summary>
internal enum PlayMode { OnTeams = 0, AllPick = 2, FreeForAll = 1000 }

/// <summary>
/// Reflection bridge to the game's file manager, lobby and input types. Every lookup is by name and
/// parameter count, so each call resolves to one exact method or throws.
/// </summary>
internal sealed class NativeGame
{
    private readonly Type filesystem;
    private readonly Type rootFolder;
    private readonly Type fileType;
    /// <summary>
    /// Blocks reentry into Import. It is reset in a finally block, so a failed import never blocks
    /// the next one.
    /// </summary>
    private bool importing;

    internal MethodInfo MetadataBuilder { get; }
    internal MethodInfo RoomSettingsBuilder { get; }
    internal MethodInfo DefaultTemplateSelector { get; }
    internal MethodInfo LobbySubmitter { get; }
    internal MethodInfo MapChangeBuilder { get; }
    internal MethodInfo UiInputProcessor { get; }
    internal MethodInfo UiPointerResetter { get; }
    internal MethodInfo[] GameInputDispatchers { get; }
    internal MethodInfo[] GameInputContexts { get; }

    /// <summary>
    /// Find throws TypeLoadException, Single throws when zero or several methods match, and the
    /// explicit checks throw MissingMethodException. Construction therefore yields a complete
    /// bridge or none at all.
    /// </summary>
    internal NativeGame()
    {
        filesystem = Find("qv");
        rootFolder = Find("Hex.Files.RootFolder");
        fileType = Find("Hex.Files.FileType");
        MetadataBuilder = Find("bnb").GetMethod("nnx", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null)
            ?? throw new MissingMethodException("template_metadata_builder");
        // Also checked by return type name, because a name plus one string parameter could match
        // another method.
        if (MetadataBuilder.ReturnType.FullName != "Hex.Map.MetaInfo") throw new MissingMethodException("template_metadata_builder");
        RoomSettingsBuilder = Find("cjt").GetMethods(BindingFlags.Static | BindingFlags.Public)
            .Single(m => m.Name == "rux" && m.GetParameters().Length == 2 && m.ReturnType.FullName == "Hex.SharedLibrary.Models.Lobby.GameStartInfo");
        DefaultTemplateSelector = Find("ckg").GetMethods(BindingFlags.Static | BindingFlags.Public)
            .Single(m => m.Name == "rww" && m.GetParameters().Length == 2 && m.ReturnType.Name == "qo");
        LobbySubmitter = Find("gd").GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .Single(m => m.Name == "hnr" && m.GetParameters().Length == 3);
        MapChangeBuilder = Find("fs").GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Single(m => m.Name == "hsk" && m.GetParameters().Length == 3);
        UiInputProcessor = typeof(InputSystemUIInputModule).GetMethod("Process") ?? throw new MissingMethodException("ui_input_processor");
        UiPointerResetter = typeof(InputSystemUIInputModule).GetMethod("ResetPointers", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic) ?? throw new MissingMethodException("ui_pointer_reset");
        // Keeps every public instance void method that takes exactly one Hex.InputSys.InputAction.
        // Several may exist, and at least one is required.
        GameInputDispatchers = Find("cbf").GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .Where(m => m.ReturnType == typeof(void) && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.FullName == "Hex.InputSys.InputAction")
            .ToArray();
        if (GameInputDispatchers.Length == 0) throw new MissingMethodException("game_input_dispatcher");
        GameInputContexts = NativeInputHooks.Contexts(Find("cbe"), typeof(Hex.InputSys.InputAction), "qqc");
        if (GameInputContexts.Length == 0) throw new MissingMethodException("game_input_context");
        // Pre-checks each file manager method called later, by name and argument count. A missing
        // one then fails here, not halfway through writing a template.
        Required(filesystem, "jui", 2);
        Required(filesystem, "jtd", 5);
        Required(filesystem, "jsm", 1);
        Required(filesystem, "jsq", 1);
        Required(filesystem, "jsy", 2);
        Required(filesystem, "jsz", 2);
        Required(filesystem, "jsp", 1);
        Required(filesystem, "jtc", 2);
    }

    /// <summary>
    /// The order of steps matters. It parses the draft, builds and patches metadata, finds and
    /// verifies the user folder, and refuses to overwrite a foreign file. Then it writes, re-reads
    /// and compares, and only after that records the path and touches the lobby.
    /// </summary>
    internal ImportFeedback Import(DownloadedTemplate download)
    {
        if (importing) throw new InvalidOperationException("import_in_progress");
        importing = true;
        try
        {
            var json = download.Json;
            // JSON without the template marker stops the import before the file manager is
            // touched.
            var info = TemplateDocument.ReadInfo(json) ?? throw new InvalidOperationException("invalid_template_marker");
            var draft = info.Draft;
            var manager = filesystem.GetProperty("bvyg", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                ?? throw new InvalidOperationException("filesystem_not_ready");
            // The same UTF-8 bytes go to jui and jtd. The JSON is encoded again later to compare
            // with what the manager returns.
            var bytes = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(Encoding.UTF8.GetBytes(json));
            var mapTemplate = Enum.Parse(fileType, "MapTemplate");
            // jui's result is patched from the JSON and then passed unchanged to jtd. The hash
            // below is read from this patched object.
            var metadata = Call(manager, "jui", mapTemplate, bytes) ?? throw new InvalidOperationException("metadata_unavailable");
            MetadataPatcher.Apply(json, metadata);
            var hash = MetadataPatcher.Read(metadata, "hashSum") as string;
            // Stops before writing when the patched metadata has no usable hashSum. Empty,
            // whitespace-only and all-'0' strings all count as missing.
            if (string.IsNullOrWhiteSpace(hash) || hash.All(c => c == '0')) throw new InvalidOperationException("template_hash_missing");
            var templatesRoot = Call(manager, "jsm", Enum.Parse(rootFolder, "MapTemplates"))
                ?? throw new InvalidOperationException("filesystem_not_ready");
            var officialFolder = Call(manager, "jsq", templatesRoot)
                ?? throw new InvalidOperationException("filesystem_not_ready");
            var officialPath = MetadataPatcher.Read(officialFolder, "virtualPath") as string ?? throw new InvalidOperationException("filesystem_not_ready");
            // The user folder path is derived from the path jsq reports, looked up, then read
            // back. Writing is refused unless the manager reports exactly the derived path.
            var folderPath = FileLookup.UserTemplateFolder(officialPath);
            var folder = FileLookup.FolderByPath(manager, folderPath) ?? throw new InvalidOperationException("user_template_folder_unavailable");
            var actualFolderPath = MetadataPatcher.Read(Call(manager, "jsq", folder) ?? throw new InvalidOperationException("user_template_folder_unavailable"), "virtualPath") as string;
            if (actualFolderPath is null) throw new InvalidOperationException("user_template_folder_unavailable");
            if (actualFolderPath != folderPath) throw new InvalidOperationException("user_template_folder_mismatch");
            var path = actualFolderPath.TrimEnd('/') + "/" + info.FileName;
            // A file already at the target path is overwritten only when ReadPicks recognises its
            // content. Anything else there stops the import with output_file_not_owned.
            var existing = FileLookup.ByPath(manager, path);
            if (existing is not null)
            {
                var existingBytes = Call(manager, "jtc", existing, true) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>
                    ?? throw new InvalidOperationException("existing_template_unreadable");
                if (TemplateDocument.ReadPicks(Encoding.UTF8.GetString(existingBytes.ToArray())) is null)
                    throw new InvalidOperationException("output_file_not_owned");
            }
            // From here on every fact is re-read from the manager rather than taken from this
            // call, so a write that silently did nothing fails one of the lookups below.
            Call(manager, "jtd", path, false, mapTemplate, metadata, bytes);
            var registered = FileLookup.ByPath(manager, path) ?? throw new InvalidOperationException("template_registration_missing_path");
            var registeredMetadata = Call(manager, "jsp", registered) ?? throw new InvalidOperationException("template_registration_missing_info");
            var registeredMeta = MetadataPatcher.Read(registeredMetadata, "meta");
            if (registeredMeta is null) throw new InvalidOperationException("template_registration_missing_meta");
            // The registered title must equal info.Name and the registered hashSum the pre-write
            // hash. The stored bytes must equal the JSON byte for byte.
            if (!Equals(MetadataPatcher.Read(registeredMeta, "title"), info.Name)) throw new InvalidOperationException("template_registration_title_mismatch");
            if (!Equals(MetadataPatcher.Read(registeredMeta, "hashSum"), hash)) throw new InvalidOperationException("template_registration_hash_mismatch");
            var registeredBytes = Call(manager, "jtc", registered, true) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>
                ?? throw new InvalidOperationException("template_registration_unreadable");
            if (!registeredBytes.ToArray().SequenceEqual(Encoding.UTF8.GetBytes(json))) throw new InvalidOperationException("template_registration_content_mismatch");
            // Recorded only after every read-back check in this method passes.
            Plugin.SetAppliedPath(path);
            var applied = false;
            string? warning = null;
            // Both follow-up steps run after the save and cannot undo it. A lobby failure becomes
            // the returned warning, while a refresh failure is only logged.
            try { applied = ApplyToCurrentLobby(registered); }
            catch (Exception ex) { warning = ex.GetBaseException().Message; Plugin.Instance.Log.LogWarning("Template saved, lobby selection failed: " + warning); }
            try { RefreshOpenBrowsers(); }
            catch (Exception ex) { Plugin.Instance.Log.LogWarning("Template registered; reopen the template picker: " + ex.GetBaseException().GetType().Name); }
            Plugin.Instance.Log.LogInfo($"Imported completed room {draft.RoomCode} hash={hash} into {path}");
            return new ImportFeedback(applied, warning);
        }
        finally
        {
            importing = false;
        }
    }

    /// <summary>
    /// Returns false with no change unless the file is a MapTemplate whose title passes
    /// IsManagedTemplateName and whose content yields TournamentSettings. Speed codes are checked
    /// before any patching, so an unknown code throws instead of leaving startInfo partly changed.
    /// </summary>
    internal bool ApplyRoomSettings(object file, object startInfo)
    {
        var manager = filesystem.GetProperty("bvyg", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
        if (manager is null) return false;
        var info = Call(manager, "jsp", file);
        if (info is null || !Equals(MetadataPatcher.Read(info, "type")?.ToString(), "MapTemplate")) return false;
        var meta = MetadataPatcher.Read(info, "meta");
        if (meta is null || !DraftFormat.IsManagedTemplateName(MetadataPatcher.Read(meta, "title") as string)) return false;
        var bytes = Call(manager, "jtc", file, true) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>
            ?? throw new InvalidOperationException("template_unreadable");
        var content = Encoding.UTF8.GetString(bytes.ToArray());
        var settings = TournamentSettings.FromTemplate(content);
        if (settings is null) return false;
        // The speed catalog is resolved only when a speed setting is present. It is tried as a
        // property first, then as a field.
        if (settings.Game.ContainsKey("MapSpeed") || settings.Game.ContainsKey("BattleSpeed"))
        {
            var speedType = Find("bao");
            var speedCatalog = speedType.GetProperty("bwtr", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                ?? speedType.GetField("bwtr", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                ?? throw new InvalidOperationException("speed_catalog_unavailable");
            foreach (var name in new[] { "MapSpeed", "BattleSpeed" })
            {
                // Each speed that is present must be an integer code found in the catalog. For
                // example, MapSpeed 3 with no code 3 in the catalog throws unsupported_speed_code.
                if (settings.Game.TryGetValue(name, out var value) && !SpeedCatalog.ContainsCode(speedCatalog, value.GetInt32()))
                    throw new InvalidOperationException("unsupported_speed_code");
            }
        }
        // The patcher's result is what the method returns. The verification log runs only when it
        // reports success.
        var applied = TournamentSettingsPatcher.Apply(content, startInfo);
        if (applied) Plugin.Instance.Log.LogInfo($"Tournament settings revision={settings.Revision} verified on managed template {TemplateDocument.ReadInfo(content)!.Name}");
        return applied;
    }

    /// <summary>
    /// Patches the lobby state's own GameStartInfo in place, and only for the three listed play
    /// modes. Any other mode returns with the state untouched.
    /// </summary>
    internal void PrepareLobbySubmit(object state, object file)
    {
        var mode = Convert.ToInt32(MetadataPatcher.Read(state, "GameMode"));
        if (mode is not (int)PlayMode.OnTeams and not (int)PlayMode.AllPick and not (int)PlayMode.FreeForAll) return;
        var startInfo = MetadataPatcher.Read(state, "GameStartInfo") ?? throw new InvalidOperationException("lobby_start_info_missing");
        if (ApplyRoomSettings(file, startInfo)) Plugin.Instance.Log.LogInfo("Tournament settings applied to the final lobby creation request.");
    }

    /// <summary>
    /// Patches a clone, so the lobby state's GameStartInfo is left as it was. The patched copy is
    /// added as an extra CmdLobbySetStartInfoSettings to the same command batch as the template
    /// change, and only when lobby.hjp() is true and a start info is present.
    /// </summary>
    internal void AppendMapSettings(global::fs lobby, global::qo file,
        Il2CppSystem.Collections.Generic.List<Hex.SharedLibrary.Commands.ICommand> commands)
    {
        if (!lobby.hjp()) return;
        var state = MetadataPatcher.Read(lobby, "cuqi");
        if (state is null) return;
        var mode = Convert.ToInt32(MetadataPatcher.Read(state, "GameMode"));
        if (mode is not (int)PlayMode.OnTeams and not (int)PlayMode.AllPick and not (int)PlayMode.FreeForAll) return;
        if (MetadataPatcher.Read(state, "GameStartInfo") is not Hex.SharedLibrary.Models.Lobby.GameStartInfo original) return;
        var startInfo = original.Clone();
        if (!ApplyRoomSettings(file, startInfo)) return;
        commands.Add(new Hex.SharedLibrary.Commands.Lobby.CmdLobbySetStartInfoSettings(startInfo).Cast<Hex.SharedLibrary.Commands.ICommand>());
        Plugin.Instance.Log.LogInfo("Tournament settings appended to the host template-change command batch.");
    }

    /// <summary>
    /// Resolves Plugin.AppliedPath back to a file. The file is returned only while it is readable
    /// and its content names a FileName the stored path ends with, so a path ending in /A.json
    /// matches only content whose FileName is A.json.
    /// </summary>
    internal object? AppliedFile()
    {
        if (string.IsNullOrWhiteSpace(Plugin.AppliedPath)) return null;
        var manager = filesystem.GetProperty("bvyg", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
        if (manager is null) return null;
        var file = FileLookup.ByPath(manager, Plugin.AppliedPath);
        if (file is null) return null;
        if (Call(manager, "jtc", file, true) is not Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> bytes) return null;
        var info = TemplateDocument.ReadInfo(Encoding.UTF8.GetString(bytes.ToArray()));
        return info is null || !Plugin.AppliedPath.EndsWith("/" + info.FileName, StringComparison.Ordinal) ? null : file;
    }

    /// <summary>
    /// Selects the file in the current lobby only when all of these hold: the navigation state
    /// exists, hjp returns true, the mode is one of the three supported, and an active ScLobby2
    /// screen has cvsl set. Any failed condition returns false with no change.
    /// </summary>
    private static bool ApplyToCurrentLobby(object file)
    {
        var navigationBarType = Find("Hex.GameHub.NavigationBar.ScNavigationBarNetHub");
        var nav = navigationBarType.GetProperty("cczh", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
        if (nav is null) return false;
        var state = MetadataPatcher.Read(nav, "cczk");
        if (state is null) return false;
        if (!Equals(Call(state, "hjp"), true))
        {
            Plugin.Instance.Log.LogInfo("Template saved; current lobby is owned by another player.");
            return false;
        }
        var lobby = MetadataPatcher.Read(state, "cuqi");
        if (lobby is null) return false;
        var mode = MetadataPatcher.Read(lobby, "GameMode");
        if (Convert.ToInt32(mode) is not (int)PlayMode.OnTeams and not (int)PlayMode.AllPick and not (int)PlayMode.FreeForAll) return false;
        if (!ActiveObjects("Hex.GameHub.Lobby.UI.ScLobby2").Any(screen => Equals(MetadataPatcher.Read(screen, "cvsl"), true))) return false;
        // Passes the mode back as the boxed value read from the lobby, not the converted int.
        Call(state, "hjs", file, mode);
        Plugin.Instance.Log.LogInfo("Applied imported template to the current host lobby.");
        return true;
    }

    /// <summary>
    /// Any reflection failure counts as not ready. A missing navigationAlpha counts as ready.
    /// Otherwise its alpha must be at least 0.95, so 0.9 during a fade returns false.
    /// </summary>
    internal bool MainMenuReady()
    {
        try
        {
            var scMainMenu = Find("Hex.MainMenu.ScMainMenu");
            if (!Equals(scMainMenu.GetMethod("qky", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null), true)) return false;
            var instance = scMainMenu.GetProperty("me", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                ?? scMainMenu.GetField("me", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (instance is null) return false;
            var navigationAlpha = MetadataPatcher.Read(instance, "navigationAlpha");
            return navigationAlpha is null || Convert.ToSingle(MetadataPatcher.Read(navigationAlpha, "alpha")) >= 0.95f;
        }
        catch { return false; }
    }

    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects, so each one is kept only if its
    /// gameObject is activeInHierarchy. The Il2Cpp array is read through its Item indexer, with i
    /// converted to the indexer's declared type. The method is lazy and does nothing until
    /// enumerated.
    /// </summary>
    private static IEnumerable<object> ActiveObjects(string typeName)
    {
        var type = Find(typeName);
        var method = typeof(Resources).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m => m.Name == "FindObjectsOfTypeAll" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
        var array = method.MakeGenericMethod(type).Invoke(null, null);
        if (array is null) yield break;
        var count = Convert.ToInt32(MetadataPatcher.Read(array, "Length"));
        var item = array.GetType().GetProperty("Item")!;
        var indexType = item.GetIndexParameters().Single().ParameterType;
        for (var i = 0; i < count; i++)
        {
            var instance = item.GetValue(array, new[] { Convert.ChangeType(i, indexType) });
            if (instance is null) continue;
            var gameObject = MetadataPatcher.Read(instance, "gameObject");
            if (gameObject is not null && Equals(MetadataPatcher.Read(gameObject, "activeInHierarchy"), true)) yield return instance;
        }
    }

    /// <summary>
    /// Walks objects the same way as ActiveObjects, but throws when the array or indexer is
    /// missing. Every active browser with both chee and chef set gets yhr called with those two
    /// values.
    /// </summary>
    private static void RefreshOpenBrowsers()
    {
        var browserType = Find("Hex.UI.GeneralKit.BhFileExplorer");
        var method = typeof(Resources).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m => m.Name == "FindObjectsOfTypeAll" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
        var browsers = method.MakeGenericMethod(browserType).Invoke(null, null) ?? throw new InvalidOperationException("browser_refresh_failed");
        var count = Convert.ToInt32(MetadataPatcher.Read(browsers, "Length"));
        var item = browsers.GetType().GetProperty("Item") ?? throw new InvalidOperationException("browser_refresh_failed");
        var indexType = item.GetIndexParameters().Single().ParameterType;
        for (var i = 0; i < count; i++)
        {
            var browser = item.GetValue(browsers, new[] { Convert.ChangeType(i, indexType) });
            if (browser is null) continue;
            var gameObject = MetadataPatcher.Read(browser, "gameObject");
            if (gameObject is null || !Equals(MetadataPatcher.Read(gameObject, "activeInHierarchy"), true)) continue;
            var folder = MetadataPatcher.Read(browser, "chee");
            var selection = MetadataPatcher.Read(browser, "chef");
            if (folder is not null && selection is not null) Call(browser, "yhr", folder, selection);
        }
    }

    /// <summary>
    /// Matches by name and argument count only, so two overloads with equal arity make Single
    /// throw. Argument conversion is left to reflection's Invoke.
    /// </summary>
    private static object? Call(object target, string name, params object[] args) => Required(target.GetType(), name, args.Length).Invoke(target, args);

    private static MethodInfo Required(Type type, string name, int count)
        => type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Single(m => m.Name == name && m.GetParameters().Length == count);

    /// <summary>
    /// Returns the first match in GetAssemblies order. No match throws TypeLoadException, with the
    /// missing name as its message.
    /// </summary>
    private static Type Find(string name)
    {
        return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t is not null) ?? throw new TypeLoadException(name);
    }
}
