/*
 * Serves as the BepInEx entry point. On load it resets per-launch settings and checks the SHA-256
 * of the game's code and metadata files against fixed values; only then does it install Harmony
 * hooks on native lobby and input methods located by NativeGame. The hooks forward marked template
 * metadata, room settings, lobby submission and map changes to MetadataPatcher and NativeGame.
 * They also swallow game input while ImportWindow says the panel holds it. Config entries are
 * shared with the panel through static accessors that assume Load has run, and any setup failure
 * removes the hooks and disables the plugin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Hex.GameHub.Lobby;
using Hex.InputSys;
using Hex.SharedLibrary.Commands;
using UnityEngine;
using GameLobbyPage = global::fs;
using GameFile = global::qo;

namespace QuavoNor.DraftBridge;

[BepInPlugin(Id, "QuavoNor", Version)]
public sealed class Plugin : BasePlugin
{
    public const string Version = "0.5.20";
    public const string Id = "ru.quavonor";

    /// <summary>
    /// Set first thing in Load; every static accessor below dereferences it and so needs Load to
    /// have run.
    /// </summary>
    internal static Plugin? Instance = null;
    /// <summary>
    /// Null until setup succeeds, and null again after a failed setup or an unload. The hooks check
    /// it and then do nothing.
    /// </summary>
    internal static NativeGame? Game;
    /// <summary>
    /// Resolved language code read by the UI and updated by RefreshLanguage.
    /// </summary>
    internal static string Language = "en";
    private ConfigEntry<bool> showAtStartup = null!;
    private ConfigEntry<bool> fantasyInterface = null!;
    private ConfigEntry<string> savedBase = null!;
    private ConfigEntry<string> savedQuery = null!;
    private ConfigEntry<int> savedSettingsPreset = null!;
    private ConfigEntry<string> languagePreference = null!;
    /// <summary>
    /// Language reported by Steam, cached once found so the lookup is not repeated on each refresh.
    /// </summary>
    private string? detectedLanguage;
    internal static bool FantasyUI => Instance!.fantasyInterface.Value;
    private Harmony? harmony;

    internal static bool ShowAtStartup => Instance!.showAtStartup.Value;
    internal static string LastBase => Instance!.savedBase.Value;
    internal static void SetShowAtStartup(bool value)
    {
        Instance!.showAtStartup.Value = value;
        Instance.Config.Save();
    }
    internal static void SetBase(string value)
    {
        Instance!.savedBase.Value = value;
        Instance.Config.Save();
    }
    /// <summary>Session-only notice: restarting must not silently change gameplay.</summary>
    private string appliedPath = "";
    internal static string AppliedPath => Instance!.appliedPath;
    internal static void SetAppliedPath(string value) => Instance!.appliedPath = value;
    internal static string LastQuery => Instance!.savedQuery.Value;
    internal static int LastSettingsPreset => Instance!.savedSettingsPreset.Value;
    /// <summary>
    /// Assigns only values that differ from the stored ones. Unlike SetBase, it does not call
    /// Config.Save explicitly.
    /// </summary>
    internal static void RememberSearch(string query, int settingsPreset)
    {
        if (Instance!.savedQuery.Value != query) Instance.savedQuery.Value = query;
        if (Instance.savedSettingsPreset.Value != settingsPreset) Instance.savedSettingsPreset.Value = settingsPreset;
    }

    public override void Load()
    {
        Instance = this;
        // If Unity log listening is on in the BepInEx core config, it is switched off, which takes
        // effect at the next start, and a restart warning is logged.
        var unityLog = ConfigFile.CoreConfig.Bind("Logging", "UnityLogListening", false);
        if (unityLog.Value)
        {
            unityLog.Value = false;
            Log.LogWarning("UnityLogListening disabled for the next launch. Restart the game before multiplayer.");
        }
        // A separate config file at this path, when present, supplies the default for
        // PreferredLanguage. Save-on-set is turned off there so binding the entry does not write
        // to that file.
        var languageConfigPath = Path.Combine(Paths.BepInExRootPath, "config", "ru.quavonor.draftbridge.cfg");
        ConfigFile? preservedLanguage = File.Exists(languageConfigPath) ? new(languageConfigPath, false) : null;
        if (preservedLanguage != null) preservedLanguage.SaveOnConfigSet = false;
        showAtStartup = Config.Bind("Interface", "ShowAtStartup", true,
            "Open the panel when the main menu has appeared");
        fantasyInterface = Config.Bind("Interface", "FantasyUI", true,
            "Use the experimental atlas-based sidebar. False restores the legacy UI. Manual test build only.");
        savedBase = Config.Bind("Import", "BaseTemplate", DraftFormat.DefaultBaseId,
            "Selected server base template");
        languagePreference = Config.Bind("Interface", "PreferredLanguage",
            preservedLanguage?.Bind("Interface", "PreferredLanguage", "auto").Value ?? "auto",
            new ConfigDescription(
                "auto: Steam game language; or ru/en",
                new AcceptableValueList<string>("auto", "ru", "en")));
        savedQuery = Config.Bind("Search", "LastValue", "",
            "Current run's room code, URL or nickname; cleared at startup");
        savedSettingsPreset = Config.Bind("Import", "SettingsPresetId", 0,
            "Current run's settings preset ID; cleared to 0 (no settings) at startup");
        // Runs before any hook is installed, so the hooks never see search, base or preset values
        // from an earlier run.
        ResetLaunchState();

        try
        {
            // Hashes each listed file with SHA-256 and compares it case-insensitively with the
            // expected hex. Any mismatch aborts setup with unsupported_game_build before anything
            // is patched.
            foreach (var (relative, expected) in new Dictionary<string, string>
            {
                ["GameAssembly.dll"] = "caadfd5a5b07afdde2c60b17082cbb3d29a11d84a2137932043335807c733ab6",
                ["HeroesOldenEra_Data/il2cpp_data/Metadata/global-metadata.dat"] =
                "5f7bf8b11b69e4185b3ff392b67aa5ef7a781d2189b164463d50c7c4b2635f81"
            })
            {
                using var stream = File.OpenRead(Path.Combine(Paths.GameRootPath, relative));
                if (!Convert.ToHexString(System.Security.Cryptography.SHA256.Create().ComputeHash(stream))
                    .Equals(expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("unsupported_game_build");
            }

            // Compatibility setup and the NativeGame lookups run inside the try, so a failure in
            // either disables the plugin.
            InteropCompatibility.Install();
            Game = new();
            harmony = new(Id);
            // Postfixes receive the native result. Prefixes that return bool can skip the native
            // call by returning false.
            harmony.Patch(Game.MetadataBuilder,
                postfix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(MetadataPostfix),
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            harmony.Patch(Game.RoomSettingsBuilder,
                postfix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(RoomSettingsPostfix),
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            harmony.Patch(Game.DefaultTemplateSelector,
                prefix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(DefaultTemplatePrefix),
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            harmony.Patch(Game.LobbySubmitter,
                prefix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(LobbySubmitPrefix),
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            harmony.Patch(Game.MapChangeBuilder,
                postfix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(MapChangePostfix),
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            harmony.Patch(Game.UiInputProcessor,
                prefix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(UiInputPrefix),
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            // Each dispatcher and each context gets its own patch with the same prefix; the counts
            // are logged below.
            foreach (var dispatcher in Game.GameInputDispatchers)
                harmony.Patch(dispatcher,
                    prefix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(GameInputPrefix),
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            foreach (var context in Game.GameInputContexts)
                harmony.Patch(context,
                    prefix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(GameContextInputPrefix),
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            Log.LogInfo($"Scoped template metadata hook installed. Vanilla templates are untouched. Input dispatchers: {Game.GameInputDispatchers.Length}; input contexts: {Game.GameInputContexts.Length}.");
        }
        catch (Exception ex)
        {
            // Removes any hooks already applied so a partial setup never runs.
            harmony?.UnpatchSelf();
            Game = null;
            var cause = ex.GetBaseException();
            // Messages starting with interop_ or unsupported_ are logged in full; any other
            // failure logs only its exception type name.
            Log.LogError("QuavoNor disabled: " + (cause.Message.StartsWith("interop_", StringComparison.Ordinal) ||
                cause.Message.StartsWith("unsupported_", StringComparison.Ordinal) ? cause.Message : cause.GetType().Name));
            return;
        }

        // Added only after the hooks are in place; the early return above leaves the plugin
        // without its panel.
        AddComponent<ImportWindow>();
        InteropCompatibility.VerifyTimerUntouched();
        Log.LogInfo("QuavoNor UI ready: only Update/OnGUI/OnDestroy exported; managed UI state; build " + typeof(Plugin).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion);
    }

    /// <summary>
    /// Turns off save-on-set while clearing the values, so the whole reset is written by one
    /// Config.Save. The finally block restores the previous setting even if a step throws. The
    /// AppliedTemplate entry is bound only to blank it.
    /// </summary>
    private void ResetLaunchState()
    {
        appliedPath = "";
        var wasEnabled = Config.SaveOnConfigSet;
        Config.SaveOnConfigSet = false;
        try
        {
            Config.Bind("Import", "AppliedTemplate", "",
                "Legacy value; applied templates are no longer restored between game launches").Value = "";
            savedBase.Value = DraftFormat.DefaultBaseId;
            savedQuery.Value = "";
            savedSettingsPreset.Value = 0;
            Config.Save();
        }
        finally
        {
            Config.SaveOnConfigSet = wasEnabled;
        }
        Log.LogInfo("Launch state reset before native hooks: no applied template, default base, no settings preset, empty search.");
    }

    /// <summary>
    /// With the preference set to auto, finds Steamworks.SteamClient and SteamApps by name in the
    /// loaded assemblies. GameLanguage is read only when SteamClient.IsValid is true and is cached
    /// once it is non-blank. UiLanguage.Resolve then combines the preference with the detected
    /// value, which may be null.
    /// </summary>
    internal static void RefreshLanguage()
    {
        var instance = Instance!;
        if (instance.languagePreference.Value == "auto" && instance.detectedLanguage == null)
        {
            try
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                var steamClient = assemblies.Select(a => a.GetType("Steamworks.SteamClient", false))
                    .FirstOrDefault(t => t != null);
                if (Equals(steamClient?.GetProperty("IsValid",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.GetValue(null), true))
                {
                    var apps = assemblies.Select(a => a.GetType("Steamworks.SteamApps", false))
                        .FirstOrDefault(t => t != null);
                    var lang = apps?.GetProperty("GameLanguage",
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.GetValue(null) as string;
                    if (!string.IsNullOrWhiteSpace(lang)) instance.detectedLanguage = lang;
                }
            }
            catch { }
        }
        Language = UiLanguage.Resolve(instance.languagePreference.Value, instance.detectedLanguage);
    }
    internal static void SetLanguage(string language)
    {
        // Anything other than ru is stored as en, so auto cannot be chosen through this method.
        Instance!.languagePreference.Value = language == "ru" ? "ru" : "en";
        Instance.Config.Save();
        RefreshLanguage();
    }

    /// <summary>
    /// Acts only when the native call produced a result and the input text contains the quoted
    /// quavoNor key, so other templates pass through untouched. Errors are logged by type name and
    /// not rethrown into the game.
    /// </summary>
    private static void MetadataPostfix(string __0, object? __result)
    {
        if (__result == null || !__0.Contains("\"quavoNor\"", StringComparison.Ordinal)) return;
        try { MetadataPatcher.Apply(__0, __result); }
        catch (Exception ex) { Instance!.Log.LogError("Marked template metadata rejected: " + ex.GetBaseException().GetType().Name); }
    }

    /// <summary>
    /// Skips when either argument is null or setup failed. Exceptions are logged rather than passed
    /// into native code.
    /// </summary>
    private static void RoomSettingsPostfix(object? __0, object? __result)
    {
        if (__0 == null || __result == null || Game == null) return;
        try { Game.ApplyRoomSettings(__0, __result); }
        catch (Exception ex) { Instance!.Log.LogError("Tournament settings rejected: " + ex.GetBaseException().Message); }
    }

    /// <summary>
    /// A void prefix, so the native submit always runs afterwards, whether or not preparation
    /// succeeded.
    /// </summary>
    private static void LobbySubmitPrefix(object? __0, object? __1)
    {
        try { Game?.PrepareLobbySubmit(__0, __1); }
        catch (Exception ex) { Instance!.Log.LogError("Final lobby settings rejected: " + ex.GetBaseException().Message); }
    }

    /// <summary>
    /// __2 is the native command list; host template settings are appended to it only when it
    /// exists.
    /// </summary>
    private static void MapChangePostfix(GameLobbyPage __instance, GameFile __0, Il2CppSystem.Collections.Generic.List<ICommand> __2)
    {
        try { if (__2 is not null) Game?.AppendMapSettings(__instance, __0, __2); }
        catch (Exception ex) { Instance!.Log.LogError("Host template settings rejected: " + ex.GetBaseException().Message); }
    }

    /// <summary>
    /// While the panel blocks input, resets the UI pointer state through NativeGame and returns
    /// false to skip the native input processing.
    /// </summary>
    private static bool UiInputPrefix(object __instance)
    {
        if (!ImportWindow.BlocksGameInput()) return true;
        Game?.UiPointerResetter.Invoke(__instance, null);
        return false;
    }

    /// <summary>
    /// Returning false skips the dispatcher, so blocked actions never reach the game.
    /// </summary>
    private static bool GameInputPrefix(InputAction __0) => !BlockGameAction(__0);

    /// <summary>
    /// Blocks only while the panel blocks input. Even then, an action is blocked only if the
    /// keyboard is captured or its value is one of the listed codes, which are treated as captured.
    /// </summary>
    private static bool BlockGameAction(InputAction action)
    {
        var block = ImportWindow.BlocksGameInput();
        if (!block) return false;
        var keyboardCaptured = ImportWindow.KeyboardCaptured;
        if (!keyboardCaptured)
        {
            switch ((int)action.inputAction)
            {
                case 0: case 2: case 3:
                case 21: case 22: case 23:
                case 42: case 43:
                    keyboardCaptured = true;
                    break;
            }
        }
        return keyboardCaptured && block;
    }

    /// <summary>
    /// For contexts, a blocked action skips the native method and reports true as its result.
    /// </summary>
    private static bool GameContextInputPrefix(InputAction __0, ref bool __result)
    {
        if (!BlockGameAction(__0)) return true;
        __result = true;
        return false;
    }

    /// <summary>
    /// For AdventureMap only, returns the template NativeGame reports as applied instead of the
    /// game's default. Other modes, no applied template or an exception fall back to the native
    /// choice.
    /// </summary>
    private static bool DefaultTemplatePrefix(EGameMode __0, ref GameFile __result)
    {
        if (Game == null || __0 != EGameMode.AdventureMap) return true;
        try
        {
            var applied = Game.AppliedFile() as GameFile;
            if (applied is null) return true;
            __result = applied;
            return false;
        }
        catch (Exception ex)
        {
            Instance!.Log.LogWarning("Could not preselect the applied template: " + ex.GetType().Name);
            return true;
        }
    }

    /// <summary>
    /// Removes all hooks and clears Game, so code that checks it treats the plugin as inactive.
    /// </summary>
    public override bool Unload()
    {
        harmony?.UnpatchSelf();
        Game = null;
        return true;
    }
}
