/*
 * Checks TradingPhases.Build, which reads the current slot of a bid room for the viewing role. It
 * returns the commands, choices, multi-pick count and refresh price open to that role. The helper
 * puts one slot at index 0 and sets player1's spent total.
 */
using System.Text.Json.Nodes;
using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Core;

public class TradingPhasesTests
{
    /// <summary>
    /// Two heroes of faction "1" and one of faction "2".
    /// </summary>
    static readonly System.Text.Json.JsonElement Assets = FantasyJson.Parse("""
        {"heroes":[{"id":"human_hero_1","factionId":"1"},{"id":"human_hero_3","factionId":"1"},{"id":"necro_hero_1","factionId":"2"}]}
        """);

    static TradingPhase Build(string role, JsonObject slot, JsonObject? settings = null, int spent = 0) => TradingPhases.Build(FantasyJson.Parse(new JsonObject
    {
        ["myRole"] = role,
        ["room"] = new JsonObject
        {
            ["settings"] = settings ?? new JsonObject { ["totalLimit"] = 5000 },
            ["bid_state"] = new JsonObject { ["currentSlotIndex"] = 0, ["totals"] = new JsonObject { ["player1"] = spent, ["player2"] = 0 }, ["slots"] = new JsonArray(slot) }
        }
    }.ToJsonString()), Assets);

    [Fact]
    public void OnlyTheCurrentBidderMayRaiseOrPass()
    {
        var slot = new JsonObject { ["type"] = "color", ["status"] = "bidding", ["currentBidder"] = "player1" };
        var phase = Build("player1", slot);
        Assert.Equal(["trade_raise", "trade_pass"], phase.Commands.Select(c => c.Key));
        // The pass command's body names action "pass" and slot index 0.
        Assert.Equal(("pass", 0), ((string)phase.Commands[1].Body["action"]!, (int)phase.Commands[1].Body["slotIndex"]!));
        // Deep clones are used because the slot node already belongs to the first room built.
        Assert.Empty(Build("player2", (JsonObject)slot.DeepClone()).Commands);
        Assert.Empty(Build("viewer", (JsonObject)slot.DeepClone()).Commands);
    }

    [Fact]
    public void TheWinnerOfAChoosingSlotChoosesFromItsOffer()
    {
        var factions = Build("player2", new JsonObject { ["type"] = "factions", ["status"] = "choosing", ["winner"] = "player2", ["factions"] = new JsonArray("1", "4") });
        // Each offered faction becomes a choice of kind "faction" with action "choose" and body
        // field "value"; a color slot offers red and blue, and only to its winner.
        Assert.Equal([new TradeChoice("1", "faction", "choose", "value"), new TradeChoice("4", "faction", "choose", "value")], factions.Choices);
        var color = Build("player1", new JsonObject { ["type"] = "color", ["status"] = "choosing", ["winner"] = "player1" });
        Assert.Equal(["red", "blue"], color.Choices.Select(c => c.Value));
        Assert.Empty(Build("player1", new JsonObject { ["type"] = "color", ["status"] = "choosing", ["winner"] = "player2" }).Choices);
    }

    [Fact]
    public void BansOfferTheOpponentsStarterHeroesThreeAtATime()
    {
        var slot = new JsonObject { ["type"] = "heroes", ["status"] = "banning", ["heroesDraft"] = new JsonObject { ["player2Faction"] = "1" } };
        var phase = Build("player1", slot, new JsonObject { ["useStarterHeroes"] = true });
        // Player2's faction is "1", yet only human_hero_1 is offered, not human_hero_3. Up to
        // three may be banned at once.
        Assert.Equal([new TradeChoice("human_hero_1", "hero", "ban", "heroIds")], phase.Choices);
        Assert.Equal(3, phase.Multi);
    }

    [Theory]
    [InlineData(0, 1500, true)]
    [InlineData(4000, 1500, false)]
    public void PaidRefreshesGrowInPriceAndStayWithinTheLimit(int spent, int price, bool offered)
    {
        var slot = new JsonObject { ["type"] = "random_hero", ["status"] = "refreshing", ["refreshState"] = new JsonObject { ["currentDecider"] = "player1", ["player1PaidUsed"] = 2 } };
        var settings = new JsonObject { ["totalLimit"] = 5000, ["freeRefreshHeroCount"] = 0, ["refreshHeroIncrease"] = true };
        var phase = Build("player1", slot, settings, spent);
        // After two paid refreshes with the increase on, the price is 1500. With 4000 spent, only
        // 1000 remains under the 5000 limit, so the refresh is not offered.
        Assert.Equal((price, offered), (phase.Price, phase.Commands.Any(c => c.Key == "trade_refresh")));
        // Accept is the first command whether or not a refresh is offered.
        Assert.Equal("trade_accept", phase.Commands[0].Key);
    }
}
