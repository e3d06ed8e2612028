// Stands in for BepInEx's preloader and IL2CPP chainloader plus the game's player loop: sets Paths, starts the stand-in game,
// runs patchers from BepInEx/patchers, loads plug-ins from BepInEx/plugins, then drives Update/OnGUI of the components they add.
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Preloader.Core.Patching;
using BepInEx.Unity.IL2CPP;
using Hex;
using UnityEngine;
using Event = UnityEngine.Event;
using Input = UnityEngine.Input;

namespace BepInEx.Host;

public static class Runner
{
    static readonly ManualLogSource Log = new("BepInEx");
    static readonly Dictionary<string, string> Candidates = new(StringComparer.OrdinalIgnoreCase);
    static readonly Queue<Event> Queued = new();
    static bool resolving;
    static Vector2 mouse;
    public static readonly List<BasePlugin> Plugins = new();

    /// <summary>Lays out a stand-in game folder: the executable and GameAssembly.dll the installer looks for, the metadata file the
    /// plug-in hashes (placeholder bytes: no real build's hash), one map template, and BepInEx/{core,config,plugins,patchers}.</summary>
    public static void Layout(string folder)
    {
        foreach (var dir in new[] { "HeroesOldenEra_Data/il2cpp_data/Metadata", "MapTemplates/user", "BepInEx/core", "BepInEx/config", "BepInEx/plugins", "BepInEx/patchers" })
            Directory.CreateDirectory(Path.Combine(folder, dir));
        File.WriteAllText(Path.Combine(folder, "HeroesOldenEra.exe"), "stand-in game executable\n");
        File.WriteAllText(Path.Combine(folder, "GameAssembly.dll"), "stand-in game code\n");
        File.WriteAllText(Path.Combine(folder, "HeroesOldenEra_Data/il2cpp_data/Metadata/global-metadata.dat"), "stand-in game metadata\n");
        File.WriteAllText(Path.Combine(folder, "MapTemplates/Two Players.rmg.json"), "{\"name\":\"Two Players\"}\n");
    }

