/*
 * Fits text to a width using a measure function supplied by the caller: one line with an ellipsis,
 * two lines, hard wrapping, or word wrapping with a line limit. Each mode relies on Prefix to find
 * the longest part that fits.
 */
namespace QuavoNor.DraftBridge;

public static class TextFit {
	/// <summary>
	/// Splitting with null separators breaks on any whitespace, so runs of spaces, tabs and
	/// newlines become single spaces.
	/// </summary>
	static string Flatten(string value) => string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

	/// <summary>
	/// Binary search that assumes measure grows with length. Rounding mid up makes low = mid always
	/// move forward. The result steps back by one rather than split a surrogate pair.
	/// </summary>
	static int Prefix(string value, double width, Func<string, double> measure, string suffix = "") {
		var low = 0;
		var high = value.Length;
		while (low < high) {
			var mid = (low + high + 1) / 2;
			if (measure(value[..mid] + suffix) <= width) low = mid; else high = mid - 1;
		}
		if (low > 0 && low < value.Length && char.IsHighSurrogate(value[low - 1]) && char.IsLowSurrogate(value[low])) low--;
		return low;
	}

	public static string SingleLine(string text, double width, Func<string, double> measure) {
		text = Flatten(text);
		if (measure(text) <= width) return text;
		// When even the ellipsis does not fit, nothing is shown.
		if (measure("...") > width) return "";
		return text[..Prefix(text, width, measure, "...")].TrimEnd() + "...";
	}

	public static string TwoLines(string text, double width, Func<string, double> measure) {
		text = Flatten(text);
		if (measure(text) <= width) return text;
		var count = Prefix(text, width, measure);
		if (count == 0) return SingleLine(text, width, measure);
		// Breaks at the last space within the part that fits; if there is none, or it is at index
		// 0, the text is cut at count.
		var breakAt = text.LastIndexOf(' ', count - 1, count);
		var split = breakAt > 0 ? breakAt : count;
		return text[..split].TrimEnd() + "\n" + SingleLine(text[split..].TrimStart(), width, measure);
	}

	public static string Wrap(string text, double width, Func<string, double> measure) {
		var lines = new List<string>();
		foreach (var source in text.Replace("\r\n", "\n").Split('\n')) {
			var line = source;
			while (line.Length > 0 && measure(line) > width) {
				var count = Prefix(line, width, measure);
				// When not even one character fits, one character or surrogate pair is still
				// taken, so the loop always shrinks the line.
				if (count == 0) count = line.Length > 1 && char.IsSurrogatePair(line, 0) ? 2 : 1;
				var breakAt = line.LastIndexOf(' ', Math.Min(count - 1, line.Length - 1), Math.Min(count, line.Length));
				var split = breakAt > 0 ? breakAt : count;
				lines.Add(line[..split].TrimEnd());
				line = line[split..].TrimStart();
			}
			lines.Add(line);
		}
		return string.Join("\n", lines);
	}

	/// <summary>
	/// Packs words greedily into lines. The last allowed line takes every remaining word and gets
	/// an ellipsis if needed, and a single word too long for a line is cut as well. A maxLines of
	/// zero or less returns an empty string.
	/// </summary>
	public static string Words(string text, double width, int maxLines, Func<string, double> measure) {
		var words = Flatten(text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var lines = new List<string>(); var i = 0;
		while (i < words.Length && lines.Count < maxLines) {
			if (lines.Count == maxLines - 1) {
				lines.Add(SingleLine(string.Join(" ", words.Skip(i)), width, measure));
				break;
			}
			var line = words[i++];
			while (i < words.Length && measure(line + " " + words[i]) <= width) line += " " + words[i++];
			lines.Add(SingleLine(line, width, measure));
		}
		return string.Join("\n", lines);
	}
}
