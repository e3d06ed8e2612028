// Stands in for UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour, HideFlags and Resources (UnityEngine.CoreModule).
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
namespace UnityEngine;

/// <summary>Every object registers itself while alive; Destroy unregisters it, after which it compares equal to null as in Unity.</summary>
public class Object : Il2CppObjectBase
{
    static readonly List<Object> live = new();
    /// <summary>Host hook: the objects alive now, in creation order.</summary>
    public static Object[] Live { get { lock (live) return live.ToArray(); } }
    public Object() : this(IntPtr.Zero) { }
    public Object(IntPtr pointer) : base(pointer) { lock (live) live.Add(this); }
    public string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }
    public static void Destroy(Object obj)
    {
        if (obj is null) return;
        lock (live) live.Remove(obj);
        if (obj is GameObject g) foreach (var c in g.components.ToArray()) Destroy(c);
        else if (obj is Component { gameObject: { } owner } c) owner.components.Remove(c);
    }
    bool Alive { get { lock (live) return live.Contains(this); } }
    public static implicit operator bool(Object? o) => o is not null && o.Alive;
    public static bool operator ==(Object? a, Object? b) => a is null || b is null ? !a == !b : ReferenceEquals(a, b);
    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public override bool Equals(object? o) => ReferenceEquals(this, o);
    public override int GetHashCode() => base.GetHashCode();
    public override string ToString() => name;
}

[Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

public class GameObject : Object
{
    internal readonly List<Component> components = new();
    bool active = true;
    public GameObject() { }
    public GameObject(string name) { this.name = name; }
    public bool activeInHierarchy => active;
    public void SetActive(bool value) => active = value;
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    /// <summary>Builds the component through its IntPtr constructor, as Il2CppInterop does for injected types.</summary>
    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, IntPtr.Zero)!;
        c.gameObject = this; components.Add(c); c.name = name; return c;
    }
}

public class Component : Object
{
    public Component(IntPtr pointer) : base(pointer) { }
    public GameObject gameObject { get; internal set; }
}

public class Behaviour : Component { public Behaviour(IntPtr pointer) : base(pointer) { } }

/// <summary>Script component; the host's frame loop calls its Update and OnGUI by reflection.</summary>
public class MonoBehaviour : Behaviour { public MonoBehaviour(IntPtr pointer) : base(pointer) { } }

public static class Resources
{
    /// <summary>All live objects of T, active or not, as the IL2CPP array Unity returns (Length + Item).</summary>
    public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new Il2CppReferenceArray<T>(Object.Live.OfType<T>().ToArray());
}
