// Stands in for Il2CppInterop.Runtime.Injection: InjectorHelpers and the native hooks it installs before the first type injection.
namespace Il2CppInterop.Runtime.Injection;

/// <summary>A native detour: applied flag and the managed method it routes to (stays unapplied: nothing here injects types).</summary>
internal abstract class Hook<TDelegate> where TDelegate : Delegate
{
    private bool _isApplied;
    private TDelegate? _method;
    public abstract IntPtr FindTargetMethod();
}

internal delegate IntPtr NativeResolver(IntPtr a, IntPtr b);
internal sealed class GenericMethodGetMethodHook : Hook<NativeResolver> { public override IntPtr FindTargetMethod() => IntPtr.Zero; }
internal sealed class GetTypeInfoFromTypeDefinitionIndexHook : Hook<NativeResolver> { public override IntPtr FindTargetMethod() => IntPtr.Zero; }
internal sealed class GetFieldDefaultValueHook : Hook<NativeResolver> { public override IntPtr FindTargetMethod() => IntPtr.Zero; }
internal sealed class FromIl2CppTypeHook : Hook<NativeResolver> { public override IntPtr FindTargetMethod() => IntPtr.Zero; }
internal sealed class FromNameHook : Hook<NativeResolver> { public override IntPtr FindTargetMethod() => IntPtr.Zero; }

internal static class InjectorHelpers
{
    internal static readonly GenericMethodGetMethodHook GenericMethodGetMethodHook_Unity6 = new();
    internal static readonly GetTypeInfoFromTypeDefinitionIndexHook GetTypeInfoFromTypeDefinitionIndexHook = new();
    internal static readonly GetFieldDefaultValueHook GetFieldDefaultValueHook = new();
    internal static readonly FromIl2CppTypeHook FromIl2CppTypeHook = new();
    internal static readonly FromNameHook FromNameHook = new();
}
