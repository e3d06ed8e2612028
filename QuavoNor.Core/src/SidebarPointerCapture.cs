/*
 * Works out where the right-docked sidebar sits on screen and decides each frame whether pointer
 * input belongs to the panel.
 */
namespace QuavoNor.DraftBridge;

public readonly record struct SidebarBounds(double X, double Width, double Height) {
	public static SidebarBounds At(int screenWidth, int screenHeight, double fraction, bool fantasy = false) {
		// In fantasy mode the width is 560 at a height of 1080, scaled with height and capped at
		// 94% of screen width; otherwise it is 30%. For 1920×1080 at fraction 0.5: width 576, X =
		// 1632.
		var width = fantasy ? Math.Min(screenWidth * 0.94, 560.0 * screenHeight / 1080.0) : screenWidth * 0.30;
		return new(screenWidth - width * Math.Clamp(fraction, 0.0, 1.0), width, screenHeight);
	}
	public bool Contains(double x, double y) => x >= X && x < X + Width && y >= 0 && y < Height;
}

public sealed class SidebarPointerCapture {
	bool captured, held;
	int releaseFrame = -1;
	public void Reset() { captured = held = false; releaseFrame = -1; }
	/// <summary>
	/// A press that starts inside captures the pointer, so a drag held outside stays blocked. The
	/// frame of release is blocked too, so that release never reaches what lies beneath. A drag
	/// that began outside is not captured when it passes over the panel.
	/// </summary>
	public bool Blocks(bool inside, bool pressed, int frame) {
		if (inside && pressed && !held) captured = true;
		held = pressed;
		if (captured && !pressed) { captured = false; releaseFrame = frame; }
		return inside || captured || releaseFrame == frame;
	}
}
