using System.Reflection;
using System.Text.Json;
using BepInEx;
using BepInEx.Host;
using Hex;
using QuavoNor.DraftBridge;
using UnityEngine;
using BridgePlugin = QuavoNor.DraftBridge.Plugin;

namespace QuavoNor.Tests.Panel;

/// <summary>
/// Starts the panel as Plugin.Load would past its game-build check: a stand-in game folder with the plug-in's config, the plug-in
/// loaded (Load binds its entries and stops at the check), NativeGame on the stand-in game, then ImportWindow added as Load adds it.
/// Frames and input go through the host Runner; Dispose stops it and puts back the statics the panel changes.
/// </summary>
sealed class PanelHost : IDisposable
{
    const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>The panel's text table (strings.json), as the plug-in embeds it.</summary>
    public static readonly Dictionary<string, Dictionary<string, string>> Strings =
        JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(typeof(ImportWindow).Assembly.GetManifestResourceStream("strings.json")!)!;
    static readonly FieldInfo[] EndpointState = typeof(PluginEndpoint).GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Where(f => !f.IsInitOnly && !f.IsLiteral).ToArray();
    readonly object?[] endpoint = EndpointState.Select(f => f.GetValue(null)).ToArray();
    public readonly string Folder = Directory.CreateTempSubdirectory("quavonor-panel-").FullName;
    public readonly bool Fantasy;
    public IReadOnlyList<(Rect rect, string text)> Drawn = [];
    public string[] Texts => Drawn.Select(d => d.text).ToArray();
    public string Log => File.ReadAllText(Path.Combine(Folder, "BepInEx", "LogOutput.log"));

    public PanelHost(bool showAtStartup = true, bool fantasy = true, string language = "en")
    {
        Fantasy = fantasy;
        Runner.Layout(Folder);
        Paths.SetGameRoot(Folder);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, BridgePlugin.Id + ".cfg"),
            $"[Interface]\nShowAtStartup = {(showAtStartup ? "true" : "false")}\nFantasyUI = {(fantasy ? "true" : "false")}\nPreferredLanguage = {language}\n");
        File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), "");
        GameRuntime.Start(Folder);
        var plugin = new BridgePlugin();
        Runner.Plugins.Add(plugin);
        plugin.Load();
        BridgePlugin.Game = new NativeGame();
        plugin.AddComponent<ImportWindow>();
    }

    public static string S(string language, string key, params object[] args) => string.Format(Strings[language][key], args);

    /// <summary>Runs frames a little apart in time, as the panel's motion and menu probe follow the clock.</summary>
    public void Frames(int count = 3)
    {
        for (var i = 0; i < count; i++) { Thread.Sleep(15); Drawn = Runner.Frame(); }
    }

    /// <summary>Runs frames until the panel draws (at most three seconds), then lets its slide-in finish.</summary>
    public bool Opened(int frames = 150)
    {
        for (var i = 0; i < frames && Drawn.Count == 0; i++) Frames(1);
        Thread.Sleep(300);
        Frames();
        return Drawn.Count > 0;
    }

    public void Click(string text) { var r = Drawn.First(d => d.text == text).rect; ClickAt(r.center.x, r.center.y); }
    public void ClickAt(float x, float y) { Runner.Click(x, y); Frames(); }

    /// <summary>The fantasy header's icon buttons sit at fixed offsets from its version line (header top + 35, header right edge).</summary>
    public void ClickHeader(string language, float fromRight, float fromVersionTop)
    {
        var version = Drawn.First(d => d.text == S(language, "fantasy_version", BridgePlugin.Version)).rect;
        var density = version.height / 21;
        ClickAt(version.xMax - fromRight * density, version.y + fromVersionTop * density);
    }

    /// <summary>The live panel.</summary>
    static object Ui => typeof(ImportWindowState).GetField("current", Any)!.GetValue(null)!;
    public object? Field(string name) => typeof(ImportWindowState).GetField(name, Any)!.GetValue(Ui);
    public void Set(string name, object? value) => typeof(ImportWindowState).GetField(name, Any)!.SetValue(Ui, value);

    public void Dispose()
    {
        Runner.Stop();
        BridgePlugin.Instance = null;
        BridgePlugin.Language = "en";
        for (var i = 0; i < EndpointState.Length; i++) EndpointState[i].SetValue(null, endpoint[i]);
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
