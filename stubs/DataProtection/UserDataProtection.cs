// Stands in for Windows' per-user data protection (ProtectedData, CurrentUser scope) where Windows has none. Data is
// sealed with AES-GCM (12-byte nonce, 16-byte tag, then the ciphertext) under a random 32-byte key kept in the user's
// local application data folder (QuavoNor/data-protection.key, mode 600), so only that user can read it back.
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace QuavoNor.DataProtection;

public static class UserDataProtection
{
    static readonly object Gate = new();
    static byte[]? key;

    public static byte[] Transform(byte[] data, bool protect)
    {
        using var aes = new AesGcm(Key());
        if (protect)
        {
            var sealedData = new byte[28 + data.Length];
            RandomNumberGenerator.Fill(sealedData.AsSpan(0, 12));
            aes.Encrypt(sealedData.AsSpan(0, 12), data, sealedData.AsSpan(28), sealedData.AsSpan(12, 16));
            return sealedData;
        }
        if (data.Length < 28) throw new CryptographicException("data_protection_invalid");
        var plain = new byte[data.Length - 28];
        aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
        return plain;
    }

    /// <summary>Reads the user's key, or makes one: written to a private temporary file and moved into place, so a
    /// key made at the same time by another process wins and is used.</summary>
    static byte[] Key()
    {
        lock (Gate)
        {
            if (key is not null) return key;
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "QuavoNor");
            var path = Path.Combine(folder, "data-protection.key");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(folder);
                var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(temp, Array.Empty<byte>());
                    if (chmod(temp, 0b110_000_000) != 0) throw new IOException("data_protection_key_mode");
                    File.WriteAllBytes(temp, RandomNumberGenerator.GetBytes(32));
                    try { File.Move(temp, path); } catch (IOException) when (File.Exists(path)) { }
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length != 32) throw new CryptographicException("data_protection_key_invalid");
            return key = bytes;
        }
    }

    [DllImport("libc", SetLastError = true)]
    static extern int chmod(string path, uint mode);
}
