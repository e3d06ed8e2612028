/*
 * Binds by reflection to the game's file manager, lobby, main menu and input types, then imports a
 * downloaded template into the user template folder and pushes tournament settings into lobby
 * start requests. The constructor resolves each type and method once and throws on any failed
 * lookup, so a mismatched game build fails at construction instead of partway through an import.
 * Import writes the template, reads it back to check title, hash and bytes, passes the path to
 * Plugin.SetAppliedPath, and then tries to select it in the lobby and refresh open browsers,
 * neither of which can fail the import. ApplyRoomSettings is shared by PrepareLobbySubmit and
 * AppendMapSettings, and AppliedFile finds the recorded file again through Plugin.AppliedPath. The
 * file manager is read fresh from the static bvyg property on each call.
 */
using Hex.Files;
using Hex.GameHub.NavigationBar;
using Hex.Map;
using Hex.SharedLibrary.Models.Lobby;
using Hex.UI.GeneralKit;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Reflection;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace QuavoNor.DraftBridge;

/// <summary>
/// Instance state is only the resolved reflection handles plus the importing flag, so one instance
/// can serve repeated imports.
/// </summary>
internal sealed class NativeGame
{
    private readonly Type filesystem;
    private readonly Type rootFolder;
    private readonly Type fileType;
    /// <summary>
    /// Set at the start of Import and cleared in its finally block, so a failed import does not
    /// block the next one.
    /// </summary>
    private bool importing;

