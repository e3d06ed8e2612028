/*
 * Eases a panel value from 0 (closed) to 1 (open) with a cubic ease-out over Duration seconds,
 * using times supplied by the caller.
 */
namespace QuavoNor.DraftBridge;

public sealed class SidebarMotion {
	double start;
	double from, target;
	public double Duration { get; set; } = 0.28;
	public bool IsOpen => target > 0.0;
	public double Value(double now) {
		// The floor avoids division by zero, so a zero Duration jumps straight to the target.
		var progress = Math.Clamp((now - start) / Math.Max(0.000001, Duration), 0.0, 1.0);
		// At progress 0.5 this gives 1 - 0.5³ = 0.875.
		var eased = 1.0 - Math.Pow(1.0 - progress, 3.0);
		return from + (target - from) * eased;
	}
	public void Reset(bool open, double now) { from = target = open == true ? 1 : 0; start = now; }
	/// <summary>
	/// Starting from the current value lets a reversal in mid-motion continue without a jump.
	/// </summary>
	public void SetOpen(bool open, double now) { from = Value(now); target = open == true ? 1 : 0; start = now; }
}
