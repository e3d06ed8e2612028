using System.Reflection;
using BepInEx;
using BepInEx.Host;
using HarmonyLib;
using Hex;
using QuavoNor.DraftBridge;
using BridgePlugin = QuavoNor.DraftBridge.Plugin;

namespace QuavoNor.Tests.Plugin;

/// <summary>
/// One test's stand-in game folder with the plug-in loaded in it. Load stops at the game-build check, so Start makes what Load
/// makes past it: NativeGame and, when asked, Plugin's hooks patched onto the game methods as Load patches them. Dispose stops
/// the host, removes the patches and resets the plug-in's statics and Paths.
/// </summary>
sealed class StandInGame : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("quavonor-plugin-").FullName;
    readonly UnityEngine.Object[] live = UnityEngine.Object.Live;
    readonly string? root = Paths.GameRootPath;
    Harmony? harmony;
    public string Log => File.ReadAllText(Path.Combine(Folder, "BepInEx", "LogOutput.log"));
    public string Text(string path) => File.ReadAllText(Path.Combine(Folder, path));

    /// <summary>Lays out the folder, then writes the given files (paths relative to the game folder).</summary>
    public StandInGame(params (string Path, string Text)[] files)
    {
        Runner.Layout(Folder);
        Paths.SetGameRoot(Folder);
        foreach (var (path, text) in files) File.WriteAllText(Path.Combine(Folder, path), text);
    }

    public BridgePlugin Load() { var plugin = new BridgePlugin(); plugin.Load(); return plugin; }

    public NativeGame Start(bool hooks = false)
    {
        Load();
        var game = BridgePlugin.Game = new NativeGame();
        if (hooks)
        {
            harmony = new Harmony("quavonor.tests");
            foreach (var (targets, hook) in new (MethodInfo[], string)[] { ([game.MetadataBuilder], "MetadataPostfix"), ([game.RoomSettingsBuilder], "RoomSettingsPostfix"),
                ([game.DefaultTemplateSelector], "DefaultTemplatePrefix"), ([game.LobbySubmitter], "LobbySubmitPrefix"), ([game.MapChangeBuilder], "MapChangePostfix"),
                ([game.UiInputProcessor], "UiInputPrefix"), (game.GameInputDispatchers, "GameInputPrefix"), (game.GameInputContexts, "GameContextInputPrefix") })
            {
                var method = new HarmonyMethod(typeof(BridgePlugin).GetMethod(hook, BindingFlags.Static | BindingFlags.NonPublic));
                foreach (var target in targets) harmony.Patch(target, prefix: hook.EndsWith("Prefix") ? method : null, postfix: hook.EndsWith("Postfix") ? method : null);
            }
        }
        GameRuntime.Start(Folder);
        return game;
    }

    public void Dispose()
    {
        Runner.Stop();
        harmony?.UnpatchAll(harmony.Id);
        (BridgePlugin.Game, BridgePlugin.Instance, BridgePlugin.Language) = (null, null, "en");
        foreach (var o in UnityEngine.Object.Live.Except(live)) UnityEngine.Object.Destroy(o);
        if (root is not null) Paths.SetGameRoot(root);
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
