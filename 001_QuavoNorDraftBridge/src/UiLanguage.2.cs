namespace QuavoNor.DraftBridge;

public static class UiLanguage
{
    /// <summary>Explicit user choice wins. Automatic follows the Steam installation language.</summary>
    public static string Resolve(string? preference, string? steamGameLanguage)
    {
        if (preference == "ru" || preference == "en") return preference;
        return string.Equals(steamGameLanguage, "russian", StringComparison.OrdinalIgnoreCase) ? "ru" : "en";
    }
}
