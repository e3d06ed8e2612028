// Stands in for the league's map-draft rooms (/api/map-draft/*): JSON room files, plain draft rules read from the client, generated templates.
using System.Text.Json.Nodes;

namespace LeagueServer;

/// <summary>
/// A room file map-draft/rooms/{CODE}.json is {room, host, invite, members:[{id, token, name, account}], actions:[]}. New rooms
/// start from map-draft/new-room.json with the catalog's cards. Actions fill the room and run it from setup to drafting to
/// finished; every action bumps room.revision and is appended to actions. Each slot keeps its hand and pending cards, the file
/// its banned card groups and reveal votes. The reply is room plus the viewer's token, memberId, mySlot, host, invitePath,
/// serverNow, conflict, configured, hand, pending and revealVoted.
/// </summary>
static class MapDrafts {
	static JsonObject? Load(string code) => Store.IsCode(code.ToUpperInvariant()) ? Store.Read("map-draft", "rooms", code.ToUpperInvariant() + ".json") as JsonObject : null;
	static void Save(JsonObject file) => Store.Write(file, "map-draft", "rooms", (string)file["room"]!["roomCode"]! + ".json");
	static JsonArray Members(JsonObject file) => Store.List(file, "members");
	static JsonObject? Member(JsonObject file, Func<JsonNode, bool> match) => Members(file).FirstOrDefault(m => m is not null && match(m)) as JsonObject;
	static JsonArray Slots(JsonObject file) => file["room"]!["slots"]!.AsArray();
	static bool Yes(JsonNode? node, string key) => (bool?)node?[key] == true;
	static bool Done(JsonNode? slot) => Yes(slot, "confirmed") || Yes(slot, "ended");
	/// <summary>Setup has what it asks for once every slot has a faction.</summary>
	static bool Configured(JsonObject file) => Slots(file).All(s => !string.IsNullOrEmpty((string?)s?["factionSid"]));
	/// <summary>The member's own slot, or a solo slot when the member is the host.</summary>
	static bool Plays(JsonObject file, JsonObject? member, JsonNode? slot) => member is not null && ((string?)slot?["memberId"] == (string?)member["id"] || Yes(slot, "solo") && (string?)member["id"] == (string?)file["host"]);
	/// <summary>The member's seat; in a draft the host plays both sides of a hotseat room, acting for whichever of its seats is still open.</summary>
	static int SlotOf(JsonObject file, JsonObject? member) {
		var own = Slots(file).Select((s, i) => Plays(file, member, s) ? i : -1).Where(i => i >= 0).ToArray();
		return (string?)file["room"]!["status"] == "drafting" ? own.FirstOrDefault(i => !Done(Slots(file)[i]), own.FirstOrDefault(-1)) : own.FirstOrDefault(i => !Yes(Slots(file)[i], "solo"), -1);
	}
	static JsonNode Card(JsonObject file, int? id) => file["room"]!["cards"]!.AsArray().First(c => (int?)c!["id"] == id)!;
	/// <summary>Two-sided cards share a positive draw_group; any other card is its own group.</summary>
	static int Group(JsonNode card) => (int?)card["draw_group"] > 0 ? (int)card["draw_group"]! : (int)card["id"]!;
	/// <summary>Deals the settings' choices count of the deck's card groups that the seat does not own and nobody banned, in catalog order.</summary>
	static void Deal(JsonObject file, JsonNode slot) {
		var settings = file["room"]!["settings"]!;
		var taken = Store.List(slot, "picks").Select(p => Group(Card(file, (int?)p!["cardId"]))).Concat(Store.List(file, "bans").Select(b => (int)b!)).ToHashSet();
		var groups = file["room"]!["cards"]!.AsArray().Where(c => (string?)c!["group_name"] == (string?)settings["deck"]).GroupBy(c => Group(c!)).Where(g => !taken.Contains(g.Key)).Take((int?)settings["choices"] ?? 3);
		slot["hand"] = new JsonArray(groups.Select((g, i) => (JsonNode)new JsonObject { ["uid"] = Store.Hex(8), ["order"] = i + 1, ["cardId"] = g.First()!["id"]!.DeepClone(),
			["sides"] = new JsonArray(g.Select(c => c!["id"]!.DeepClone()).ToArray()) }).ToArray());
		slot["pending"] = new JsonArray();
		slot["confirmed"] = false;
		if (Store.List(slot, "hand").Count == 0 || (int?)slot["dust"] <= 0) End(slot);
	}
	/// <summary>Ends a seat's draft; its dust left is sold for 50 gold each, as the Finish button shows.</summary>
	static void End(JsonNode slot) {
		slot["ended"] = true;
		slot["hand"] = new JsonArray();
		slot["pending"] = new JsonArray();
		slot["goldDelta"] = ((int?)slot["goldDelta"] ?? 0) + Math.Max(0, (int?)slot["dust"] ?? 0) * 50;
		slot["dust"] = 0;
	}
	/// <summary>Once every seat has confirmed or ended, the next round deals the open seats a hand; once all have ended, the room is finished.</summary>
	static void Advance(JsonObject file) {
		var room = file["room"]!;
		var slots = Slots(file);
		if (slots.All(Done) && !slots.All(s => Yes(s, "ended"))) {
			room["round"] = ((int?)room["round"] ?? 0) + 1;
			room["deadline"] = Yes(room["settings"], "timerEnabled") ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ((int?)room["settings"]!["timer"] ?? 40) * 1000L : null;
			foreach (var s in slots.Where(s => !Yes(s, "ended"))) Deal(file, s!);
		}
		if (slots.All(s => Yes(s, "ended"))) { room["status"] = "finished"; room["deadline"] = null; }
	}
	static JsonObject Snapshot(JsonObject file, JsonObject? member, bool conflict = false) {
		var view = file["room"]!.DeepClone().AsObject();
		var mine = SlotOf(file, member);
		view["configured"] = Configured(file);
		view["revealVoted"] = member is not null && Store.List(file, "revealVoters").Any(v => (string?)v == (string?)member["id"]);
		view["hand"] = (mine < 0 ? null : view["slots"]![mine]!["hand"]?.DeepClone()) ?? new JsonArray();
		view["pending"] = (mine < 0 ? null : view["slots"]![mine]!["pending"]?.DeepClone()) ?? new JsonArray();
		foreach (var s in view["slots"]!.AsArray()) {
			s!.AsObject().Remove("hand");
			s.AsObject().Remove("pending");
			s["pickCount"] = Store.List(s, "picks").Count;
			// Hidden results show others only their always-revealed picks until every seated player voted to reveal.
			if (Yes(view["settings"], "hideResult") && !Yes(view, "allRevealed") && !Plays(file, member, s))
				s["picks"] = new JsonArray(Store.List(s, "picks").Where(p => Yes(Card(file, (int?)p!["cardId"]), "always_revealed")).Select(p => p!.DeepClone()).ToArray());
		}
		view["serverNow"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		view["token"] = member?["token"]?.DeepClone() ?? "";
		view["memberId"] = member?["id"]?.DeepClone() ?? "";
		view["mySlot"] = mine;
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
		Store.List(file, "actions").Add(new JsonObject { ["revision"] = room["revision"]!.DeepClone(), ["memberId"] = member?["id"]?.DeepClone(), ["requestId"] = requestId?.DeepClone(), ["at"] = Store.Now, ["action"] = action.DeepClone() });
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
				room["cards"] = Store.Read("map-draft", "catalog.json")?["cards"]?.DeepClone() ?? new JsonArray();
				room["sourceCode"] = draft?["roomCode"]?.DeepClone();
				if (draft?["heroBans"] is JsonArray bans) room["heroBans"] = bans.DeepClone();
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
				var room = file["room"]!.AsObject();
				var slots = Slots(file);
				var mine = SlotOf(file, member);
				var index = (int?)action["slotIndex"] ?? -1;
				var type = (string?)action["type"];
				var seat = mine < 0 ? null : slots[mine]!;
				JsonArray hand = seat?["hand"] as JsonArray ?? [], pending = seat?["pending"] as JsonArray ?? [], picks = seat?["picks"] as JsonArray ?? [];
				var card = hand.FirstOrDefault(c => (string?)c!["uid"] == (string?)action["cardUid"]);
				var sold = picks.FirstOrDefault(p => (int?)p!["order"] == (int?)action["pickOrder"]);
				// Draft moves need an open seat in a running draft, and the card named; finish and sell stay open after confirming.
				var refusal = type is not ("cycle" or "flip" or "confirm" or "finish" or "sell") ? null : seat is null ? "choose_seat"
					: (string?)room["status"] != "drafting" || Yes(seat, "ended") ? "draft_finished" : Yes(seat, "confirmed") && type is not ("finish" or "sell") ? "turn_confirmed"
					: type is "cycle" or "flip" && card is null ? "card_not_in_hand" : type == "sell" && sold is null ? "card_not_owned" : null;
				if (refusal is not null) return Store.E(409, refusal);
				switch (type) {
					case "settings":
						var settings = Store.Child(room, "settings");
						foreach (var (key, value) in action) if (key != "type") settings[key] = value?.DeepClone();
						// Changed settings ask both seats to be ready again.
						foreach (var s in slots) s!["ready"] = false;
						break;
					case "ready" when mine >= 0:
						slots[mine]!["ready"] = (bool?)slots[mine]!["ready"] != true;
						// Every seat ready (a solo seat counts as ready) in a configured room starts the draft, each seat with the settings' dust.
						if ((string?)room["status"] == "setup" && Configured(file) && slots.All(s => Yes(s, "ready") || Yes(s, "solo"))) {
							room["status"] = "drafting";
							foreach (var s in slots) { s!["dust"] = room["settings"]!["dust"]?.DeepClone(); s["confirmed"] = true; }
							Advance(file);
						}
						break;
					case "solo" when index >= 0 && index < slots.Count:
						slots[index]!["solo"] = Yes(action, "value");
						room["hotseat"] = Yes(action, "hotseat");
						break;
					case "swap":
						foreach (var key in new[] { "memberId", "name", "solo", "ready" }) (slots[0]![key], slots[1]![key]) = (slots[1]![key]?.DeepClone(), slots[0]![key]?.DeepClone());
						break;
					// The builder sets both seats' picks at once and shows the room as finished.
					case "builder":
						room["builder"] = true;
						room["status"] = "finished";
						room["allRevealed"] = true;
						for (var i = 0; i < slots.Count; i++)
							slots[i]!["picks"] = new JsonArray(((action["picks"] as JsonArray)?[i] as JsonArray ?? []).Select((id, n) => (JsonNode)new JsonObject { ["order"] = n + 1, ["cardId"] = id?.DeepClone() }).ToArray());
						break;
					// A hand card goes from no mode to pick, to ban, and back.
					case "cycle":
						var entry = pending.FirstOrDefault(p => (string?)p!["uid"] == (string?)card!["uid"]);
						if (entry is null) pending.Add(new JsonObject { ["uid"] = card!["uid"]!.DeepClone(), ["order"] = card["order"]!.DeepClone(), ["mode"] = "pick" });
						else if ((string?)entry["mode"] == "pick") entry["mode"] = "ban";
						else pending.Remove(entry);
						break;
					case "flip":
						card!["cardId"] = Store.List(card, "sides").FirstOrDefault(id => (int?)id != (int?)card["cardId"], card["cardId"])!.DeepClone();
						break;
					// Picks are bought for their cost (5 dust when nothing is picked); banned groups are dealt to nobody again.
					case "confirm":
						var cost = 0;
						foreach (var p in pending) {
							var chosen = Card(file, (int?)hand.First(c => (string?)c!["uid"] == (string?)p!["uid"])!["cardId"]);
							if ((string?)p!["mode"] == "ban") Store.List(file, "bans").Add(Group(chosen));
							else { picks.Add(new JsonObject { ["order"] = (picks.Max(o => (int?)o!["order"]) ?? 0) + 1, ["cardId"] = chosen["id"]!.DeepClone() }); cost += (int)chosen["cost"]!; }
						}
						seat!["dust"] = (int)seat["dust"]! - (pending.Any(p => (string?)p!["mode"] == "pick") ? cost : 5);
						seat["confirmed"] = true;
						Advance(file);
						break;
					case "finish":
						End(seat!);
						Advance(file);
						break;
					// A sold pick refunds half its cost in whole tens (MapDraftCardEconomy.Resale).
					case "sell":
						picks.Remove(sold);
						seat!["dust"] = (int)seat["dust"]! + (int)Card(file, (int?)sold!["cardId"])["cost"]! / 10 * 5;
						break;
					case "reveal":
						var voters = Store.List(file, "revealVoters");
						if (!voters.Any(v => (string?)v == (string?)member["id"])) voters.Add(member["id"]!.DeepClone());
						room["revealVotes"] = voters.Count;
						room["allRevealed"] = slots.Select(s => (string?)s?["memberId"]).Where(id => !string.IsNullOrEmpty(id)).All(id => voters.Any(v => (string?)v == id));
						break;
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