    /// <summary>Does BepInEx's start in the game folder: paths, fresh LogOutput.log, the core config's Unity log listening (on by default), the game, patchers (Initialize, then Finalizer), then each
    /// [BepInPlugin] BasePlugin's Load. Plug-in dependencies resolve from the plug-in and patcher folders; the host's own assemblies win.</summary>
    public static void Start(string gameFolder)
    {
        Paths.SetGameRoot(gameFolder);
        Directory.CreateDirectory(Paths.BepInExRootPath);
        File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), "");
        Log.LogMessage("BepInEx stand-in host - " + Paths.GameRootPath);
        ConfigFile.CoreConfig.Bind("Logging", "UnityLogListening", true, "Enables showing unity log messages in the BepInEx logging system.");
        GameRuntime.Start(Paths.GameRootPath);
        Candidates.Clear();
        if (!resolving)
        {
            resolving = true;
            AssemblyLoadContext.Default.Resolving += (context, name) => name.Name is { } n && Candidates.TryGetValue(n, out var path) ? context.LoadFromAssemblyPath(path) : null;
        }
        var patchers = Types(Paths.PatcherPluginPath).Where(t => typeof(BasePatcher).IsAssignableFrom(t) && !t.IsAbstract)
            .Select(t => { Log.LogInfo("Loading patcher " + t.FullName); return (BasePatcher)Activator.CreateInstance(t)!; }).ToList();
        foreach (var patcher in patchers) Guard(patcher.Info.Name, patcher.Initialize);
        foreach (var patcher in patchers) Guard(patcher.Info.Name, patcher.Finalizer);
        foreach (var type in Types(Paths.PluginPath).Where(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract))
        {
            if (type.GetCustomAttribute<BepInPlugin>() is not { } info) continue;
            Log.LogInfo($"Loading [{info.Name} {info.Version}]");
            Guard(info.Name, () => { var plugin = (BasePlugin)Activator.CreateInstance(type)!; Plugins.Add(plugin); plugin.Load(); });
        }
        Log.LogMessage($"Chainloader startup complete: {Plugins.Count} plug-in(s), {IL2CPPChainloader.Components.Count} component(s)");
    }

    static void Guard(string name, Action action)
    {
        try { action(); }
        catch (Exception e) { Log.LogError($"Error in {name}: {(e is TargetInvocationException { InnerException: { } inner } ? inner : e)}"); }
    }

    /// <summary>Every type of every .NET assembly under the folder (recursively), loaded once into the default context.</summary>
    static IEnumerable<Type> Types(string folder)
    {
        if (!Directory.Exists(folder)) return Array.Empty<Type>();
        var names = new List<AssemblyName>();
        foreach (var path in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
        {
            try { var name = AssemblyName.GetAssemblyName(path); Candidates.TryAdd(name.Name!, path); names.Add(name); }
            catch (BadImageFormatException) { }
        }
        return names.SelectMany(name =>
        {
            try { return AssemblyLoadContext.Default.LoadFromAssemblyName(name).GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>().ToArray(); }
            catch (Exception e) { Log.LogError($"Could not load {name.Name}: {e.Message}"); return Array.Empty<Type>(); }
        }).ToList();
    }

    /// <summary>Queues input for the next frame; positions are screen pixels from the top-left, like GUI coordinates.</summary>
    public static void MoveMouse(float x, float y) => Queue(EventType.MouseMove, x, y);
    public static void MouseDown(float x, float y, int button = 0) => Queue(EventType.MouseDown, x, y, button);
    public static void MouseUp(float x, float y, int button = 0) => Queue(EventType.MouseUp, x, y, button);
    public static void Click(float x, float y, int button = 0) { MouseDown(x, y, button); MouseUp(x, y, button); }
    public static void Scroll(float x, float y, float delta) => Queued.Enqueue(new Event { type = EventType.ScrollWheel, screenMousePosition = mouse = new(x, y), delta = new(0, delta) });
    public static void Key(KeyCode key, bool control = false, bool shift = false) => Queued.Enqueue(new Event { type = EventType.KeyDown, keyCode = key, control = control, command = control, shift = shift, screenMousePosition = mouse });
    public static void Type(string text) { foreach (var c in text) Queued.Enqueue(new Event { type = EventType.KeyDown, character = c, screenMousePosition = mouse }); }
    static void Queue(EventType type, float x, float y, int button = 0) => Queued.Enqueue(new Event { type = type, button = button, screenMousePosition = mouse = new(x, y) });

    /// <summary>One frame: time advances, the game moves on, queued input reaches Input, every component's Update runs, then OnGUI runs
    /// under Event.current for each queued event (each after a Layout) and for a Layout + Repaint. Returns the text drawn in the Repaint.</summary>
    public static IReadOnlyList<(Rect rect, string text)> Frame(float deltaTime = 1f / 60f)
    {
        Time.Advance(deltaTime);
        GameRuntime.Frame();
        var events = Queued.ToList();
        Queued.Clear();
        Input.ButtonsDown.Clear();
        Input.KeysDown.Clear();
        foreach (var e in events)
        {
            if (e.type == EventType.MouseDown) { Input.ButtonsDown.Add(e.button); Input.ButtonsHeld.Add(e.button); }
            if (e.type == EventType.MouseUp) Input.ButtonsHeld.Remove(e.button);
            if (e.type == EventType.KeyDown && e.keyCode != KeyCode.None) Input.KeysDown.Add(e.keyCode);
        }
        Input.mousePosition = new Vector3(mouse.x, Screen.height - mouse.y, 0);
        var components = IL2CPPChainloader.Components.ToArray();
        foreach (var c in components) Call(c, "Update");
        GUI.Drawn.Clear();
        foreach (var e in events.Append(new Event { type = EventType.Repaint, screenMousePosition = mouse }))
        {
            foreach (var c in components) { Event.current = new Event { type = EventType.Layout, screenMousePosition = mouse }; Call(c, "OnGUI"); }
            foreach (var c in components) { Event.current = e; Call(c, "OnGUI"); }
        }
        return GUI.Drawn.ToArray();
    }

    public static void Frames(int count) { for (var i = 0; i < count; i++) Frame(); }

    static void Call(Component component, string method)
    {
        if (!component) return;
        var m = component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, System.Type.EmptyTypes);
        Guard(component.GetType().Name + "." + method, () => m?.Invoke(component, null));
    }

    /// <summary>Ends the run: OnDestroy of each component, then each plug-in's Unload; the components are dropped.</summary>
    public static void Stop()
    {
        foreach (var c in IL2CPPChainloader.Components.ToArray()) { Call(c, "OnDestroy"); UnityEngine.Object.Destroy(c); }
        IL2CPPChainloader.Components.Clear();
        foreach (var plugin in Plugins) Guard(plugin.GetType().Name, () => plugin.Unload());
        Plugins.Clear();
    }
}
