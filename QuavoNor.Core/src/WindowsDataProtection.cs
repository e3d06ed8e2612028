/*
 * Per-user data protection for saved account tokens, trading seats and map-draft room tokens:
 * Windows' ProtectedData in the CurrentUser scope on Windows, and the stand-in under
 * stubs/DataProtection elsewhere. Each side sits in its own method, so only the one used is loaded.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace QuavoNor.DraftBridge;

public static class WindowsDataProtection
{
    public static byte[] Transform(byte[] data, bool protect) => OperatingSystem.IsWindows() ? Windows(data, protect) : Elsewhere(data, protect);

    [SupportedOSPlatform("windows"), MethodImpl(MethodImplOptions.NoInlining)]
    static byte[] Windows(byte[] data, bool protect) => protect
        ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser) : ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

    [MethodImpl(MethodImplOptions.NoInlining)]
    static byte[] Elsewhere(byte[] data, bool protect) => QuavoNor.DataProtection.UserDataProtection.Transform(data, protect);
}
