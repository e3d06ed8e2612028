/*
 * Checks TextFit with a width function that counts characters, so every width below is a character
 * count.
 */
using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Core;

public class TextFitTests
{
    static double Length(string text) => text.Length;

    [Fact]
    public void FitsOneOrTwoLines()
    {
        Assert.Equal("hello world", TextFit.SingleLine("hello \n  world", 11, Length));
        // "hello" plus "..." is exactly 8 wide.
        Assert.Equal("hello...", TextFit.SingleLine("hello world", 8, Length));
        // A width of 2 cannot hold the three-dot mark, so the result is empty.
        Assert.Equal("", TextFit.SingleLine("hello world", 2, Length));
        Assert.Equal("alpha\nbeta gamma", TextFit.TwoLines("alpha beta gamma", 10, Length));
        Assert.Equal("alpha\nbeta ga...", TextFit.TwoLines("alpha beta gamma delta", 10, Length));
    }

    [Fact]
    public void WrapsWordsAndHardBreaks()
    {
        Assert.Equal("alpha\nbeta\ngamma", TextFit.Wrap("alpha beta gamma", 7, Length));
        // A word wider than the width is broken mid-word.
        Assert.Equal("abcd\nef", TextFit.Wrap("abcdef", 4, Length));
        Assert.Equal("alpha beta\ngamma d...", TextFit.Words("alpha beta gamma delta", 10, 2, Length));
        // Zero lines gives an empty string.
        Assert.Equal("", TextFit.Words("alpha", 10, 0, Length));
    }
}
