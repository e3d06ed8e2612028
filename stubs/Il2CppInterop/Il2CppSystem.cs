// Stands in for the Il2CppSystem proxies of the game's mscorlib (Il2Cppmscorlib): Object and Collections.Generic.List<T>.
using Il2CppInterop.Runtime.InteropTypes;
namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() : base(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { }
    }
}
namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object
    {
        readonly System.Collections.Generic.List<T> items = new();
        public List() { }
        /// <summary>
        /// Starts empty and ignores the pointer's native list, unlike the interop proxy.
        /// </summary>
        public List(IntPtr pointer) : base(pointer) { }
        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
    }
}
