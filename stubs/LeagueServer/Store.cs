// Stands in for the league server's storage: JSON files in the data folder named on the command line, plus the reply helpers.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LeagueServer;

static class Store {
	public static string Root = "";
	public static int PageSize = 20;
	/// <summary>One lock for every read-modify-write of the data folder.</summary>
	public static readonly object Gate = new();
	public static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
	static readonly JsonDocumentOptions Reading = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
	public static string PathOf(params string[] parts) => Path.Combine([Root, .. parts]);
	public static JsonNode? Read(params string[] parts) => File.Exists(PathOf(parts)) ? JsonNode.Parse(File.ReadAllText(PathOf(parts)), null, Reading) : null;
	public static void Write(JsonNode node, params string[] parts) {
		var path = PathOf(parts);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path + ".tmp", node.ToJsonString(Indented));
		File.Move(path + ".tmp", path, true);
	}
	public static JsonObject[] All(params string[] parts) => Directory.Exists(PathOf(parts))
		? Directory.GetFiles(PathOf(parts), "*.json").Order(StringComparer.Ordinal).Select(f => JsonNode.Parse(File.ReadAllText(f), null, Reading)!.AsObject()).ToArray() : [];
	public static bool IsCode(string? code) => code is not null && Regex.IsMatch(code, "^[A-F0-9]{6}$");
	/// <summary>A fresh upper-case 6-hex code not used by any draft, bid room or map-draft room.</summary>
	public static string NewCode() {
		while (true) {
			var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
			if (!new[] { PathOf("drafts", code + ".json"), PathOf("bid", "rooms", code + ".json"), PathOf("map-draft", "rooms", code + ".json") }.Any(File.Exists)) return code;
		}
	}
	/// <summary>43 base64url characters (32 random bytes), the shape the sign-in client accepts for codes and tokens.</summary>
	public static string Secret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	public static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
	public static string Now => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
	public static JsonObject Child(JsonObject parent, string name) => parent[name] as JsonObject ?? (JsonObject)(parent[name] = new JsonObject());
	public static JsonArray List(JsonNode parent, string name) => parent[name] as JsonArray ?? (JsonArray)(parent[name] = new JsonArray());
	public static IResult J(JsonNode? node, int status = 200) => Results.Text(node?.ToJsonString() ?? "null", "application/json", Encoding.UTF8, status);
	public static IResult E(int status, string code) => J(new JsonObject { ["error"] = code }, status);
	public static IResult Serve(params string[] parts) { lock (Gate) return Read(parts) is { } node ? J(node) : E(404, "not_found"); }
	public static async Task<JsonObject> Body(HttpRequest request) {
		try { return JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject ?? new(); }
		catch (JsonException) { return new(); }
	}
	public static string? RoomToken(HttpRequest request) => request.Headers["X-Room-Token"].FirstOrDefault();
}
