/*
 * Checks FantasyFeedback's settings edits, and the cue and notice it gives when an operation ends.
 */
using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Plugin;

/// <summary>The feedback settings dialog's edits of the model's options.</summary>
public class FantasyFeedbackTests
{
    [Fact]
    public void SettingsToggleClampAndReset()
    {
        var feedback = new FantasyFeedback();
        // Volume 140 clamps to 100 and motion 2 gives Off. Turn is set twice, and the expected
        // options keep its default.
        foreach (var (key, value) in new[] { ("sounds", 0), ("hover", 0), ("volume", 140), ("motion", 2), ("turn", 0), ("turn", 0) }) feedback.Settings.Set(key, value);
        Assert.Equal(new FantasyFeedbackOptions(Sounds: false, Volume: 100, HoverSounds: false, Motion: FantasyMotionLevel.Off), feedback.Options);
        feedback.Settings.Set("volume", -5);
        Assert.Equal(0, feedback.Options.Volume);
        feedback.Settings.Set("reset", 0);
        Assert.Equal(new FantasyFeedbackOptions(), feedback.Options);
    }

    [Fact]
    public void OperationReportsTheOutcomeWhenBusyWorkEnds()
    {
        var feedback = new FantasyFeedback();
        feedback.Tick(10);
        Assert.Null(feedback.Operation("trade-command", false, false));
        Assert.Null(feedback.Operation("trade-command", true, false));
        // Passing true third after a busy call gives the Error cue. The draft-command run returns
        // no cue at its end but leaves an Error notice in the model.
        Assert.Equal(FantasyCue.Error, feedback.Operation("trade-command", false, true));
        Assert.Null(feedback.Operation("draft-command", false, false, true));
        feedback.Operation("draft-command", true, false, true);
        Assert.Null(feedback.Operation("draft-command", false, false));
        Assert.Contains(feedback.Model.Notices, n => n.Kind == FantasyCue.Error);
    }
}
