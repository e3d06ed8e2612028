/*
 * Calls Plugin's private BlockGameAction and GameContextInputPrefix by reflection while a
 * hand-built ImportWindowState sits in the static current field. WithPanel sets the fields that
 * decide blocking, starts a pointer capture and holds mouse button 0. It clears both in finally so
 * later tests see no panel, and the panel collection keeps its tests from running in parallel.
 */
using System.Reflection;
using Hex.InputSys;
using QuavoNor.DraftBridge;
using BridgePlugin = QuavoNor.DraftBridge.Plugin;

namespace QuavoNor.Tests.Plugin;

/// <summary>Which game input actions the hooks swallow while the panel holds input.</summary>
[Collection("panel")]
public class BlockGameActionTests
{
    const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// These are the codes the held pointer blocks. The negative cases are their neighbours 1, 4,
    /// 20, 24, 41 and 44, plus 100.
    /// </summary>
    static readonly int[] Listed = [0, 2, 3, 21, 22, 23, 42, 43];

    static bool Blocks(int code) => (bool)typeof(BridgePlugin).GetMethod("BlockGameAction", Any)!.Invoke(null, [new InputAction(code)])!;

    /// <summary>
    /// Runs body while a panel is the live one: a drag begun on it holds the pointer, and the
    /// generation dialog is open or not.
    /// </summary>
    static void WithPanel(bool visible, bool typing, bool dialog, Action body)
    {
        var ui = new ImportWindowState();
        foreach (var (name, value) in new (string, object?)[] { ("visible", visible), ("typing", typing), ("generationCode", dialog ? "ABC123" : null) })
            typeof(ImportWindowState).GetField(name, Any)!.SetValue(ui, value);
        ((SidebarPointerCapture)typeof(ImportWindowState).GetField("pointerCapture", Any)!.GetValue(ui)!).Blocks(true, true, UnityEngine.Time.frameCount);
        var current = typeof(ImportWindowState).GetField("current", Any)!;
        current.SetValue(null, ui);
        UnityEngine.Input.ButtonsHeld.Add(0);
        try { body(); } finally { current.SetValue(null, null); UnityEngine.Input.ButtonsHeld.Remove(0); }
    }

    [Fact]
    public void HeldPointerBlocksOnlyTheListedCodes() => WithPanel(true, false, false, () =>
    {
        Assert.All(Listed, code => Assert.True(Blocks(code)));
        Assert.All(new[] { 1, 4, 20, 24, 41, 44, 100 }, code => Assert.False(Blocks(code)));
    });

    [Fact]
    public void TypingOrAnOpenDialogBlocksEveryAction()
    {
        // Typing or a pending generation code blocks codes outside Listed as well.
        WithPanel(true, true, false, () => Assert.All(new[] { 1, 7, 44, 100 }, code => Assert.True(Blocks(code))));
        WithPanel(true, false, true, () => Assert.All(new[] { 1, 7, 44, 100 }, code => Assert.True(Blocks(code))));
    }

    [Fact]
    public void ADragBegunOutsideIsNotCapturedWhenItCrossesThePanel()
    {
        var capture = new SidebarPointerCapture();
        // With the pointer held from frame 1 and the first argument false, the capture reports a
        // block only on frame 2, where that argument is true. Frame 3, back to false, and frame 4,
        // with nothing held, report none.
        Assert.False(capture.Blocks(false, true, 1));
        Assert.True(capture.Blocks(true, true, 2));
        Assert.False(capture.Blocks(false, true, 3));
        Assert.False(capture.Blocks(false, false, 4));
    }

    [Fact]
    public void HiddenPanelBlocksNothing() => WithPanel(false, true, true, () => Assert.All(Listed, code => Assert.False(Blocks(code))));

    [Fact]
    public void NoPanelBlocksNothing() => Assert.All(Listed, code => Assert.False(Blocks(code)));

    [Fact]
    public void ContextPrefixReportsABlockedActionAsHandled() => WithPanel(true, false, false, () =>
    {
        var prefix = typeof(BridgePlugin).GetMethod("GameContextInputPrefix", Any)!;
        object[] blocked = [new InputAction(42), false], passed = [new InputAction(5), false];
        // Reflection writes the by-ref flag back into the array. Code 42 returns false with the
        // flag set, while code 5 returns true and leaves it false.
        Assert.False((bool)prefix.Invoke(null, blocked)!);
        Assert.True((bool)blocked[1]);
        Assert.True((bool)prefix.Invoke(null, passed)!);
        Assert.False((bool)passed[1]);
    });
}
