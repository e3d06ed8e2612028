/*
 * Checks TournamentSettingsPatcher.Apply, which reads the settings from a marked template. It
 * writes game fields onto the start info and timer fields onto its SideTimerSettings. Unknown keys
 * and out-of-range values are refused, a template without settings gives false, and a failed timer
 * write undoes the game writes.
 */
using System.Text.Json.Nodes;
using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Core;

public class TournamentSettingsTests
{
    public class Timers { public virtual int TurnTime { get; set; } = 120; public bool TimerEnabled { get; set; } }
    /// <summary>
    /// Any write to TurnTime throws, so the timer step fails.
    /// </summary>
    public sealed class LockedTimers : Timers { public override int TurnTime { get => 120; set => throw new InvalidOperationException("locked"); } }
    public sealed class StartInfo { public int MapSpeed { get; set; } = 1; public int BattleSpeed { get; set; } = 1; public Timers SideTimerSettings { get; set; } = new(); }

    static string Template(JsonObject game, JsonObject timers) => Samples.Template(settings: Samples.Settings(game, timers));

    [Fact]
    public void PatchesTheGameAndTimerSettings()
    {
        var info = new StartInfo();
        Assert.True(TournamentSettingsPatcher.Apply(Template(new() { ["MapSpeed"] = 3 }, new() { ["TurnTime"] = 90, ["TimerEnabled"] = true }), info));
        // BattleSpeed was not in the settings and keeps its default of 1.
        Assert.Equal((3, 1, 90, true), (info.MapSpeed, info.BattleSpeed, info.SideTimerSettings.TurnTime, info.SideTimerSettings.TimerEnabled));
        Assert.False(TournamentSettingsPatcher.Apply(Samples.Template(), info));
    }

    [Theory]
    [InlineData("Fog", 1, "unknown_tournament_setting")]
    [InlineData("MapSpeed", 11, "invalid_setting_value")]
    public void RefusesUnknownFieldsAndValuesOutOfRange(string key, int value, string code) =>
        Assert.Equal(code, Assert.Throws<FormatException>(() => TournamentSettingsPatcher.Apply(Template(new() { [key] = value }, new()), new StartInfo())).Message);

    [Fact]
    public void UndoesTheGameSettingsWhenATimerCannotBeWritten()
    {
        var info = new StartInfo { SideTimerSettings = new LockedTimers() };
        Assert.ThrowsAny<Exception>(() => TournamentSettingsPatcher.Apply(Template(new() { ["MapSpeed"] = 3 }, new() { ["TurnTime"] = 90 }), info));
        // MapSpeed had been set to 3 before the timer failed, and is back at 1.
        Assert.Equal(1, info.MapSpeed);
    }
}
