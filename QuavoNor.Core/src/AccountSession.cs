/*
 * Keeps the signed-in account's tokens on disk between sessions, serialized as JSON and protected
 * through WindowsDataProtection before writing, then unprotected after reading. Load returns null
 * when no file exists.
 */
using System.Text.Json;

namespace QuavoNor.DraftBridge;

/// <summary>Access and refresh tokens of the signed-in account.</summary>
public sealed record AccountTokens(string AccessToken, string RefreshToken, DateTimeOffset AccessExpiresAt,
    DateTimeOffset RefreshExpiresAt, string Scope = "profile:read");

/// <summary>Profile of the signed-in account.</summary>
public sealed record AccountProfile(int Id, string Name, string AvatarUrl, string GameNickname, string? AvatarImageUrl = null);

/// <summary>Where the signed-in account's tokens are kept between sessions.</summary>
public interface IAccountStore { AccountTokens? Load(); void Save(AccountTokens tokens); void Clear(); }

/// <summary>Current-user token store protected with Windows data protection.</summary>
public sealed class WindowsAccountStore : IAccountStore
{
    private readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavoNor", "session.dat");

    public AccountTokens? Load() => File.Exists(path)
        ? JsonSerializer.Deserialize<AccountTokens>(WindowsDataProtection.Transform(File.ReadAllBytes(path), false)) : null;

    public void Save(AccountTokens tokens)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var protectedBytes = WindowsDataProtection.Transform(JsonSerializer.SerializeToUtf8Bytes(tokens), true);
        // A unique temporary name, written first and then moved over the target, means a failed
        // write leaves the previous session file intact.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally deletes the temporary file only if the move never happened, since a
        // successful move leaves nothing at that name.
        try
        {
            File.WriteAllBytes(temp, protectedBytes);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public void Clear() { if (File.Exists(path)) File.Delete(path); }
}