    internal NativeGame()
    {
        filesystem = Find("qv");
        rootFolder = Find("Hex.Files.RootFolder");
        fileType = Find("Hex.Files.FileType");
        // GetMethod matches the exact single string parameter; the return-type check below rejects
        // a same-named method that produces something other than MetaInfo.
        MetadataBuilder = Find("bnb").GetMethod("nnx", BindingFlags.Public | BindingFlags.Static, null, [typeof(string)], null)
            ?? throw new MissingMethodException("template_metadata_builder");
        if (MetadataBuilder.ReturnType.FullName != "Hex.Map.MetaInfo")
        {
            throw new MissingMethodException("template_metadata_builder");
        }
        // Single throws when zero or several static methods match name, parameter count and return
        // type, so an ambiguous match also stops construction.
        RoomSettingsBuilder = Find("cjt").GetMethods(BindingFlags.Public | BindingFlags.Static).Single(m =>
            m.Name == "rux" && m.GetParameters().Length == 2 && m.ReturnType.FullName == "Hex.SharedLibrary.Models.Lobby.GameStartInfo");
        DefaultTemplateSelector = Find("ckg").GetMethods(BindingFlags.Public | BindingFlags.Static).Single(m =>
            m.Name == "rww" && m.GetParameters().Length == 2 && m.ReturnType.Name == "qo");
        LobbySubmitter = Find("gd").GetMethods(BindingFlags.Public | BindingFlags.Instance).Single(m =>
            m.Name == "hnr" && m.GetParameters().Length == 3);
        MapChangeBuilder = Find("fs").GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Single(m =>
            m.Name == "hsk" && m.GetParameters().Length == 3);
        UiInputProcessor = typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule).GetMethod("Process")
            ?? throw new MissingMethodException("ui_input_processor");
        UiPointerResetter = typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule).GetMethod(
            "ResetPointers",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) ?? throw new MissingMethodException("ui_pointer_reset");
        // Collects every public void instance method on cbf that takes one InputAction; any number
        // is accepted, but zero throws below.
        GameInputDispatchers = [.. Find("cbf").GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Where(m => m.ReturnType == typeof(void) && m.GetParameters().Length == 1
                && m.GetParameters()[0].ParameterType.FullName == "Hex.InputSys.InputAction")];
        if (GameInputDispatchers.Length == 0) throw new MissingMethodException("game_input_dispatcher");
        // The results are discarded; these calls only make construction fail early if the file
        // manager lacks a method with that name and argument count.
        Required(filesystem, "jui", 2); Required(filesystem, "jtd", 5);
        Required(filesystem, "jsm", 1); Required(filesystem, "jsq", 1); Required(filesystem, "jsy", 2);
        Required(filesystem, "jsz", 2); Required(filesystem, "jsp", 1); Required(filesystem, "jtc", 2);
    }

    internal MethodInfo MetadataBuilder { get; }
    internal MethodInfo RoomSettingsBuilder { get; }
    internal MethodInfo DefaultTemplateSelector { get; }
    internal MethodInfo LobbySubmitter { get; }
    internal MethodInfo MapChangeBuilder { get; }
    internal MethodInfo UiInputProcessor { get; }
    internal MethodInfo UiPointerResetter { get; }
    internal MethodInfo[] GameInputDispatchers { get; }

    internal ImportFeedback Import(DownloadedTemplate download)
    {
        // A second call while one is running throws instead of waiting.
        if (importing) throw new InvalidOperationException("import_in_progress");
        importing = true;
        try
        {
            string json = download.Json;
            // A null from ReadInfo aborts before the filesystem is touched.
            ManagedTemplateInfo managed = TemplateDocument.ReadInfo(json)
                ?? throw new InvalidOperationException("invalid_template_marker");
            Draft draft = managed.Draft;
            object? manager = filesystem.GetProperty(
                "bvyg", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (manager is null) throw new InvalidOperationException("filesystem_not_ready");
            // These UTF-8 bytes are used for metadata extraction and for the write, and the same
            // encoding of json is compared against the readback at the end.
            var extracted = new Il2CppStructArray<byte>(Encoding.UTF8.GetBytes(json));
            // Enum.Parse resolves the game's enum member by name and throws ArgumentException if
            // no member has that name.
            object fileKind = Enum.Parse(fileType, "MapTemplate");
            object metadata = Call(manager, "jui", fileKind, extracted)
                ?? throw new InvalidOperationException("metadata_unavailable");
            MetadataPatcher.Apply(json, metadata);
            // The hash is read after Apply has patched the metadata, so the later registration
            // check compares against the patched value.
            string hashSum = MetadataPatcher.Read(metadata, "hashSum") as string
                ?? throw new InvalidOperationException("template_hash_missing");
            // A blank hash or one made only of '0' characters is rejected the same way as a
            // missing one.
            if (string.IsNullOrWhiteSpace(hashSum) || hashSum.All(c => c == '0'))
            {
                throw new InvalidOperationException("template_hash_missing");
            }
            // Path chain: root folder, its info, its virtualPath, the derived user folder path,
            // that folder and its own reported path.
            object root = Call(manager, "jsm", Enum.Parse(rootFolder, "MapTemplates"))
                ?? throw new InvalidOperationException("filesystem_not_ready");
            object rootInfo = Call(manager, "jsq", root)
                ?? throw new InvalidOperationException("filesystem_not_ready");
            string virtualPath = MetadataPatcher.Read(rootInfo, "virtualPath") as string
                ?? throw new InvalidOperationException("filesystem_not_ready");
            string folderPath = FileLookup.UserTemplateFolder(virtualPath);
            object folder = FileLookup.FolderByPath(manager, folderPath)
                ?? throw new InvalidOperationException("user_template_folder_unavailable");
            object folderInfo = Call(manager, "jsq", folder)
                ?? throw new InvalidOperationException("user_template_folder_unavailable");
            string exactFolderPath = MetadataPatcher.Read(folderInfo, "virtualPath") as string
                ?? throw new InvalidOperationException("user_template_folder_unavailable");
            // The folder found by path must report exactly the requested path; any textual
            // difference aborts before writing.
            if (exactFolderPath != folderPath) throw new InvalidOperationException("user_template_folder_mismatch");
            // TrimEnd keeps a single separator whether or not the folder path ends in '/'.
            string output = exactFolderPath.TrimEnd('/') + "/" + managed.FileName;
            object? existing = FileLookup.ByPath(manager, output);
            // An existing file at the target is replaced only when its content parses through
            // ReadPicks; otherwise the import throws instead of overwriting it.
            if (existing is not null)
            {
                Il2CppStructArray<byte> bytes = Call(manager, "jtc", existing, true) as Il2CppStructArray<byte>
                    ?? throw new InvalidOperationException("existing_template_unreadable");
                if (TemplateDocument.ReadPicks(Encoding.UTF8.GetString(bytes.ToArray())) is null)
                {
                    throw new InvalidOperationException("output_file_not_owned");
                }
            }
            // The return value is ignored; success is judged by the lookups and comparisons that
            // follow.
            Call(manager, "jtd", output, false, fileKind, metadata, extracted);
            object registered = FileLookup.ByPath(manager, output)
                ?? throw new InvalidOperationException("template_registration_missing_path");
            object registeredInfo = Call(manager, "jsp", registered)
                ?? throw new InvalidOperationException("template_registration_missing_info");
            object meta = MetadataPatcher.Read(registeredInfo, "meta")
                ?? throw new InvalidOperationException("template_registration_missing_meta");
            // Equals(object, object) compares the stored title with managed.Name by value, so a
            // differently named registration is rejected.
            if (!Equals(MetadataPatcher.Read(meta, "title"), managed.Name))
            {
                throw new InvalidOperationException("template_registration_title_mismatch");
            }
            if (!Equals(MetadataPatcher.Read(meta, "hashSum"), hashSum))
            {
                throw new InvalidOperationException("template_registration_hash_mismatch");
            }
            Il2CppStructArray<byte> registeredContent = Call(manager, "jtc", registered, true) as Il2CppStructArray<byte>
                ?? throw new InvalidOperationException("template_registration_unreadable");
            // Byte-for-byte comparison of the stored content with the UTF-8 JSON catches any
            // change the manager made during the write.
            if (!registeredContent.ToArray().SequenceEqual(Encoding.UTF8.GetBytes(json)))
            {
                throw new InvalidOperationException("template_registration_content_mismatch");
            }
            // Reached only after every registration check passed.
            Plugin.SetAppliedPath(output);
            bool lobbyUpdated = false;
            string? warning = null;
            // A lobby failure is downgraded to a warning, returned in ImportFeedback with
            // lobbyUpdated left false.
            try
            {
                lobbyUpdated = ApplyToCurrentLobby(registered);
            }
            catch (Exception exception)
            {
                warning = exception.GetBaseException().Message;
                Plugin.Instance.Log.LogWarning("Template saved, lobby selection failed: " + warning);
            }
            // Only the exception type name is logged; the saved template is unaffected.
            try { RefreshOpenBrowsers(); }
            catch (Exception exception)
            {
                Plugin.Instance.Log.LogWarning("Template registered; reopen the template picker: " + exception.GetBaseException().GetType().Name);
            }
            Plugin.Instance.Log.LogInfo($"Imported completed room {draft.RoomCode} hash={hashSum} into {output}");
            return new ImportFeedback(lobbyUpdated, warning);
        }
        finally { importing = false; }
    }

    /// <summary>
    /// Returns false without changes when the file is not a MapTemplate, lacks the "QuavoNor - "
    /// title prefix or yields no settings; throws when the content cannot be read or a speed code
    /// is unsupported.
    /// </summary>
    internal bool ApplyRoomSettings(object file, object startInfo)
    {
        object? manager = filesystem.GetProperty("bvyg", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
        if (manager is null) return false;
        object? info = Call(manager, "jsp", file);
        // The type value is compared by its ToString text against the enum member name.
        if (info is null || Equals(MetadataPatcher.Read(info, "type")?.ToString(), "MapTemplate") is false) return false;
        object? meta = MetadataPatcher.Read(info, "meta");
        // A missing title counts as empty and fails the ordinal, case-sensitive prefix check.
        if (meta is null || !(MetadataPatcher.Read(meta, "title") as string ?? "")
            .StartsWith("QuavoNor - ", StringComparison.Ordinal)) return false;
        if (Call(manager, "jtc", file, true) is not Il2CppStructArray<byte> bytes)
        {
            throw new InvalidOperationException("template_unreadable");
        }
        string json = Encoding.UTF8.GetString(bytes.ToArray());
        TournamentSettings? settings = TournamentSettings.FromTemplate(json);
        if (settings is null) return false;
        // Speeds are checked against the game's catalog only when the template sets one; e.g.
        // MapSpeed present with a code not in the catalog throws, while an absent BattleSpeed is
        // skipped by TryGetValue.
        if (settings.Game.ContainsKey("MapSpeed") || settings.Game.ContainsKey("BattleSpeed"))
        {
            Type catalog = Find("bao");
            // The catalog is read as a static property first, then as a static field.
            object? values = catalog.GetProperty("bwtr", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                ?? catalog.GetField("bwtr", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                ?? throw new InvalidOperationException("speed_catalog_unavailable");
            foreach (string field in new[] { "MapSpeed", "BattleSpeed" })
            {
                // GetInt32 throws if the stored value is not an integer JSON number.
                if (settings.Game.TryGetValue(field, out JsonElement value)
                    && !SpeedCatalog.ContainsCode(values, value.GetInt32()))
                {
                    throw new InvalidOperationException("unsupported_speed_code");
                }
            }
        }
        // TournamentSettingsPatcher writes into startInfo; its result becomes this method's
        // result.
        bool applied = TournamentSettingsPatcher.Apply(json, startInfo);
        if (applied) Plugin.Instance.Log.LogInfo(
            "Tournament settings revision=" + settings.Revision
            + " verified on managed template " + TemplateDocument.ReadInfo(json)!.Name);
        return applied;
    }

    /// <summary>
    /// Only game modes 0, 2 and 1000 are handled; any other mode returns without touching the
    /// state.
    /// </summary>
    internal void PrepareLobbySubmit(object state, object file)
    {
        int mode = Convert.ToInt32(MetadataPatcher.Read(state, "GameMode"));
        switch (mode)
        {
            case 0 or 2 or 1000:
                // The object read from the state is passed directly, not a clone, so patches apply
                // to the request being prepared.
                var startInfo = MetadataPatcher.Read(state, "GameStartInfo")
                    ?? throw new InvalidOperationException("lobby_start_info_missing");
                // Exceptions from ApplyRoomSettings are not caught here and reach the caller.
                if (ApplyRoomSettings(file, startInfo))
                {
                    Plugin.Instance.Log.LogInfo($"Tournament settings applied to the final lobby creation request.");
                }
                break;
            default: return;
        }
    }

    internal void AppendMapSettings(global::fs lobby, global::qo file, Il2CppSystem.Collections.Generic.List<Hex.SharedLibrary.Commands.ICommand> commands)
    {
        // Returns without appending anything when hjp reports false.
        if (!lobby.hjp()) return;
        object? state = MetadataPatcher.Read(lobby, "cuqi");
        if (state is null) return;
        int mode = Convert.ToInt32(MetadataPatcher.Read(state, "GameMode"));
        switch (mode)
        {
            case 0 or 2 or 1000:
                if (MetadataPatcher.Read(state, "GameStartInfo") is not GameStartInfo source) return;
                // The clone keeps the lobby's current start info unchanged; the new settings
                // travel only in the appended command.
                GameStartInfo startInfo = source.Clone();
                if (!ApplyRoomSettings(file, startInfo)) return;
                var command = new Hex.SharedLibrary.Commands.Lobby.CmdLobbySetStartInfoSettings(startInfo);
                // The interop Cast converts the command to the list's ICommand element type.
                commands.Add(command.Cast<Hex.SharedLibrary.Commands.ICommand>());
                Plugin.Instance.Log.LogInfo("Tournament settings appended to the host template-change command batch.");
                break;
            default: return;
        }
    }

    /// <summary>
    /// Re-resolves on each call and returns null when the path is unset, the manager or file is
    /// missing, content is unreadable or unmanaged, or the path does not end in "/" plus the
    /// template's FileName, e.g. path ".../a.json" with FileName "b.json".
    /// </summary>
    internal object? AppliedFile()
    {
        if (string.IsNullOrWhiteSpace(Plugin.AppliedPath)) return null;
        object? manager = filesystem.GetProperty("bvyg", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
        if (manager is null) return null;
        object? file = FileLookup.ByPath(manager, Plugin.AppliedPath);
        if (file is null) return null;
        if (Call(manager, "jtc", file, true) is not Il2CppStructArray<byte> bytes) return null;
        ManagedTemplateInfo? info = TemplateDocument.ReadInfo(Encoding.UTF8.GetString(bytes.ToArray()));
        if (info is null || !Plugin.AppliedPath.EndsWith("/" + info.FileName, StringComparison.Ordinal)) return null;
        return file;
    }

    /// <summary>
    /// Returns true only after hjs is called; each missing object, a false hjp, an unhandled mode
    /// or no active ScLobby2 with cvsl true returns false.
    /// </summary>
    private static bool ApplyToCurrentLobby(object file)
    {
        object? instance = Find("Hex.GameHub.NavigationBar.ScNavigationBarNetHub")
            .GetProperty("cczh", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
        if (instance is null) return false;
        object? lobby = MetadataPatcher.Read(instance, "cczk");
        if (lobby is null) return false;
        if (!Equals(Call(lobby, "hjp"), true))
        {
            Plugin.Instance.Log.LogInfo("Template saved; current lobby is owned by another player.");
            return false;
        }
        object? state = MetadataPatcher.Read(lobby, "cuqi");
        if (state is null) return false;
        object? mode = MetadataPatcher.Read(state, "GameMode");
        switch (Convert.ToInt32(mode))
        {
            case 0 or 2 or 1000:
                // Any stops at the first active ScLobby2 whose cvsl is true.
                if (!ActiveObjects("Hex.GameHub.Lobby.UI.ScLobby2").Any(screen => Equals(MetadataPatcher.Read(screen, "cvsl"), true)))
                {
                    return false;
                }
                // The boxed mode value is passed as read from the state, not the converted int.
                Call(lobby, "hjs", file, mode);
                Plugin.Instance.Log.LogInfo("Applied imported template to the current host lobby.");
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Ready only when qky returns true, the menu screen exists and, if navigationAlpha is present,
    /// its alpha is at least 0.95; any exception yields false.
    /// </summary>
    internal bool MainMenuReady()
    {
        try
        {
            Type menu = Find("Hex.MainMenu.ScMainMenu");
            if (!Equals(menu.GetMethod("qky", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null), true)) return false;
            object? screen = menu.GetProperty("me", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                ?? menu.GetField("me", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (screen is null) return false;
            object? navigation = MetadataPatcher.Read(screen, "navigationAlpha");
            // A screen without navigationAlpha counts as ready.
            return navigation is null || Convert.ToSingle(MetadataPatcher.Read(navigation, "alpha")) >= 0.95f;
        }
        catch { return false; }
    }

    /// <summary>
    /// Lazy iterator: the reflection lookups run only when enumeration starts.
    /// </summary>
    private static IEnumerable<object> ActiveObjects(string typeName)
    {
        Type type = Find(typeName);
        // FindObjectsOfTypeAll also returns inactive objects, so results are filtered by
        // activeInHierarchy below.
        MethodInfo source = typeof(Resources).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m => m.Name == "FindObjectsOfTypeAll" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
        object? values = source.MakeGenericMethod(type).Invoke(null, null);
        if (values is null) yield break;
        int count = Convert.ToInt32(MetadataPatcher.Read(values, "Length"));
        PropertyInfo item = values.GetType().GetProperty("Item")!;
        // The indexer's parameter type is read at runtime and the loop counter is converted to it
        // with Convert.ChangeType.
        Type indexType = item.GetIndexParameters().Single().ParameterType;
        for (int i = 0; i < count; i++)
        {
            object? value = item.GetValue(values, [Convert.ChangeType(i, indexType)]);
            object? game = value is null ? null : MetadataPatcher.Read(value, "gameObject");
            if (game is not null && Equals(MetadataPatcher.Read(game, "activeInHierarchy"), true)) yield return value!;
        }
    }

    /// <summary>
    /// Uses the same scan as ActiveObjects but throws on a failed lookup, and calls yhr with chee
    /// and chef only when both are non-null.
    /// </summary>
    private static void RefreshOpenBrowsers()
    {
        Type type = Find("Hex.UI.GeneralKit.BhFileExplorer");
        MethodInfo source = typeof(Resources).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m => m.Name == "FindObjectsOfTypeAll" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
        object values = source.MakeGenericMethod(type).Invoke(null, null)
            ?? throw new InvalidOperationException("browser_refresh_failed");
        int count = Convert.ToInt32(MetadataPatcher.Read(values, "Length"));
        PropertyInfo item = values.GetType().GetProperty("Item")
            ?? throw new InvalidOperationException("browser_refresh_failed");
        Type indexType = item.GetIndexParameters().Single().ParameterType;
        for (int i = 0; i < count; i++)
        {
            object? browser = item.GetValue(values, [Convert.ChangeType(i, indexType)]);
            object? game = browser is null ? null : MetadataPatcher.Read(browser, "gameObject");
            if (game is null || !Equals(MetadataPatcher.Read(game, "activeInHierarchy"), true)) continue;
            object? supported = MetadataPatcher.Read(browser!, "chee");
            object? all = MetadataPatcher.Read(browser!, "chef");
            if (supported is not null && all is not null) Call(browser!, "yhr", supported, all);
        }
    }

    /// <summary>
    /// Resolves by name and argument count on the runtime type for each call; two same-named
    /// methods with that count make Single throw.
    /// </summary>
    private static object? Call(object target, string name, params object?[] args)
        => Required(target.GetType(), name, args.Length).Invoke(target, args);

    private static MethodInfo Required(Type type, string name, int count)
        => type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .Single(m => m.Name == name && m.GetParameters().Length == count);

    /// <summary>
    /// Returns the first match in GetAssemblies order and throws TypeLoadException when no loaded
    /// assembly defines the name.
    /// </summary>
    private static Type Find(string name)
        => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false))
            .FirstOrDefault(t => t is not null) ?? throw new TypeLoadException(name);
}
