/*
 * Checks ReplacementInput's editing around caret and selection, and its 200-character cap.
 */
using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Core;

public class ReplacementInputTests
{
    [Fact]
    public void EditsAroundTheCaretAndSelection()
    {
        var input = new ReplacementInput();
        input.Replace("alpha gamma");
        input.Move(-1, word: true);
        // Moving back one word puts the caret at 6, before "gamma". The pasted line break is
        // dropped and "beta " is inserted, so the caret ends at 6 + 5 = 11.
        input.Paste("beta\r\n ");
        Assert.Equal(("alpha beta gamma", 11), (input.Value, input.Caret));
        // Extending back one word selects "beta ", which Delete removes.
        input.Move(-1, extend: true, word: true);
        input.Delete();
        Assert.Equal("alpha gamma", input.Value);
        input.SetCaret(0);
        input.DeleteForward();
        input.Insert('A');
        Assert.Equal(("Alpha gamma", 1), (input.Value, input.Caret));
    }

    [Fact]
    public void NeverPassesTwoHundredCharacters()
    {
        var input = new ReplacementInput();
        input.Replace(new string('a', 250));
        Assert.Equal(200, input.Value.Length);
        input.SetCaret(150);
        input.SetCaret(190, extend: true);
        // The selection covers 150 to 190, so 40 characters go and 160 remain. Only 40 of the 60
        // pasted characters fit under the cap.
        input.Paste(new string('b', 60));
        Assert.Equal((200, 40), (input.Value.Length, input.Value.Count(c => c == 'b')));
    }
}
