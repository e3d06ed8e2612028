/*
 * Uses an explicit ru/en preference, otherwise Russian only when Steam reports russian.
 */
namespace QuavoNor.DraftBridge;

public static class UiLanguage
{
    public static string Resolve(string? preference, string? steamGameLanguage) => preference is "ru" or "en" ? preference : string.Equals(steamGameLanguage, "russian", StringComparison.OrdinalIgnoreCase) ? "ru" : "en";
}
