namespace QuavoNor.DraftBridge;

public static class TextFit
{
    static string Flatten(string value) => string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    static int Prefix(string value, double width, Func<string, double> measure, string suffix = "")
    {
        var low = 0;
        var high = value.Length;
        while (low < high)
        {
            var middle = (low + high + 1) / 2;
            if (measure(value[..middle] + suffix) <= width) low = middle; else high = middle - 1;
        }
        if (low > 0 && low < value.Length && char.IsHighSurrogate(value[low - 1]) && char.IsLowSurrogate(value[low]))
            low--;
        return low;
    }

    public static string SingleLine(string text, double width, Func<string, double> measure)
    {
        text = Flatten(text);
        if (measure(text) <= width) return text;
        if (measure("...") > width) return "";
        var end = Prefix(text, width, measure, "...");
        return text[..end].TrimEnd() + "...";
    }

    public static string TwoLines(string text, double width, Func<string, double> measure)
    {
        text = Flatten(text);
        if (measure(text) <= width) return text;
        var end = Prefix(text, width, measure);
        if (end == 0) return SingleLine(text, width, measure);
        var space = text.LastIndexOf(' ', end - 1, end);
        var cut = space > 0 ? space : end;
        return text[..cut].TrimEnd() + "\n" + SingleLine(text[cut..].TrimStart(), width, measure);
    }
}
