/*
 * Keeps a single-line value with a caret and an anchor; the selection is the span between them, in
 * either order. Paste is the one edit path for typing, pasting and deleting a selection: it drops
 * line breaks, replaces the selection and truncates inserted text so Value never passes 200
 * characters. Replace sets the whole text, also truncated, with the caret at its end.
 */
namespace QuavoNor.DraftBridge;

/// <summary>Single-line edit state with caret, selection and a 200-character limit.</summary>
public sealed class ReplacementInput
{
    public string Value { get; private set; } = "";
    public int Caret { get; private set; }
    public int Anchor { get; private set; }
    public int SelectionStart => Math.Min(Caret, Anchor);
    public int SelectionLength => Math.Abs(Caret - Anchor);
    public bool Selected => SelectionLength > 0;

    public void SelectAll() => (Anchor, Caret) = (0, Value.Length);
    public void ClearSelection() => Anchor = Caret;

    public void Replace(string value)
    {
        Value = value.Length <= 200 ? value : value[..200];
        Anchor = Caret = Value.Length;
    }

    public void SetCaret(int position, bool extend = false)
    {
        Caret = Math.Clamp(position, 0, Value.Length);
        if (!extend) Anchor = Caret;
    }

    public void Move(int direction, bool extend = false, bool word = false)
    {
        // Without extend, an arrow key with a selection collapses it to the edge in the direction
        // of movement.
        if (!extend && Selected)
        {
            SetCaret(direction < 0 ? SelectionStart : SelectionStart + SelectionLength);
            return;
        }
        var target = Math.Clamp(Caret + direction, 0, Value.Length);
        if (word)
        {
            // Moving left steps back over whitespace, then to the start of the preceding word;
            // moving right passes the end of the word and the whitespace after it.
            if (direction < 0)
            {
                while (target > 0 && char.IsWhiteSpace(Value[target])) target--;
                while (target > 0 && !char.IsWhiteSpace(Value[target - 1])) target--;
            }
            else
            {
                while (target < Value.Length && !char.IsWhiteSpace(Value[target])) target++;
                while (target < Value.Length && char.IsWhiteSpace(Value[target])) target++;
            }
        }
        SetCaret(target, extend);
    }

    public void Paste(string text)
    {
        text = text.Replace("\r", "").Replace("\n", "");
        var start = SelectionStart;
        var prefix = Value[..start];
        var suffix = Value[(start + SelectionLength)..];
        // Only the room left by the kept text is filled. For example, a 150-character prefix and a
        // 40-character suffix leave 10, so a 25-character paste keeps its first 10.
        var count = Math.Min(text.Length, Math.Max(0, 200 - prefix.Length - suffix.Length));
        Value = prefix + text[..count] + suffix;
        Anchor = Caret = start + count;
    }

    public void Insert(char value) => Paste(value.ToString());

    public void Delete()
    {
        // With a selection, both delete keys remove it through an empty Paste.
        if (Selected) { Paste(""); return; }
        if (Caret > 0)
        {
            Value = Value.Remove(Caret - 1, 1);
            Anchor = --Caret;
        }
    }

    public void DeleteForward()
    {
        if (Selected) { Paste(""); return; }
        if (Caret < Value.Length) Value = Value.Remove(Caret, 1);
        Anchor = Caret;
    }
}
