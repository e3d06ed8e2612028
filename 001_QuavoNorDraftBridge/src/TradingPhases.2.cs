using System.Text.Json;

namespace QuavoNor.DraftBridge;

public sealed record TradingPhase(
    int Index,
    string Type,
    string Status,
    int Free,
    int Price,
    int Multi,
    TradeChoice[] Choices,
    TradeCommand[] Commands
);

public static class TradingPhases
{
    static readonly HashSet<string> Starters = JsonSerializer.Deserialize<HashSet<string>>(
        typeof(TradingPhases).Assembly.GetManifestResourceStream("trading-starter-heroes.json")!)!;
    public static TradingPhase Build(JsonElement data, JsonElement assets)
    {
        var room = TradeJson.Get(data, "room");
        var role = TradeJson.Str(data, "myRole");
        var state = TradeJson.Get(room, "bid_state");
        var cfg = TradeJson.Get(room, "settings");
        var index = TradeJson.Num(state, "currentSlotIndex");
        var slots = TradeJson.Items(TradeJson.Get(state, "slots"));
        if (index < 0 || index >= slots.Length || role is not ("player1" or "player2")) return new TradingPhase(index, "", "", 0, 0, 0, Array.Empty<TradeChoice>(), Array.Empty<TradeCommand>());
        var slot = slots[index];
        var type = TradeJson.Str(slot, "type");
        var status = TradeJson.Str(slot, "status");
        var opp = role == "player1" ? "player2" : "player1";
        var commands = new List<TradeCommand>();
        var choices = new List<TradeChoice>();
        int multi = 0, price = 0, free = 0;
        void Command(string key, string action) => commands.Add(new(key, new Dictionary<string, object?> { ["action"] = action, ["slotIndex"] = index }));
        void Choices(IEnumerable<string> values, string kind, string action, string field) => choices.AddRange(values.Select(v => new TradeChoice(v, kind, action, field)));
        void Refresh(JsonElement rs, bool random)
        {
            var kind = type == "random_hero" ? "Hero" : type is "bid_hero" or "random_faction_hero" ? "FactionHero" : "Faction";
            var total = TradeJson.Get(cfg, "freeRefresh" + kind + "Count");
            var limit = total.ValueKind == JsonValueKind.Number ? total.GetInt32() : random ? 1 : 0;
            free = Math.Max(0, limit - TradeJson.Num(rs, role + (random ? "RefreshesUsed" : "FreeUsed")));
            price = free > 0 ? 0 : (TradeJson.Get(cfg, "refresh" + kind + "Cost").ValueKind == JsonValueKind.Number ? TradeJson.Num(cfg, "refresh" + kind + "Cost") : 500) * (TradeJson.Yes(cfg, "refresh" + kind + "Increase") ? TradeJson.Num(rs, role + "PaidUsed") + 1 : 1);
            var totals = TradeJson.Get(state, "totals");
            if ((free > 0 || TradeJson.Get(cfg, "refresh" + kind + "On").ValueKind != JsonValueKind.False) && (free > 0 || (long)TradeJson.Num(totals, role) + price - TradeJson.Num(totals, opp) <= TradeJson.Num(cfg, "totalLimit"))) Command("trade_refresh", random ? "refresh_free" : "refresh");
        }
        if (status == "refreshing" && TradeJson.Str(TradeJson.Get(slot, "refreshState"), "currentDecider") == role) { Command("trade_accept", "accept"); Refresh(TradeJson.Get(slot, "refreshState"), false); }
        if (status == "bidding" && TradeJson.Str(slot, "currentBidder") == role) { Command("trade_raise", "raise"); Command("trade_pass", "pass"); }
        if (status == "choosing" && TradeJson.Str(slot, "winner") == role)
        {
            if (type == "color") Choices(new[] { "red", "blue" }, "color", "choose", "value");
            else if (type is "factions" or "strike_factions") Choices(TradeJson.Items(TradeJson.Get(slot, "factions")).Select(v => TradeJson.Str(v)), "faction", "choose", "value");
            else Choices(TradeJson.Items(TradeJson.Get(slot, "heroPairs")).Select(v => TradeJson.Str(TradeJson.Items(v).FirstOrDefault())), "hero", "choose", "value");
        }
        if (status == "striking" && TradeJson.Str(TradeJson.Get(slot, "strikeState"), "currentStriker") == role) Choices(TradeJson.Items(TradeJson.Get(TradeJson.Get(slot, "strikeState"), "pool")).Select(v => TradeJson.Str(v)), type == "strike_factions" ? "faction" : "hero", "strike", "item");
        if (status == "assigning")
        {
            var random = TradeJson.Get(slot, "randomState");
            if (!TradeJson.Yes(random, role + "Done"))
            {
                Refresh(random, true);
                var pool = TradeJson.Get(random, role + "Pool");
                if (pool.ValueKind == JsonValueKind.Array) Choices(TradeJson.Items(pool).Select(v => TradeJson.Str(v)), type == "random_faction" ? "faction" : "hero", "choose_pool", "value");
                else Command("trade_confirm", "done");
            }
        }
        if (type == "heroes" && status is "banning" or "picking")
        {
            var draft = TradeJson.Get(slot, "heroesDraft");
            var banning = status == "banning";
            if (!TradeJson.Yes(draft, role + (banning ? "BansDone" : "PickDone")))
            {
                var faction = TradeJson.Str(draft, (banning ? opp : role) + "Faction");
                var allowed = TradeJson.Yes(cfg, "useStarterHeroes") ? Starters : TradeJson.Items(TradeJson.Get(cfg, "allowedHeroes")).Select(v => TradeJson.Str(v)).ToHashSet();
                var banned = TradeJson.Items(TradeJson.Get(draft, opp + "Bans")).Select(v => TradeJson.Str(v)).ToHashSet();
                Choices(TradeJson.Items(TradeJson.Get(assets, "heroes")).Where(h => TradeJson.Str(h, "factionId") == faction && (allowed.Count == 0 || allowed.Contains(TradeJson.Str(h, "id"))) && (banning || !banned.Contains(TradeJson.Str(h, "id")))).Select(h => TradeJson.Str(h, "id")), "hero", banning ? "ban" : "pick", banning ? "heroIds" : "heroId");
                if (banning) multi = 3;
            }
        }
        if (type == "draft_factions" && TradeJson.Str(TradeJson.Get(slot, "factionsDraft"), "currentActor") == role)
            Choices(TradeJson.Items(TradeJson.Get(TradeJson.Get(slot, "factionsDraft"), "pool")).Select(v => TradeJson.Str(v)), "faction", status == "banning" ? "draft_ban" : "draft_pick", "factionId");
        if (type == "draft_faction_hero")
        {
            var draft = TradeJson.Get(slot, "draftFactionHeroState");
            var banning = status == "banning";
            if (!TradeJson.Yes(draft, role + (banning ? "BansDone" : "PickDone")))
            {
                // Ban from the opponent's pool; pick from our own pool.
                var pool = TradeJson.Items(TradeJson.Get(draft, (banning ? opp : role) + "Pool")).Select(v => TradeJson.Str(v));
                var banned = TradeJson.Items(TradeJson.Get(draft, opp + "Bans")).Select(v => TradeJson.Str(v)).ToHashSet();
                Choices(pool.Where(v => banning || !banned.Contains(v)), "hero", banning ? "draftfh_ban" : "draftfh_pick", banning ? "values" : "value");
                if (banning)
                {
                    multi = TradeJson.Get(cfg, "banFactionHeroCount").ValueKind == JsonValueKind.Number ? TradeJson.Num(cfg, "banFactionHeroCount") : 3;
                    if (multi == 0) { choices.Clear(); commands.Add(new TradeCommand("trade_confirm", new Dictionary<string, object?> { ["action"] = "draftfh_ban", ["values"] = Array.Empty<string>(), ["slotIndex"] = index })); }
                }
            }
        }
        return new TradingPhase(index, type, status, free, price, multi, choices.ToArray(), commands.ToArray());
    }
}
