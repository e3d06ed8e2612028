// Stands in for BepInEx 6's preloader patcher API (BepInEx.Preloader.Core): patchers in BepInEx/patchers run before plug-ins load.
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Preloader.Core.Patching;

[AttributeUsage(AttributeTargets.Class)]
public class PatcherPluginInfoAttribute : BepInPlugin
{
    public PatcherPluginInfoAttribute(string GUID, string Name, string Version) : base(GUID, Name, Version) { }
}

public abstract class BasePatcher
{
    protected BasePatcher()
    {
        Info = GetType().GetCustomAttribute<PatcherPluginInfoAttribute>() ?? new PatcherPluginInfoAttribute(GetType().FullName!, GetType().Name, "0.0.0");
        Log = new ManualLogSource(Info.Name);
    }
    public PatcherPluginInfoAttribute Info { get; }
    public ManualLogSource Log { get; }
    /// <summary>Called once the patcher is loaded, before any plug-in.</summary>
    public virtual void Initialize() { }
    /// <summary>Called after every patcher has been initialized, still before plug-ins load.</summary>
    public virtual void Finalizer() { }
}
