/*
 * Extension helpers that read JsonElement values leniently: a missing property, a wrong kind or a
 * non-object yields "", 0, false or an empty array instead of throwing. FantasyJson.Parse returns
 * a cloned root that stays usable after its document is disposed.
 */
using System.Text.Json;

namespace QuavoNor.DraftBridge;

public static class TradeJson
{
    public static JsonElement Get(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var value) ? value : default;

    /// <summary>
    /// Numbers come back as their raw JSON text, so 3.50 stays "3.50".
    /// </summary>
    public static string Str(this JsonElement e, string name = "") =>
        name.Length > 0 ? e.Get(name).Str()
        : e.ValueKind switch
        {
            JsonValueKind.String => e.GetString() ?? "",
            JsonValueKind.Number => e.ToString(),
            _ => ""
        };

    /// <summary>
    /// Non-integers or out-of-range numbers, such as 2.5 or 3000000000, give 0.
    /// </summary>
    public static int Num(this JsonElement e, string name = "") =>
        (name.Length > 0 ? e.Get(name) : e) is { ValueKind: JsonValueKind.Number } n && n.TryGetInt32(out var number) ? number : 0;

    /// <summary>
    /// Only a JSON true counts, so the string "true" gives false.
    /// </summary>
    public static bool Yes(this JsonElement e, string name) => e.Get(name).ValueKind == JsonValueKind.True;

    public static JsonElement[] Items(this JsonElement e) =>
        e.ValueKind == JsonValueKind.Array ? [.. e.EnumerateArray()] : [];
}

public static class FantasyJson
{
    /// <summary>Parses text into an element that outlives its document.</summary>
    public static JsonElement Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }
}
