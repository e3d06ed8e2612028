// Stands in for the league's trading (bid) rooms (/api/bid/rooms, presets, assets, /api/draft/rooms): JSON room files, no bidding rules.
using System.Text.Json.Nodes;

namespace LeagueServer;

/// <summary>
/// A room file bid/rooms/{CODE}.json is {room, seats:{player1|player2:{token, account}}, actions:[]}; only room is ever served.
/// Join, ready and create fill the room; every change bumps room.revision and appends to actions.
/// </summary>
static class BidRooms {
	static readonly string[] Roles = ["player1", "player2"];
	static JsonObject? Load(string code) => Store.IsCode(code.ToUpperInvariant()) ? Store.Read("bid", "rooms", code.ToUpperInvariant() + ".json") as JsonObject : null;
	static void Save(JsonObject file) => Store.Write(file, "bid", "rooms", (string)file["room"]!["room_code"]! + ".json");
	static string Role(JsonObject file, Func<JsonNode?, bool> seat) => Roles.FirstOrDefault(p => file["seats"]?[p] is { } s && seat(s)) ?? "";
	static JsonObject View(JsonObject file, string role, string? token = null) {
		var view = new JsonObject { ["myRole"] = role, ["room"] = file["room"]!.DeepClone() };
		if (token is not null) view["token"] = token;
		return view;
	}
	static void Record(JsonObject file, string role, JsonNode action) {
		var room = file["room"]!.AsObject();
		room["revision"] = ((int?)room["revision"] ?? 0) + 1;
		room["updated_at"] = Store.Now;
		(file["actions"] as JsonArray ?? (JsonArray)(file["actions"] = new JsonArray())).Add(new JsonObject { ["revision"] = room["revision"]!.DeepClone(), ["role"] = role, ["at"] = Store.Now, ["action"] = action.DeepClone() });
	}
	static JsonObject Seat(int? account) => new() { ["token"] = Guid.NewGuid().ToString(), ["account"] = account };
	static JsonObject Create(JsonNode? settings, string player, int? account) {
		settings = settings?.DeepClone() ?? Store.Read("bid", "presets.json")?[0]?["params"]?.DeepClone() ?? new JsonObject();
		var slots = (settings["slots"] as JsonArray)?.Select(s => (JsonNode)new JsonObject { ["type"] = s?["type"]?.DeepClone() }).ToArray() ?? [];
		var room = new JsonObject {
			["id"] = Store.All("bid", "rooms").Select(f => (int?)f["room"]?["id"] ?? 0).DefaultIfEmpty().Max() + 1, ["room_code"] = Store.NewCode(),
			["player1_name"] = player, ["player2_name"] = null, ["status"] = "waiting", ["player1_ready"] = false, ["player2_ready"] = false, ["is_locked"] = false,
			["settings"] = settings, ["revision"] = 0, ["created_at"] = Store.Now,
			["bid_state"] = new JsonObject { ["currentSlotIndex"] = 0, ["totals"] = new JsonObject { ["player1"] = 0, ["player2"] = 0 }, ["log"] = new JsonArray(), ["slots"] = new JsonArray(slots) } };
		var file = new JsonObject { ["room"] = room, ["seats"] = new JsonObject { ["player1"] = Seat(account) }, ["actions"] = new JsonArray() };
		Record(file, "player1", new JsonObject { ["action"] = "create" });
		Save(file);
		return file;
	}
	public static void Map(WebApplication app) {
		app.MapGet("/api/bid/presets", () => Store.Serve("bid", "presets.json"));
		app.MapGet("/api/bid/assets", () => Store.Serve("bid", "assets.json"));
		app.MapGet("/api/bid/rooms", () => { lock (Store.Gate) return Store.J(new JsonObject { ["rooms"] = new JsonArray(Store.All("bid", "rooms").Select(f => f["room"]!.DeepClone()).ToArray()) }); });
		app.MapGet("/api/bid/rooms/my", (HttpRequest r, string? code) => {
			var id = Auth.UserId(r) ?? 0;
			if (id == 0) return Store.E(401, "unauthorized");
			lock (Store.Gate) {
				var mine = Store.All("bid", "rooms").Where(f => Role(f, s => (int?)s["account"] == id).Length > 0).ToArray();
				if (code is null) return Store.J(new JsonObject { ["rooms"] = new JsonArray(mine.Select(f => f["room"]!.DeepClone()).ToArray()) });
				var file = mine.FirstOrDefault(f => (string?)f["room"]!["room_code"] == code.ToUpperInvariant());
				if (file is null) return Store.E(404, "not_found");
				var role = Role(file, s => (int?)s["account"] == id);
				return Store.J(View(file, role, (string?)file["seats"]![role]!["token"]));
			}
		});
		app.MapPost("/api/bid/rooms", async (HttpRequest r) => {
			var body = await Store.Body(r);
			var account = Auth.UserId(r);
			if (account == 0) return Store.E(401, "unauthorized");
			var name = ((string?)body["playerName"] ?? (string?)body["nickname"] ?? "").Trim();
			if (name.Length == 0) return Store.E(400, "invalid_name");
			lock (Store.Gate) { var file = Create(body["settings"], name, account); return Store.J(View(file, "player1", (string?)file["seats"]!["player1"]!["token"])); }
		});
		app.MapPost("/api/bid/rooms/clone", async (HttpRequest r) => {
			var body = await Store.Body(r);
			var account = Auth.UserId(r) ?? 0;
			if (account == 0) return Store.E(401, "unauthorized");
			var name = ((string?)body["playerName"] ?? (string?)body["nickname"] ?? "").Trim();
			if (name.Length == 0) return Store.E(400, "invalid_name");
			lock (Store.Gate) {
				var source = Store.All("bid", "rooms").FirstOrDefault(f => (int?)f["room"]!["id"] == ((int?)body["roomId"] ?? (int?)body["id"]));
				if (source is null) return Store.E(404, "not_found");
				var file = Create(source["room"]!["settings"], name, account);
				return Store.J(View(file, "player1", (string?)file["seats"]!["player1"]!["token"]));
			}
		});
		app.MapGet("/api/bid/rooms/{code}", (string code, HttpRequest r) => {
			lock (Store.Gate) return Load(code) is { } file ? Store.J(View(file, Role(file, s => (string?)s["token"] == Store.RoomToken(r)))) : Store.E(404, "not_found");
		});
		app.MapPost("/api/bid/rooms/{code}/join", async (string code, HttpRequest r) => {
			var body = await Store.Body(r);
			var account = Auth.UserId(r);
			if (account == 0) return Store.E(401, "unauthorized");
			var name = ((string?)body["playerName"] ?? (string?)body["nickname"] ?? "").Trim();
			if (name.Length == 0) return Store.E(400, "invalid_name");
			lock (Store.Gate) {
				if (Load(code) is not { } file) return Store.E(404, "not_found");
				var room = file["room"]!.AsObject();
				var seats = Store.Child(file, "seats");
				if (account is not null && Role(file, s => (int?)s["account"] == account) is { Length: > 0 } own) return Store.J(View(file, own, (string?)seats[own]!["token"]));
				if (seats["player2"] is not null || room["player2_name"] is not null) return Store.E(409, "room_full");
				if ((bool?)room["is_locked"] == true && ((string?)body["key"] ?? (string?)body["password"]) != (string?)file["password"]) return Store.E(403, "wrong_password");
				seats["player2"] = Seat(account);
				room["player2_name"] = name;
				if ((string?)room["status"] == "waiting") room["status"] = "full";
				Record(file, "player2", new JsonObject { ["action"] = "join", ["playerName"] = name });
				Save(file);
				return Store.J(View(file, "player2", (string?)seats["player2"]!["token"]));
			}
		});
		foreach (var suffix in new[] { "ready", "action" })
			app.MapPost("/api/bid/rooms/{code}/" + suffix, async (string code, HttpRequest r) => {
				var body = await Store.Body(r);
				lock (Store.Gate) {
					if (Load(code) is not { } file) return Store.E(404, "not_found");
					var role = Role(file, s => (string?)s["token"] == Store.RoomToken(r));
					if (role.Length == 0) return Store.E(403, "not_a_member");
					if (suffix == "ready") { file["room"]![role + "_ready"] = true; body["action"] = "ready"; }
					Record(file, role, body);
					Save(file);
					return Store.J(View(file, role));
				}
			});
		// The room summary for the import list: the room as the read shows it to a viewer, with the asset catalog.
		app.MapGet("/api/draft/rooms/{code}", (string code) => {
			lock (Store.Gate) return Load(code) is { } file ? Store.J(new JsonObject { ["myRole"] = "", ["room"] = file["room"]!.DeepClone(), ["assets"] = Store.Read("bid", "assets.json") }) : Store.E(404, "not_found");
		});
	}
}
