/*
 * Provides the shared look of the plugin's IMGUI panel: a fixed colour palette, style factories
 * and small drawing helpers that paint solid rectangles by tinting Unity's white texture. Fonts
 * are loaded lazily per variant from embedded TrueType resources, written to a cache folder and
 * created from that file. Each result is cached, including a failed null, so the work runs once
 * per variant. UseFont and UseResolvedFont swap GUI.skin.font and return a scope whose disposal
 * restores the previous font, so callers wrap drawing in using blocks. The first font call also
 * records the skin's own font as OriginalFont.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using BepInEx;
using UnityEngine;

namespace QuavoNor.DraftBridge;

internal static class PanelTheme
{
    internal static readonly Color Background = Rgb(0x0a0906);
    internal static readonly Color Panel = Rgb(0x14110c);
    internal static readonly Color Border = Rgb(0x2e2a22);
    internal static readonly Color Gold = Rgb(0xc9a84c);
    internal static readonly Color Cream = Rgb(0xe8dcc8);
    internal static readonly Color Muted = Rgb(0xa89880);
    internal static readonly Color UpdateRed = Rgb(0xcc625c);
    internal static readonly Color CurrentGreen = Rgb(0x789871);
    /// <summary>
    /// Keyed by variant name. A null value records a variant that failed to load, so later calls
    /// skip the retry and keep the current skin font.
    /// </summary>
    private static readonly Dictionary<string, Font?> fonts = [];
    /// <summary>
    /// Holds the exception type and message for each failed variant; ResolveFont reports it.
    /// </summary>
    private static readonly Dictionary<string, string> fontFailures = [];

    /// <summary>
    /// Set on the first UseFont call so OriginalFont is captured once, before any custom font has
    /// replaced the skin font.
    /// </summary>
    private static bool originalFontCaptured;
    internal static Font? OriginalFont { get; private set; }

    /// <summary>
    /// Loads the variant through UseFont, and the skin font is restored as soon as the using block
    /// ends. The dictionary lookup cannot miss, because UseFont always stores an entry for the
    /// variant. failure is "none" when the variant loaded.
    /// </summary>
    internal static Font? ResolveFont(string variant, out string failure)
    {
        using (UseFont(variant))
        {
            failure = fontFailures.TryGetValue(variant, out var reason) ? reason : "none";
            return fonts[variant];
        }
    }
    /// <summary>
    /// Sets an already resolved font on the skin without going through the cache. Unlike UseFont, a
    /// null font is applied as is rather than leaving the current one in place.
    /// </summary>
    internal static IDisposable UseResolvedFont(Font? font)
    {
        var previous = GUI.skin.font;
        GUI.skin.font = font;
        return new FontScope(previous);
    }

    /// <summary>
    /// Splits a 0xRRGGBB integer into three channels scaled to 0..1 with full opacity; for example
    /// 0xff8000 gives (1, 0.502, 0, 1). The masks ignore any bits above the low 24.
    /// </summary>
    internal static Color Rgb(int rgb) => new(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f, 1f);
    /// <summary>
    /// Returns a fresh style on every call, so callers may change it without affecting other
    /// styles. Headings are bold gold and body text is cream.
    /// </summary>
    internal static GUIStyle Style(int size = 15, bool heading = false, bool centered = false) => new()
    {
        fontSize = size,
        fontStyle = heading ? FontStyle.Bold : FontStyle.Normal,
        alignment = centered ? TextAnchor.MiddleCenter : TextAnchor.UpperLeft,
        normal = { textColor = heading ? Gold : Cream }
    };
    /// <summary>
    /// Restores GUI.color afterwards so later controls are not tinted.
    /// </summary>
    internal static void Fill(Rect rect, Color color)
    {
        var previous = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, false);
        GUI.color = previous;
    }
    /// <summary>
    /// Paints the border colour over the whole rect, then the fill inset by one pixel on each side,
    /// which leaves a one-pixel frame.
    /// </summary>
    internal static void Box(Rect rect, Color fill, Color border)
    {
        Fill(rect, border);
        Fill(new Rect(rect.x + 1, rect.y + 1, rect.width - 2, rect.height - 2), fill);
    }

    /// <summary>
    /// Paints a themed button and returns true on the frame it is clicked. A leading ballot box
    /// (checked or empty) followed by a space turns it into a checkbox row. A leading check mark
    /// followed by a space marks the current choice and is stripped before drawing. The native
    /// button is drawn with empty content only to detect the click, and the label is drawn over it.
    /// The style's text colour is changed for that label and put back before returning, because the
    /// caller owns the style.
    /// </summary>
    internal static bool Button(Rect rect, string text, GUIStyle style, bool primary = false,
        bool danger = false)
    {
        var toggle = text.StartsWith("☑ ", StringComparison.Ordinal) ||
            text.StartsWith("☐ ", StringComparison.Ordinal);
        var current = text.StartsWith("✓ ", StringComparison.Ordinal);
        var hover = rect.Contains(Event.current.mousePosition) && GUI.enabled;
        var fill = danger ? Rgb(0x512323) :
            primary ? Gold :
            current || hover ? Rgb(0x2c2418) :
            Panel;
        // Primary buttons darken every channel to 85% on hover instead of switching fill, and keep
        // their alpha.
        if (primary && hover && !danger)
            fill = new(fill.r * 0.85f, fill.g * 0.85f, fill.b * 0.85f, fill.a);
        var border = danger ? UpdateRed :
            primary || current || hover ? Gold :
            Border;
        // Checkbox rows keep the page background and show a frame only while hovered.
        Box(rect, toggle ? Background : fill, toggle && !hover ? Background : border);
        var pressed = GUI.Button(rect, new GUIContent(""), style);
        var previousText = style.normal.textColor;
        style.normal.textColor = !GUI.enabled ? Rgb(0x6b6355) :
            danger ? UpdateRed :
            primary ? Background :
            current ? Gold :
            Cream;
        if (current) text = text[2..];
        if (toggle)
        {
            // The check square is at most 14 pixels and shrinks to leave 2 pixels above and below
            // in short rows; a 30-pixel row gives 14 and a 16-pixel row gives 12. It is centred
            // vertically.
            var size = Math.Min(14f, rect.height - 4f);
            var y = rect.y + (rect.height - size) / 2f;
            var isChecked = text.StartsWith("☑", StringComparison.Ordinal);
            var color = GUI.enabled ? Gold : Muted;
            var square = new Rect(rect.x + 3, y, size, size);
            Box(square, isChecked ? color : Panel, color);
            if (isChecked) Checkmark(square, Background);
            // The label starts 25 pixels in, clearing the 3-pixel margin and the square.
            GUI.Label(new Rect(rect.x + 25, rect.y + 3, rect.width - 28, rect.height - 4),
                new GUIContent(text[2..]), style);
        }
        else
        {
            GUI.Label(new Rect(rect.x + 7, rect.y + 3, rect.width - 14, rect.height - 4),
                new GUIContent(text), style);
        }
        style.normal.textColor = previousText;
        return pressed;
    }

    /// <summary>
    /// Draws two strokes whose ends are given as fractions of the square, stamping 2x2 dots along
    /// each segment.
    /// </summary>
    private static void Checkmark(Rect square, Color color)
    {
        void Stroke(float ax, float ay, float bx, float by)
        {
            // Places one dot per pixel along the longer axis. In a 14-pixel square the first
            // stroke spans 0.22 of the width, so ceil(3.08) = 4 steps give 5 dots. At least one
            // step avoids dividing by zero.
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(bx - ax), Math.Abs(by - ay)) * square.width));
            for (int i = 0; i <= steps; i++)
            {
                var t = i / (float)steps;
                Fill(new Rect(square.x + (ax + (bx - ax) * t) * square.width - 1,
                    square.y + (ay + (by - ay) * t) * square.height - 1, 2, 2), color);
            }
        }
        Stroke(0.20f, 0.52f, 0.42f, 0.74f);
        Stroke(0.42f, 0.74f, 0.82f, 0.24f);
    }

    /// <summary>
    /// Draws one active tab over a rule along the bottom of the row, with a gold outline and
    /// notched top corners. The tab is the bold label width plus 26, at least 80 and at most the
    /// row width minus 8.
    /// </summary>
    internal static void Tab(Rect row, string text, GUIStyle style)
    {
        // Measuring and drawing both happen with the bold font in place, so the width matches the
        // rendered label.
        using var font = UseFont("Bold");
        var w = Math.Min(row.width - 8, Math.Max(80, style.CalcSize(new GUIContent(text)).x + 26));
        var tab = new Rect(row.x, row.y, w, row.height);
        Fill(new Rect(row.x, row.yMax - 1, row.width, 1), Border);
        Fill(new Rect(tab.x + 2, tab.y + 2, tab.width - 4, tab.height - 1), Panel);
        Fill(new Rect(tab.x + 3, tab.y, tab.width - 6, 1), Gold);
        Fill(new Rect(tab.x + 1, tab.y + 1, 2, 1), Gold);
        Fill(new Rect(tab.xMax - 3, tab.y + 1, 2, 1), Gold);
        Fill(new Rect(tab.x, tab.y + 3, 1, tab.height - 3), Gold);
        Fill(new Rect(tab.xMax - 1, tab.y + 3, 1, tab.height - 3), Gold);
        GUI.Label(new Rect(tab.x + 12, tab.y + 5, tab.width - 24, tab.height - 5), new GUIContent(text), style);
    }

    /// <summary>
    /// Draws a ring between radius 5 and 7 one scanline at a time, centred 2 pixels up and left of
    /// the rect centre. A diagonal handle is then stamped at offsets 5 to 11 toward the lower
    /// right.
    /// </summary>
    internal static void Magnifier(Rect rect, Color color)
    {
        var cx = rect.x + rect.width / 2f - 2;
        var cy = rect.y + rect.height / 2f - 2;
        for (int dy = -7; dy <= 7; dy++)
        {
            // half and inner are the outer and inner circle half-widths on this row. For dy = 3,
            // half = round(sqrt 40) = 6 and inner = 4, so each side draws 3 pixels. Rows beyond 5
            // from the centre have no hole, and their two spans overlap into a solid line.
            var half = (int)Math.Round(Math.Sqrt(49 - dy * dy));
            var inner = Math.Abs(dy) <= 5 ? (int)Math.Round(Math.Sqrt(25 - dy * dy)) : 0;
            Fill(new Rect(cx - half, cy + dy, Math.Max(1, half - inner + 1), 1), color);
            Fill(new Rect(cx + inner, cy + dy, Math.Max(1, half - inner + 1), 1), color);
        }
        for (int i = 0; i < 7; i++) Fill(new Rect(cx + 5 + i, cy + 5 + i, 2, 2), color);
    }

    /// <summary>
    /// Applies the requested variant to GUI.skin.font and returns a scope that restores the font
    /// active before the call. A variant that failed to load leaves the current skin font in place.
    /// </summary>
    internal static IDisposable UseFont(string variant = "Regular")
    {
        if (!originalFontCaptured)
        {
            originalFontCaptured = true;
            OriginalFont = GUI.skin.font;
            // When the skin reports no font, Unity's default font is fetched by reflection. Any
            // failure there leaves OriginalFont null.
            if (OriginalFont is null)
            {
                try
                {
                    OriginalFont = typeof(GUIStyle).GetMethod("GetDefaultFont",
                        System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic)?.Invoke(null, null) as Font;
                }
                catch { }
            }
        }

        // Each variant is attempted once per session; the outcome is cached below even when
        // loading fails.
        if (!fonts.TryGetValue(variant, out var font))
        {
            try
            {
                using var source = typeof(DraftFormat).Assembly.GetManifestResourceStream(
                    "QuavoNorSerif-" + variant + ".ttf")
                    ?? throw new InvalidDataException();
                using var buffer = new MemoryStream();
                source.CopyTo(buffer);
                var data = buffer.ToArray();
                // The font is created from a file path, so the embedded bytes are written under
                // the BepInEx cache folder. The file is rewritten only when it is missing or its
                // SHA-256 differs from the embedded copy.
                var directory = Path.Combine(Paths.BepInExRootPath, "cache", "QuavoNor");
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, "QuavoNorSerif-" + variant + ".ttf");
                if (!File.Exists(path) || !SHA256.HashData(File.ReadAllBytes(path)).SequenceEqual(SHA256.HashData(data)))
                    File.WriteAllBytes(path, data);
                // Internal_CreateFont is reached by reflection and fills the new Font from the
                // file. A missing method throws and falls into the failure path.
                font = new();
                (typeof(Font).GetMethod("Internal_CreateFont",
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic) ?? throw new MissingMethodException())
                    .Invoke(null, [font, path]);
                // Rejects a font lacking any of the Cyrillic or Latin test glyphs, since the panel
                // shows both Russian and English.
                if (!font.HasCharacter('Я') || !font.HasCharacter('A') || !font.HasCharacter('ё'))
                    throw new InvalidDataException("missing Cyrillic Я/ё or Latin A glyph");
            }
            catch (Exception ex)
            {
                // Destroys the partly built native font. Unity's bool conversion on the object
                // skips fonts that are already destroyed.
                if (font is not null && font)
                    UnityEngine.Object.Destroy(font);
                font = null;
                // Reflection wraps errors thrown inside the invoked method, so the inner exception
                // is recorded when present.
                var exception = (ex as System.Reflection.TargetInvocationException)?.InnerException
                    ?? ex;
                fontFailures[variant] = exception.GetType().Name + ": " + exception.Message;
                Plugin.Instance!.Log.LogWarning("Merriweather " + variant + " could not be loaded; using the game's fallback: " + fontFailures[variant]);
            }
            fonts[variant] = font;
        }

        // Captured before switching, so nested scopes restore in reverse order.
        var previous = GUI.skin.font;
        if (font is not null) GUI.skin.font = font;
        return new FontScope(previous);
    }

    /// <summary>
    /// Restores a fixed font on disposal, so scopes must be disposed in reverse order of creation
    /// or a stale font comes back.
    /// </summary>
    private sealed class FontScope(Font? previous) : IDisposable
    {
        public void Dispose() => GUI.skin.font = previous;
    }
}
