/*
 * Checks FantasyFeedbackModel: timer reports queue warning sounds, and room observations raise
 * notices.
 */
using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Core;

public class FantasyFeedbackTests
{
    [Fact]
    public void TimerWarnsOnceAsItCrossesEachThreshold()
    {
        var model = new FantasyFeedbackModel();
        // Reports the timer for one fixed key, then takes the next sound due by now + 5 seconds
        // and returns its cue or null.
        FantasyCue? Feed(int seconds, double now, bool active = true) { model.Timer("draft:ABC123:1:0", seconds, 40, active, now); return model.Sounds.Take(now + 5)?.Cue; }
        Assert.Null(Feed(12, 0));
        Assert.Equal(FantasyCue.TimerWarning, Feed(9, 10));
        // Going from 9 to 8 seconds crosses no new threshold, so no second warning is queued; the
        // drop from 8 to 4 crosses the next one.
        Assert.Null(Feed(8, 20));
        Assert.Equal(FantasyCue.TimerWarning, Feed(4, 30));
        // An inactive timer queues nothing even at 2 seconds.
        Assert.Null(Feed(2, 40, active: false));
    }

    [Fact]
    public void CompletionAndTurnsRaiseNoticesUnderBothNames()
    {
        var model = new FantasyFeedbackModel();
        FantasyRoomFeedback Room(bool canAct, bool complete) => new("trade:ABC123", "player1", "bidding", 1, canAct, false, 0, 0, 0, complete);
        model.Observe(Room(false, false), 0);
        model.Observe(Room(true, false), 1);
        model.Observe(Room(true, true), 2);
        // The turn becoming actionable adds YourTurn, and completion adds RoomComplete, in that
        // order.
        Assert.Equal([FantasyCue.YourTurn, FantasyCue.RoomComplete], model.Notices.Select(n => n.Kind));
    }
}
