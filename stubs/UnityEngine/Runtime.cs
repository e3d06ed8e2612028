// Stands in for UnityEngine's runtime services (CoreModule, InputLegacyModule, ImageConversionModule, TextRenderingModule):
// KeyCode, Input, Screen, Time, Application, Texture, Texture2D, Font, ImageConversion. Input, Screen and Time hold values the host sets.
using System.Net;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
namespace UnityEngine;

/// <summary>
/// Only a handful of Unity's key codes, at the same numeric values Unity gives them.
/// </summary>
public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127, A = 97, C = 99, V = 118, X = 120, KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Home = 278, End = 279, F8 = 289 }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

public static class Input
{
    /// <summary>Pointer in screen pixels, bottom-left origin (as Unity's Input.mousePosition).</summary>
    public static Vector3 mousePosition { get; set; }
    /// <summary>Buttons held now / pressed this frame, and keys pressed this frame; the host fills and clears these.</summary>
    public static readonly HashSet<int> ButtonsHeld = new(), ButtonsDown = new();
    public static readonly HashSet<KeyCode> KeysDown = new();
    public static bool GetMouseButton(int button) => ButtonsHeld.Contains(button);
    public static bool GetMouseButtonDown(int button) => ButtonsDown.Contains(button);
    public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
}

public static class Screen
{
    /// <summary>
    /// Fixed at 1920x1080 until the host assigns them, unlike Unity, where these are read-only and
    /// report the real window size.
    /// </summary>
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public static class Time
{
    public static float time { get; set; }
    public static float unscaledTime { get; set; }
    public static float deltaTime { get; set; }
    public static float realtimeSinceStartup { get; set; }
    public static int frameCount { get; set; }
    /// <summary>Host helper: one frame of dt seconds passes.</summary>
    public static void Advance(float dt) { frameCount++; deltaTime = dt; time += dt; unscaledTime += dt; realtimeSinceStartup += dt; }
}

public static class Application
{
    /// <summary>
    /// Stays true unless the host changes it, unlike Unity, where this is read-only and follows the
    /// window's focus.
    /// </summary>
    public static bool isFocused { get; set; } = true;
    /// <summary>The stand-in browser OpenURL hands addresses to. Default: GET the address on a background task, following
    /// redirects (also to http loopback callbacks), and write each hop to the console.</summary>
    public static Action<string> Browser { get; set; } = url => Task.Run(() => Fetch(url));
    public static void OpenURL(string url) => Browser(url);
    static async Task Fetch(string url)
    {
        try
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { Timeout = TimeSpan.FromSeconds(30) };
            var uri = new Uri(url);
            for (var hop = 0; hop < 10; hop++)
            {
                using var response = await http.GetAsync(uri);
                Console.WriteLine($"[browser] GET {uri} -> {(int)response.StatusCode}");
                if ((int)response.StatusCode is < 300 or > 399 || response.Headers.Location is not { } next) return;
                uri = next.IsAbsoluteUri ? next : new Uri(uri, next);
            }
        }
        catch (Exception e) { Console.WriteLine($"[browser] {url}: {e.GetType().Name}: {e.Message}"); }
    }
}

public class Texture : Object
{
    public int width { get; protected internal set; }
    public int height { get; protected internal set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
}

public sealed class Texture2D : Texture
{
    static Texture2D? white;
    /// <summary>
    /// mipChain is ignored and no pixel storage is made, unlike Unity, which allocates the
    /// texture's pixels and mip levels.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; format = textureFormat; }
    public TextureFormat format { get; }
    public static Texture2D whiteTexture => white is not null && white ? white : white = new(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
}

public static class ImageConversion
{
    /// <summary>Reads width and height from a PNG IHDR or a JPEG SOFn header into the texture; false for anything else.</summary>
    public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
    {
        // markNonReadable is ignored and no pixels are decoded or stored, unlike Unity, which
        // decodes the image into the texture.
        byte[] b = data;
        if (tex is null || b is null) return false;
        int U16(int i) => b[i] << 8 | b[i + 1];
        int U32(int i) => U16(i) << 16 | U16(i + 2);
        if (b.Length >= 24 && b.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) && b.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            return Set(tex, U32(16), U32(20));
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return false;
        for (var i = 2; i + 9 < b.Length;)
        {
            if (b[i] != 0xFF) return false;
            var marker = b[i + 1];
            if (marker == 0xFF) { i++; continue; }
            if (marker is 0xD8 or 0x01 or >= 0xD0 and <= 0xD7) { i += 2; continue; }
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC) return Set(tex, U16(i + 7), U16(i + 5));
            if (marker is 0xD9 or 0xDA) return false;
            i += 2 + U16(i + 2);
        }
        return false;
    }
    static bool Set(Texture2D tex, int width, int height) { if (width <= 0 || height <= 0) return false; tex.width = width; tex.height = height; return true; }
}

/// <summary>A font; its characters are those of the format-4 cmap table of the TrueType/OpenType file it was created from.</summary>
public sealed class Font : Object
{
    internal HashSet<int>? glyphs = new();
    public bool dynamic => true;
    public bool HasCharacter(char c) => glyphs?.Contains(c) ?? true;
    public static string[] GetPathsToOSFonts()
    {
        var roots = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts") };
        return roots.Where(r => r.Length > 0 && Directory.Exists(r)).SelectMany(r => Directory.EnumerateFiles(r, "*.*", SearchOption.AllDirectories))
            .Where(p => p.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".otf", StringComparison.OrdinalIgnoreCase)).ToArray();
    }
    static void Internal_CreateFont(Font self, string name)
    {
        self.name = name; self.glyphs = new HashSet<int>();
        var b = File.ReadAllBytes(name);
        int U16(int i) => b[i] << 8 | b[i + 1];
        int U32(int i) => U16(i) << 16 | U16(i + 2);
        var cmap = Enumerable.Range(0, U16(4)).Select(t => 12 + 16 * t).Where(t => U32(t) == 0x636D6170).Select(t => U32(t + 8)).FirstOrDefault(-1);
        if (cmap < 0) throw new InvalidDataException("no cmap table");
        for (var n = 0; n < U16(cmap + 2); n++)
        {
            var sub = cmap + U32(cmap + 4 + 8 * n + 4);
            if (U16(sub) != 4) continue;
            var segs = U16(sub + 6) / 2;
            for (var s = 0; s < segs; s++)
            {
                int end = U16(sub + 14 + 2 * s), start = U16(sub + 16 + 2 * segs + 2 * s), delta = (short)U16(sub + 16 + 4 * segs + 2 * s), rangeAt = sub + 16 + 6 * segs + 2 * s, range = U16(rangeAt);
                for (var c = start; c <= end && c != 0xFFFF; c++)
                {
                    var glyph = range == 0 ? (c + delta) & 0xFFFF : U16(rangeAt + range + 2 * (c - start)) is var g && g != 0 ? (g + delta) & 0xFFFF : 0;
                    if (glyph != 0) self.glyphs.Add(c);
                }
            }
        }
    }
}
