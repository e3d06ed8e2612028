// Stands in for Il2CppInterop.Runtime (IL2CPP, InteropTypes, InteropTypes.Arrays): managed proxies of IL2CPP objects and arrays.
using System.Collections;
namespace Il2CppInterop.Runtime
{
    /// <summary>Native IL2CPP API entry points; the plug-in only locates this assembly through it.</summary>
    public static class IL2CPP { }
}
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }
        public IntPtr Pointer { get; }
        public T Cast<T>() where T : Il2CppObjectBase => this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType()} to type {typeof(T)}");
    }
}
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>An IL2CPP array: Length and an Item indexer (declared here only, so reflection finds one Item).</summary>
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] items;
        protected Il2CppArrayBase(T[] items) : base(IntPtr.Zero) { this.items = items; }
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] array) : base((T[])array.Clone()) { }
        public static implicit operator Il2CppStructArray<T>(T[]? array) => array is null ? null! : new(array);
        public static implicit operator T[](Il2CppStructArray<T>? array) => array?.items.ToArray()!;
    }
    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] array) : base((T[])array.Clone()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[]? array) => array is null ? null! : new(array);
        public static implicit operator T[](Il2CppReferenceArray<T>? array) => array?.items.ToArray()!;
    }
}
