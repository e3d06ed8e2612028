// Stands in for the league's map-draft rooms (/api/map-draft/*): JSON room files and generated templates, no draft rules.
using System.Text.Json.Nodes;

namespace LeagueServer;

/// <summary>
/// A room file map-draft/rooms/{CODE}.json is {room, host, invite, members:[{id, token, name, account}], actions:[]}. New rooms
/// start from map-draft/new-room.json. Join, seat, slot, ready and settings fill the room; every action bumps room.revision and
/// is appended to actions. The reply is room plus the viewer's token, memberId, mySlot, host, invitePath, serverNow and conflict.
/// </summary>
static class MapDrafts {
	static JsonObject? Load(string code) => Store.IsCode(code.ToUpperInvariant()) ? Store.Read("map-draft", "rooms", code.ToUpperInvariant() + ".json") as JsonObject : null;
	static void Save(JsonObject file) => Store.Write(file, "map-draft", "rooms", (string)file["room"]!["roomCode"]! + ".json");
	static JsonArray Members(JsonObject file) => file["members"] as JsonArray ?? (JsonArray)(file["members"] = new JsonArray());
	static JsonObject? Member(JsonObject file, Func<JsonNode, bool> match) => Members(file).FirstOrDefault(m => m is not null && match(m)) as JsonObject;
	static JsonArray Slots(JsonObject file) => file["room"]!["slots"]!.AsArray();
	static int SlotOf(JsonObject file, JsonObject? member) => member is null ? -1 : Slots(file).Select((s, i) => (string?)s?["memberId"] == (string?)member["id"] ? i : -1).FirstOrDefault(i => i >= 0, -1);
	static JsonObject Snapshot(JsonObject file, JsonObject? member, bool conflict = false) {
		var view = file["room"]!.DeepClone().AsObject();
		view["serverNow"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		view["token"] = member?["token"]?.DeepClone() ?? "";
		view["memberId"] = member?["id"]?.DeepClone() ?? "";
		view["mySlot"] = SlotOf(file, member);
		view["host"] = member is not null && (string?)member["id"] == (string?)file["host"];
		view["invitePath"] = member is null ? "" : $"/map-draft/{view["roomCode"]}#invite={file["invite"]}";
		view["conflict"] = conflict;
		return view;
	}
	static JsonObject Summary(JsonObject file) => new() { ["roomCode"] = file["room"]!["roomCode"]!.DeepClone(), ["updatedAt"] = file["room"]!["updatedAt"]?.DeepClone(),
		["names"] = new JsonArray(Slots(file).Select(s => (string?)s?["name"]).Where(n => !string.IsNullOrEmpty(n)).Select(n => (JsonNode)n!).ToArray()), ["status"] = file["room"]!["status"]?.DeepClone() };
	static void Record(JsonObject file, JsonObject? member, JsonNode? requestId, JsonNode action) {
		var room = file["room"]!.AsObject();
		room["revision"] = ((int?)room["revision"] ?? 0) + 1;
		room["updatedAt"] = Store.Now;
		(file["actions"] as JsonArray ?? (JsonArray)(file["actions"] = new JsonArray())).Add(new JsonObject { ["revision"] = room["revision"]!.DeepClone(), ["memberId"] = member?["id"]?.DeepClone(), ["requestId"] = requestId?.DeepClone(), ["at"] = Store.Now, ["action"] = action.DeepClone() });
	}
	static JsonObject AddMember(JsonObject file, string name, int? account, int slot) {
		var member = new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["token"] = Store.Hex(32), ["name"] = name, ["account"] = account };
		Members(file).Add(member);
		Slots(file)[slot]!["memberId"] = member["id"]!.DeepClone();
		Slots(file)[slot]!["name"] = name;
		return member;
	}
	/// <summary>The room's result as a draft: one player per slot, empty sids as null.</summary>
	static JsonObject Draft(JsonObject file) {
		var room = file["room"]!;
		string? Sid(JsonNode? s, string key) => string.IsNullOrEmpty((string?)s?[key]) ? null : (string?)s![key];
		return new JsonObject { ["schemaVersion"] = 1, ["roomCode"] = room["roomCode"]!.DeepClone(), ["updatedAt"] = room["updatedAt"]?.DeepClone(),
			["players"] = new JsonArray(Slots(file).Select((s, i) => (JsonNode)new JsonObject { ["owner"] = i + 1, ["name"] = (string?)s?["name"] ?? "", ["factionSid"] = Sid(s, "factionSid"),
				["heroSid"] = Sid(s, "heroSid"), ["goldDelta"] = (int?)s?["goldDelta"] ?? 0 }).ToArray()),
			["heroBans"] = room["heroBans"]?.DeepClone() ?? new JsonArray() };
	}
	public static void Map(WebApplication app) {
		app.MapGet("/api/map-draft/catalog", () => Store.Serve("map-draft", "catalog.json"));
		app.MapGet("/api/map-draft/rooms", () => { lock (Store.Gate) return Store.J(new JsonObject { ["rooms"] = new JsonArray(Store.All("map-draft", "rooms").Select(f => (JsonNode)Summary(f)).ToArray()) }); });
		app.MapPost("/api/map-draft/rooms/recent", async (HttpRequest r) => {
			var body = await Store.Body(r);
			var account = Auth.UserId(r);
			if (account == 0) return Store.E(401, "unauthorized");
			var proofs = (body["tokens"] as JsonArray ?? []).Select(p => ((string?)p?["code"], (string?)p?["token"])).ToHashSet();
			lock (Store.Gate) return Store.J(new JsonObject { ["rooms"] = new JsonArray(Store.All("map-draft", "rooms").Where(f => Member(f, m =>
				proofs.Contains(((string?)f["room"]!["roomCode"], (string?)m["token"])) || account is not null && (int?)m["account"] == account) is not null).Select(f => (JsonNode)Summary(f)).ToArray()) });
		});
		app.MapPost("/api/map-draft/rooms", async (HttpRequest r) => {
			var body = await Store.Body(r);
			var account = Auth.UserId(r);
			if (account == 0) return Store.E(401, "unauthorized");
			var name = ((string?)body["name"] ?? "").Trim();
			if (name.Length == 0) return Store.E(400, "invalid_name");
			lock (Store.Gate) {
				var source = (string?)body["sourceCode"];
				var draft = source is null ? null : Store.IsCode(source.ToUpperInvariant()) ? Store.Read("drafts", source.ToUpperInvariant() + ".json") : null;
				if (source is not null && draft is null) return Store.E(422, "source_not_found");
				var file = new JsonObject { ["room"] = Store.Read("map-draft", "new-room.json") ?? new JsonObject(), ["invite"] = Store.Hex(24), ["members"] = new JsonArray(), ["actions"] = new JsonArray() };
				var room = file["room"]!.AsObject();
				room["roomCode"] = Store.NewCode();
				room["sourceCode"] = draft?["roomCode"]?.DeepClone();
				room["revision"] = 0;
				if (draft is not null)
					foreach (var p in draft["players"]!.AsArray())
						foreach (var key in new[] { "factionSid", "heroSid", "goldDelta" }) Slots(file)[(int)p!["owner"]! - 1]![key] = p[key]?.DeepClone();
				var member = AddMember(file, name, account, 0);
				file["host"] = member["id"]!.DeepClone();
				Record(file, member, null, new JsonObject { ["type"] = "create", ["sourceCode"] = room["sourceCode"]?.DeepClone() });
				Save(file);
				return Store.J(Snapshot(file, member));
			}
		});
		app.MapGet("/api/map-draft/rooms/{code}", (string code, HttpRequest r) => {
			lock (Store.Gate) return Load(code) is { } file ? Store.J(Snapshot(file, Member(file, m => (string?)m["token"] == Store.RoomToken(r)))) : Store.E(404, "not_found");
		});
		app.MapPost("/api/map-draft/rooms/{code}/join", async (string code, HttpRequest r) => {
			var body = await Store.Body(r);
			var account = Auth.UserId(r);
			if (account == 0) return Store.E(401, "unauthorized");
			var name = ((string?)body["name"] ?? "").Trim();
			if (name.Length == 0) return Store.E(400, "invalid_name");
			lock (Store.Gate) {
				if (Load(code) is not { } file) return Store.E(404, "not_found");
				if (body["invite"] is not null && (string?)body["invite"] != (string?)file["invite"]) return Store.E(403, "invalid_invite");
				if (account is not null && Member(file, m => (int?)m["account"] == account) is { } own) return Store.J(Snapshot(file, own));
				if ((string?)file["room"]!["status"] != "setup") return Store.E(409, "room_started");
				var free = Slots(file).Select((s, i) => string.IsNullOrEmpty((string?)s?["memberId"]) && (bool?)s?["solo"] != true ? i : -1).FirstOrDefault(i => i >= 0, -1);
				if (free < 0) return Store.E(409, "room_full");
				var member = AddMember(file, name, account, free);
				Record(file, member, null, new JsonObject { ["type"] = "join", ["name"] = name });
				Save(file);
				return Store.J(Snapshot(file, member));
			}
		});
		app.MapPost("/api/map-draft/rooms/{code}/resume", (string code, HttpRequest r) => {
			var account = Auth.UserId(r) ?? 0;
			if (account == 0) return Store.E(401, "unauthorized");
			lock (Store.Gate) {
				if (Load(code) is not { } file) return Store.E(404, "not_found");
				return Member(file, m => (int?)m["account"] == account) is { } member ? Store.J(Snapshot(file, member)) : Store.E(403, "not_a_member");
			}
		});
		app.MapPost("/api/map-draft/rooms/{code}/action", async (string code, HttpRequest r) => {
			var body = await Store.Body(r);
			lock (Store.Gate) {
				if (Load(code) is not { } file) return Store.E(404, "not_found");
				if (Member(file, m => (string?)m["token"] == Store.RoomToken(r)) is not { } member) return Store.E(403, "not_a_member");
				// A request made against another revision than the room's changes nothing and comes back marked as a conflict.
				if ((int?)body["revision"] != ((int?)file["room"]!["revision"] ?? 0)) return Store.J(Snapshot(file, member, true));
				var action = body["action"] as JsonObject ?? new JsonObject();
				var slots = Slots(file);
				var mine = SlotOf(file, member);
				var index = (int?)action["slotIndex"] ?? -1;
				switch ((string?)action["type"]) {
					case "settings":
						var settings = Store.Child(file["room"]!.AsObject(), "settings");
						foreach (var (key, value) in action) if (key != "type") settings[key] = value?.DeepClone();
						break;
					case "ready" when mine >= 0: slots[mine]!["ready"] = (bool?)slots[mine]!["ready"] != true; break;
					case "seat" when index >= 0 && index < slots.Count && string.IsNullOrEmpty((string?)slots[index]!["memberId"]):
						if (mine >= 0) { slots[mine]!["memberId"] = ""; slots[mine]!["name"] = ""; }
						slots[index]!["memberId"] = member["id"]!.DeepClone();
						slots[index]!["name"] = member["name"]!.DeepClone();
						break;
					case "slot" when index >= 0 && index < slots.Count && (string?)action["field"] is "faction" or "hero":
						slots[index]![(string)action["field"]! + "Sid"] = (string?)action["value"] ?? "";
						break;
				}
				Record(file, member, body["requestId"], action);
				Save(file);
				return Store.J(Snapshot(file, member));
			}
		});
		app.MapPost("/api/map-draft/rooms/{code}/generate", async (string code, HttpRequest r) => {
			var body = await Store.Body(r);
			lock (Store.Gate) {
				if (Load(code) is not { } file) return Store.E(404, "not_found");
				if (Member(file, m => (string?)m["token"] == Store.RoomToken(r)) is null) return Store.E(403, "not_a_member");
				var preset = (int?)body["settingsPreset"] ?? 0;
				var settings = preset == 0 ? null : Drafts.Settings(preset);
				if (preset != 0 && settings is null) return Store.E(422, "invalid_settings");
				if (settings is not null) settings["presetId"] = preset;
				return Drafts.Template(Draft(file), (string?)body["baseTemplate"] ?? "Jebus Cross.rmg.json", [], settings, true);
			}
		});
	}
}
