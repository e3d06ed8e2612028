/*
 * Small interface helpers for feedback options, an eased sliding selection, segmented-control
 * geometry, hover-sound detection, per-frame click latching and stable control ids. Callers pass
 * the current time and a repaint frame number; the trackers compare these with stored state, so
 * they must be fed every frame to behave as intended.
 */
namespace QuavoNor.DraftBridge;

public sealed record FantasyFeedbackOptions(bool Sounds = true, int Volume = 35, bool HoverSounds = true, bool TurnSounds = true, bool TimerSounds = true, FantasyMotionLevel Motion = FantasyMotionLevel.Full, bool Diagnostics = false) {
	/// <summary>
	/// Only the volume is normalized, e.g. 150 becomes 100 and -5 becomes 0.
	/// </summary>
	public FantasyFeedbackOptions Normalized() => this with { Volume = Math.Clamp(Volume, 0, 100) };
}

public sealed class FantasySlidingSelection {
	bool ready;
	double from, target, at;
	/// <summary>
	/// The first call jumps to the clamped selection; later changes restart the animation from the
	/// position currently shown, so a change mid-slide does not jump.
	/// </summary>
	public double Value(int selected, int count, double now, FantasyMotionLevel motion) {
		var goal = Math.Clamp(selected, 0, Math.Max(0, count - 1));
		if (!ready) {
			ready = true;
			from = target = goal;
			at = now;
			return goal;
		}
		var current = At(now, motion);
		if (target != goal) {
			from = current;
			target = goal;
			at = now;
		}
		return At(now, motion);
	}
	double At(double now, FantasyMotionLevel motion) {
		// Any motion level other than Full skips the animation.
		if (motion != FantasyMotionLevel.Full) return target;
		// Ease-out cubic over 0.16 time units, e.g. sliding from 0 to 2 at progress 0.5 gives 2 ×
		// (1 − 0.125) = 1.75.
		var progress = Math.Clamp((now - at) / .16, 0, 1);
		return from + (target - from) * (1 - Math.Pow(1 - progress, 3));
	}
}

public static class FantasySegmentGeometry {
	/// <summary>
	/// Maps a pointer x to a segment, e.g. x = 150 in width 300 with 4 segments gives floor(2.0) =
	/// 2; results are clamped to the valid range.
	/// </summary>
	public static int Index(double width, int count, double x) => Math.Clamp((int)Math.Floor(x / Math.Max(1, width) * count), 0, Math.Max(0, count - 1));
	public static PanelRect Interior(double width, double height, double density) => new(8 * density, 5 * density, Math.Max(1, width - 16 * density), Math.Max(1, height - 10 * density));
	/// <summary>
	/// The thumb is inset by one density unit on each side of its cell and is at least 1 wide.
	/// </summary>
	public static PanelRect Thumb(PanelRect inside, int count, double value, double density) {
		var cell = inside.Width / Math.Max(1, count);
		return new(
			inside.X + cell * Math.Clamp(value, 0, Math.Max(0, count - 1)) + density,
			inside.Y,
			Math.Max(1, cell - 2 * density),
			inside.Height);
	}
}

public sealed class FantasyHoverTracker {
	sealed class Entry { public bool Inside, Previous; public double Seen; public long Frame = -1, Entered = -1; }
	readonly Dictionary<string, Entry> items = new();
	bool initialized, moved;
	double x, y;
	long frame = -1;
	public int Count => items.Count;
	public bool Observe(string id, bool inside, bool enabled, double now, long repaintFrame, double pointerX, double pointerY, bool scrolling = false) {
		if (frame != repaintFrame) {
			// The pointer counts as moved when it shifted more than 0.5 units since the previous
			// frame (squared distance above 0.25).
			moved = initialized && Math.Pow(pointerX - x, 2) + Math.Pow(pointerY - y, 2) > .25;
			initialized = true;
			x = pointerX;
			y = pointerY;
			frame = repaintFrame;
		}
		if (!items.TryGetValue(id, out var item)) {
			if (items.Count >= 1024) Prune(now, true);
			items[id] = new() { Inside = inside, Previous = inside, Seen = now, Frame = repaintFrame };
			// A control seen for the first time never triggers, so a newly shown control under the
			// pointer stays silent.
			return false;
		}
		var previousSeen = item.Seen;
		if (item.Frame != repaintFrame) {
			item.Previous = item.Inside;
			item.Inside = false;
			item.Frame = repaintFrame;
		}
		// OR-ing keeps a control inside for the whole frame when it is observed several times in
		// it.
		item.Inside |= inside;
		// Triggers only when entering from outside in the previous frame, with real pointer
		// movement, no scrolling, a sighting within the last 0.5 time units, and at most once per
		// frame.
		var entered = !item.Previous && inside && enabled && moved && !scrolling && now - previousSeen < .5 && item.Entered != repaintFrame;
		if (entered) item.Entered = repaintFrame;
		item.Seen = now;
		return entered;
	}
	public void Prune(double now, bool capacity = false) {
		if (items.Count == 0) return;
		var removable = new List<string>();
		foreach (var (id, item) in items)
			if (now - item.Seen > 3 || capacity && removable.Count < items.Count / 2) removable.Add(id);
		foreach (var id in removable) items.Remove(id);
	}
	public void Reset() { items.Clear(); initialized = moved = false; frame = -1; }
}

public static class FantasyHoverPolicy {
	public static bool Allows(string asset, double height) =>
		asset is "button_secondary" or "tab_active" or "tab_inactive" || asset == "button_primary" && height >= 34;
}

public sealed class FantasyClickLatch {
	long frame = -1;
	public bool Accept(long next) {
		// Repeated calls with the same frame number are refused, so only one click is accepted per
		// frame.
		if (frame == next) return false;
		frame = next;
		return true;
	}
}

public sealed class FantasyStaticControlIds {
	readonly Dictionary<(string, int, int, int, int), string> cache = new();
	public int Count => cache.Count;
	public string Key(string semantic, double x, double y, double width, double height) {
		// Geometry is rounded to whole units so small jitter keeps the same id, e.g. semantic "ok"
		// at 10.4, 20, 80, 30 gives "ok@10,20,80,30".
		var key = (semantic, (int)Math.Round(x), (int)Math.Round(y), (int)Math.Round(width), (int)Math.Round(height));
		if (cache.TryGetValue(key, out var id)) return id;
		// The whole cache is dropped at 512 entries; ids stay the same because they are rebuilt
		// from the same key.
		if (cache.Count >= 512) cache.Clear();
		return cache[key] = semantic + "@" + key.Item2 + "," + key.Item3 + "," + key.Item4 + "," + key.Item5;
	}
}
