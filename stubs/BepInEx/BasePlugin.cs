// Stands in for BepInEx.Unity.IL2CPP: the plug-in base class and the chainloader's list of Unity components that plug-ins add.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>Like BepInEx: the log source is named after the plug-in, the config file is config/&lt;GUID&gt;.cfg (not written until something is bound).</summary>
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("BepInPlugin attribute missing on " + GetType().FullName);
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
        public virtual bool Unload() => false;
        public T AddComponent<T>() where T : Il2CppObjectBase => IL2CPPChainloader.AddUnityComponent<T>();
    }

    public static class IL2CPPChainloader
    {
        static GameObject? manager;
        /// <summary>Components added by plug-ins, in order; the host's frame loop calls their Update/OnGUI.</summary>
        public static readonly List<Component> Components = new();
        /// <summary>Like BepInEx: adds the component (built through its IntPtr constructor) to one hidden manager GameObject and registers it for the frame loop.</summary>
        public static T AddUnityComponent<T>() where T : Il2CppObjectBase
        {
            manager ??= new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
            var component = manager.AddComponent(typeof(T));
            lock (Components) Components.Add(component);
            return (T)(object)component;
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>Stands in for BepInEx's MonoBehaviour helpers; the plug-in imports the namespace and calls none of them.</summary>
    public static class MonoBehaviourExtensions { }
}
