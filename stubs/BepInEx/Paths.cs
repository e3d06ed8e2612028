// Stands in for BepInEx's Paths (folders of the game and of BepInEx) and the BepInPlugin attribute.
namespace BepInEx;

public static class Paths
{
    public static string GameRootPath { get; private set; } = null!;
    public static string BepInExRootPath { get; private set; } = null!;
    public static string ConfigPath { get; private set; } = null!;
    public static string BepInExConfigPath { get; private set; } = null!;
    public static string PluginPath { get; private set; } = null!;
    public static string PatcherPluginPath { get; private set; } = null!;

    /// <summary>Sets every path from the game folder, as BepInEx does from the game's executable; drops the cached core config.</summary>
    public static void SetGameRoot(string gameRoot)
    {
        GameRootPath = Path.GetFullPath(gameRoot);
        BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        BepInExConfigPath = Path.Combine(ConfigPath, "BepInEx.cfg");
        PluginPath = Path.Combine(BepInExRootPath, "plugins");
        PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
        Configuration.ConfigFile.ResetCoreConfig();
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}
