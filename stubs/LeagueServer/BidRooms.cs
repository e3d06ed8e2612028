// Stands in for the league's trading (bid) rooms (/api/bid/rooms, presets, assets, /api/draft/rooms): JSON room files, with plain slot rules read from the panel.
using System.Text.Json.Nodes;

namespace LeagueServer;

/// <summary>
/// A room file bid/rooms/{CODE}.json is {room, seats:{player1|player2:{token, account}}, actions:[]}; only room is ever served.
/// Join, ready and create fill the room; both seats ready start the bidding, and actions move the current slot on as the panel's
/// TradingPhases reads it. Every change bumps room.revision and appends to actions; a completed room's draft goes to drafts/{CODE}.json.
/// </summary>
static class BidRooms {
	static readonly string[] Roles = ["player1", "player2"];
	static readonly string[] Sids = ["human", "undead", "unfrozen", "nature", "demon", "dungeon"];
	static string Opp(string role) => role == "player1" ? "player2" : "player1";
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
		Store.List(file, "actions").Add(new JsonObject { ["revision"] = room["revision"]!.DeepClone(), ["role"] = role, ["at"] = Store.Now, ["action"] = action.DeepClone() });
	}
	/// <summary>The ids of count random assets (bid/assets.json) of a kind (factions or heroes) that keep accepts.</summary>
	static JsonArray Deal(JsonNode assets, string kind, Func<JsonNode, bool> keep, int count) =>
		new(assets[kind]!.AsArray().Where(a => keep(a!)).OrderBy(_ => Random.Shared.Next()).Take(count).Select(a => a!["id"]!.DeepClone()).ToArray());
	/// <summary>A random-hero pool: three heroes of the player's faction, or of any faction before the player has one.</summary>
	static JsonArray Pool(JsonNode assets, Dictionary<string, string> won, string role) => won.GetValueOrDefault(role + "faction") is { } faction ? Deal(assets, "heroes", h => (string?)h["factionId"] == faction, 3) : Deal(assets, "heroes", _ => true, 3);
	/// <summary>
	/// What each player has won (keys role + color, faction or hero), read as TradingParticipants reads it: each slot's winner and value, then
	/// the log's choose_pool and pick entries. The other player takes the other colour, or the other faction of a factions slot's pair, and a
	/// player without a faction takes their hero's.
	/// </summary>
	static Dictionary<string, string> Won(JsonNode state, JsonNode assets) {
		var won = new Dictionary<string, string>();
		void Win(string? role, string? value, bool other = false) {
			if (role is not ("player1" or "player2") || string.IsNullOrEmpty(value)) return;
			var key = role + (value is "red" or "blue" ? "color" : value.Length == 1 ? "faction" : "hero");
			if (other) won.TryAdd(key, value); else won[key] = value;
		}
		foreach (var slot in state["slots"]!.AsArray()) {
			string? winner = (string?)slot!["winner"], value = (string?)slot["value"];
			Win(winner, value);
			if (winner is not null && value is not null) Win(Opp(winner), value is "red" ? "blue" : value is "blue" ? "red" : (string?)(slot["factions"] as JsonArray)?.FirstOrDefault(f => (string?)f != value), true);
		}
		foreach (var entry in state["log"]!.AsArray()) if ((string?)entry!["action"] is "choose_pool" or "pick") Win((string?)entry["player"], (string?)entry["value"] ?? (string?)entry["heroId"]);
		var heroes = assets["heroes"]!.AsArray();
		foreach (var role in Roles)
			if (won.GetValueOrDefault(role + "hero") is { } hero && heroes.FirstOrDefault(h => (string?)h!["id"] == hero)?["factionId"] is { } faction) won.TryAdd(role + "faction", (string)faction!);
		return won;
	}
	/// <summary>
	/// Opens slot index: color and factions (a random pair of factions) start bidding, player1 first on even slots and player2 on odd ones;
	/// heroes starts with bans, each player's faction being the one they have won; random_hero deals each player a pool. Other slot types only
	/// take skip votes. Past the last slot the room is completed and its draft written.
	/// </summary>
	static void Open(JsonObject room, int index) {
		var state = room["bid_state"]!.AsObject();
		state["currentSlotIndex"] = index;
		if (index >= state["slots"]!.AsArray().Count) { room["status"] = "completed"; WriteDraft(room); return; }
		var slot = state["slots"]![index]!.AsObject();
		var assets = Store.Read("bid", "assets.json")!;
		var won = Won(state, assets);
		slot["skipVotes"] = new JsonArray();
		switch ((string?)slot["type"]) {
			case "color" or "factions":
				slot["status"] = "bidding"; slot["currentBid"] = 0; slot["currentBidder"] = Roles[index % 2];
				if ((string?)slot["type"] == "factions") slot["factions"] = Deal(assets, "factions", _ => true, 2);
				break;
			case "heroes":
				slot["status"] = "banning";
				slot["heroesDraft"] = new JsonObject { ["player1Faction"] = won.GetValueOrDefault("player1faction"), ["player2Faction"] = won.GetValueOrDefault("player2faction"), ["player1Bans"] = new JsonArray(), ["player2Bans"] = new JsonArray() };
				break;
			case "random_hero": slot["status"] = "assigning"; slot["randomState"] = new JsonObject { ["player1Pool"] = Pool(assets, won, "player1"), ["player2Pool"] = Pool(assets, won, "player2") }; break;
		}
	}
	/// <summary>
	/// Applies an action to the current slot for the player TradingPhases offers it to: raise and pass to the current bidder (raise adds amount
	/// to the bid; pass gives the slot to the last raiser, or to the other player when nobody raised), choose to the winner (pays the bid),
	/// ban and pick once to each player, choose_pool and refresh_free until the player is done (a refresh past freeRefreshHeroCount, default 1,
	/// costs refreshHeroCost, default 500, times the paid refreshes so far plus one when refreshHeroIncrease is on), skip_slot once to each.
	/// Slot types without rules record any action but skip_slot as it is. Returns revision_conflict for a stale slot or another player's
	/// turn, invalid_action for an action the slot does not take, else null.
	/// </summary>
	static string? Act(JsonObject room, string role, JsonObject body) {
		var state = room["bid_state"]!.AsObject();
		var index = (int)state["currentSlotIndex"]!;
		if ((string?)room["status"] != "bidding" || (int?)body["slotIndex"] is { } at && at != index) return "revision_conflict";
		var slot = state["slots"]![index]!.AsObject();
		string action = (string?)body["action"] ?? "", status = (string?)slot["status"] ?? "";
		if (status.Length == 0 && action != "skip_slot") return null;
		bool? turn = action switch {
			"skip_slot" => !slot["skipVotes"]!.AsArray().Any(v => (string?)v == role),
			"raise" or "pass" => status == "bidding" && (string?)slot["currentBidder"] == role,
			"choose" => status == "choosing" && (string?)slot["winner"] == role,
			"ban" => status == "banning" && (bool?)slot["heroesDraft"]![role + "BansDone"] != true,
			"pick" => status == "picking" && (bool?)slot["heroesDraft"]![role + "PickDone"] != true,
			"choose_pool" or "refresh_free" => status == "assigning" && (bool?)slot["randomState"]![role + "Done"] != true,
			_ => null };
		if (turn != true) return turn is null ? "invalid_action" : "revision_conflict";
		var totals = state["totals"]!;
		JsonObject Log() { var entry = new JsonObject { ["player"] = role, ["action"] = action }; state["log"]!.AsArray().Add(entry); return entry; }
		switch (action) {
			case "skip_slot":
				slot["skipVotes"]!.AsArray().Add(role);
				if (slot["skipVotes"]!.AsArray().Count == 2) { slot["status"] = "skipped"; Log(); Open(room, index + 1); }
				break;
			case "raise":
				slot["currentBid"] = (int)slot["currentBid"]! + ((int?)body["amount"] ?? 0); slot["lastRaiser"] = role; slot["currentBidder"] = Opp(role);
				Log()["amount"] = slot["currentBid"]!.DeepClone();
				break;
			case "pass": slot["status"] = "choosing"; slot["winner"] = (string?)slot["lastRaiser"] ?? Opp(role); slot["currentBidder"] = (string?)slot["winner"]; Log(); break;
			case "choose":
				slot["status"] = "completed"; slot["value"] = body["value"]?.DeepClone();
				totals[role] = (int)totals[role]! + (int)slot["currentBid"]!;
				var chosen = Log(); chosen["value"] = body["value"]?.DeepClone(); chosen["amount"] = slot["currentBid"]!.DeepClone();
				Open(room, index + 1);
				break;
			case "refresh_free":
				var random = slot["randomState"]!; var settings = room["settings"]!; var used = (int?)random[role + "RefreshesUsed"] ?? 0; var paid = (int?)random[role + "PaidUsed"] ?? 0;
				if (used >= ((int?)settings["freeRefreshHeroCount"] ?? 1)) { random[role + "PaidUsed"] = paid + 1; totals[role] = (int)totals[role]! + ((int?)settings["refreshHeroCost"] ?? 500) * ((bool?)settings["refreshHeroIncrease"] == true ? paid + 1 : 1); }
				random[role + "RefreshesUsed"] = used + 1; var assets = Store.Read("bid", "assets.json")!; random[role + "Pool"] = Pool(assets, Won(state, assets), role); Log();
				break;
			default:
				// ban, pick and choose_pool: each player once; when both are done the bans turn to picks, or the slot is completed.
				var sub = slot[action == "choose_pool" ? "randomState" : "heroesDraft"]!;
				var done = action == "ban" ? "BansDone" : action == "pick" ? "PickDone" : "Done";
				sub[role + done] = true;
				if (action == "ban") foreach (var hero in (JsonArray)(sub[role + "Bans"] = body["heroIds"]?.DeepClone() ?? new JsonArray())) Log()["heroId"] = hero?.DeepClone();
				else if (action == "pick") Log()["heroId"] = body["heroId"]?.DeepClone();
				else Log()["value"] = (sub[role + "Value"] = body["value"]?.DeepClone())?.DeepClone();
				if (Roles.All(p => (bool?)sub[p + done] == true)) { slot["status"] = action == "ban" ? "picking" : "completed"; if (action != "ban") Open(room, index + 1); }
				break;
		}
		return null;
	}
	/// <summary>
	/// Writes the completed room's draft to drafts/{CODE}.json, as search, lookup by code and the template read it: red is owner 1 (player1
	/// when nobody won a colour), faction ids 1-6 are the game's faction sids in order, gold is the opponent's total less the player's, and
	/// the heroes slots' bans are the hero bans.
	/// </summary>
	static void WriteDraft(JsonObject room) {
		var state = room["bid_state"]!;
		var won = Won(state, Store.Read("bid", "assets.json")!);
		JsonNode Player(string role) => new JsonObject {
			["owner"] = won.GetValueOrDefault(role + "color", role == "player1" ? "red" : "blue") == "red" ? 1 : 2, ["name"] = room[role + "_name"]?.DeepClone(),
			["factionSid"] = int.TryParse(won.GetValueOrDefault(role + "faction"), out var faction) ? Sids.ElementAtOrDefault(faction - 1) : null,
			["heroSid"] = won.GetValueOrDefault(role + "hero"), ["goldDelta"] = (int)state["totals"]![Opp(role)]! - (int)state["totals"]![role]! };
		var code = (string)room["room_code"]!;
		Store.Write(new JsonObject { ["schemaVersion"] = 1, ["roomCode"] = code, ["updatedAt"] = Store.Now, ["players"] = new JsonArray(Player("player1"), Player("player2")),
			["heroBans"] = new JsonArray(state["slots"]!.AsArray().SelectMany(s => Roles.SelectMany(p => s!["heroesDraft"]?[p + "Bans"] as JsonArray ?? [])).Select(b => b?.DeepClone()).ToArray()) }, "drafts", code + ".json");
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
					var room = file["room"]!.AsObject();
					if (suffix == "action" && Act(room, role, body) is { } error) return Store.E(error == "invalid_action" ? 400 : 409, error);
					if (suffix == "ready") {
						room[role + "_ready"] = true; body["action"] = "ready";
						if ((string?)room["status"] == "full" && Roles.All(p => (bool?)room[p + "_ready"] == true)) { room["status"] = "bidding"; Open(room, 0); }
					}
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
