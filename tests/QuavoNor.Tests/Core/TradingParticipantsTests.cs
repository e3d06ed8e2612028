/*
 * Checks TradingParticipants.Build, which turns a bid room and the hero assets into one
 * participant per seat, or none for an empty object.
 */
using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Core;

public class TradingParticipantsTests
{
    [Fact]
    public void ReadsSeatsMoneyAndWinnings()
    {
        var data = FantasyJson.Parse("""
            {"room":{"player1_name":"Aster","player2_name":"Borin","player1_ready":true,"settings":{"totalLimit":5000},
             "bid_state":{"totals":{"player1":600,"player2":100},
              "slots":[{"type":"color","winner":"player2","value":"red"},{"type":"factions","winner":"player1","value":"1"},
                       {"type":"random_hero","randomState":{"player2Value":"necro_hero_1"}}],
              "log":[{"player":"player1","action":"pick","heroId":"human_hero_2"},{"player":"player2","action":"ban","value":"human_hero_3"}]}}}
            """);
        var assets = FantasyJson.Parse("""{"heroes":[{"id":"necro_hero_1","factionId":"2"}]}""");
        // With totals 600 and 100 and a 5000 limit, the 500 gap gives 4500/-500 to player1 and
        // 5500/500 to player2. Player2 won red, so player1 gets blue. Player1's hero comes from
        // the log pick, and player2's hero and faction "2" come from the random-hero slot and the
        // assets. Only player1 is ready.
        Assert.Equal([
            new TradingParticipant("player1", 2, "Aster", 4500, -500, "blue", "1", "human_hero_2", true),
            new TradingParticipant("player2", 1, "Borin", 5500, 500, "red", "2", "necro_hero_1", false)], TradingParticipants.Build(data, assets));
        Assert.Empty(TradingParticipants.Build(FantasyJson.Parse("{}"), assets));
    }
}
