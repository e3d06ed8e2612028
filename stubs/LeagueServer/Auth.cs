// Stands in for the league's sign-in service (/api/plugin-auth/*, /plugin-login): browser sign-in with PKCE for an account from users.json.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LeagueServer;

static class Auth {
	public static int AccessSeconds = 3600;
	/// <summary>Started sign-ins by request id, and issued codes; both live only in memory. Sessions are kept in auth.json.</summary>
	static readonly Dictionary<string, JsonObject> Requests = new(), Codes = new();
	static string Challenge(string verifier) => Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	static JsonArray Sessions(out JsonObject auth) {
		auth = Store.Read("auth.json") as JsonObject ?? new JsonObject();
		return auth["sessions"] as JsonArray ?? (JsonArray)(auth["sessions"] = new JsonArray());
	}
	static JsonObject? User(int id) => Store.Read("users.json")?.AsArray().FirstOrDefault(u => (int?)u?["id"] == id) as JsonObject;
	/// <summary>Null without an Authorization header, 0 for an unknown or expired access token, else the account id.</summary>
	public static int? UserId(HttpRequest request) {
		var header = request.Headers.Authorization.FirstOrDefault();
		if (header is null || !header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
		lock (Store.Gate) return (int?)Sessions(out _).FirstOrDefault(s => (string?)s?["accessToken"] == header[7..] && s!["accessExpiresAt"]!.GetValue<DateTimeOffset>() > DateTimeOffset.UtcNow)?["user"] ?? 0;
	}
	public static void Map(WebApplication app) {
		app.MapPost("/api/plugin-auth/start", async (HttpRequest r) => {
			var body = await Store.Body(r);
			if ((string?)body["codeChallengeMethod"] != "S256" || body["codeChallenge"] is null || body["state"] is null || ((string?)body["redirectUri"])?.StartsWith("http://127.0.0.1:", StringComparison.Ordinal) != true)
				return Store.E(400, "invalid_request");
			var id = Store.Secret();
			lock (Store.Gate) Requests[id] = body;
			return Store.J(new JsonObject { ["authorizationUrl"] = $"{r.Scheme}://{r.Host}/plugin-login?request={id}" });
		});
		// Acts as the user who signs in and approves: the first account in users.json, or ?user=<id>.
		app.MapGet("/plugin-login", (string? request, int? user) => {
			JsonObject? start;
			var code = Store.Secret();
			lock (Store.Gate) {
				var account = user is null ? Store.Read("users.json")?.AsArray().FirstOrDefault() : User(user.Value);
				if (account is null || request is null || !Requests.Remove(request, out start)) return Store.E(404, "not_found");
				Codes[code] = new JsonObject { ["start"] = start, ["user"] = account["id"]!.DeepClone() };
			}
			return Results.Redirect($"{start["redirectUri"]}?code={code}&state={Uri.EscapeDataString((string)start["state"]!)}");
		});
		app.MapPost("/api/plugin-auth/token", async (HttpRequest r) => {
			var body = await Store.Body(r);
			lock (Store.Gate) {
				var sessions = Sessions(out var auth);
				var now = DateTimeOffset.UtcNow;
				JsonNode user;
				string scope;
				if ((string?)body["grantType"] == "authorization_code") {
					if (!Codes.Remove((string?)body["code"] ?? "", out var code)) return Store.E(400, "invalid_grant");
					var start = code["start"]!;
					if ((string?)body["redirectUri"] != (string?)start["redirectUri"] || (string?)body["clientId"] != (string?)start["clientId"] || Challenge((string?)body["codeVerifier"] ?? "") != (string?)start["codeChallenge"])
						return Store.E(400, "invalid_grant");
					user = code["user"]!.DeepClone();
					scope = string.Join(' ', start["scopes"] is JsonArray scopes ? scopes.Select(s => (string?)s) : ["profile:read"]);
				} else if ((string?)body["grantType"] == "refresh_token") {
					var old = sessions.FirstOrDefault(s => (string?)s?["refreshToken"] == (string?)body["refreshToken"] && s!["refreshExpiresAt"]!.GetValue<DateTimeOffset>() > now);
					if (old is null) return Store.E(401, "invalid_grant");
					sessions.Remove(old);
					user = old["user"]!.DeepClone();
					scope = (string)old["scope"]!;
				} else return Store.E(400, "unsupported_grant_type");
				var tokens = new JsonObject { ["accessToken"] = Store.Secret(), ["refreshToken"] = Store.Secret(), ["accessExpiresAt"] = now.AddSeconds(AccessSeconds), ["refreshExpiresAt"] = now.AddDays(30), ["scope"] = scope };
				var session = tokens.DeepClone().AsObject();
				session["user"] = user;
				sessions.Add(session);
				Store.Write(auth, "auth.json");
				return Store.J(tokens);
			}
		});
		app.MapGet("/api/plugin-auth/me", (HttpRequest r) => { lock (Store.Gate) return UserId(r) is int id and > 0 ? Store.J(User(id)?.DeepClone()) : Store.E(401, "unauthorized"); });
		app.MapPost("/api/plugin-auth/logout", async (HttpRequest r) => {
			var body = await Store.Body(r);
			lock (Store.Gate) {
				var sessions = Sessions(out var auth);
				foreach (var s in sessions.Where(s => (string?)s?["refreshToken"] == (string?)body["refreshToken"]).ToArray()) sessions.Remove(s);
				Store.Write(auth, "auth.json");
			}
			return Store.J(new JsonObject());
		});
	}
}
