/*
 * Animates a card flip between integer faces, with Frame as the only entry point. The first call
 * shows its face without animation. Later calls with a new face restart the timer from whichever
 * face is showing.
 */
namespace QuavoNor.DraftBridge;
public readonly record struct MapDraftFlipFrame(int Face, double Width, bool Active);
public sealed class MapDraftCardFlip {
    public const double Duration = .44;
    readonly double duration;
    bool initialized;
    int from;
    int to;
    /// <summary>
    /// Negative infinity makes At report a finished frame until the first face change.
    /// </summary>
    double started = double.NegativeInfinity;
    public MapDraftCardFlip(double duration = Duration) => this.duration = Math.Max(.001, duration);
    MapDraftFlipFrame At(double now) {
        var raw = Math.Clamp((now - started) / duration, 0, 1);
        // The old face shows for the first half and the new one after. Width follows |cos(pi*t)|,
        // e.g. .707 at a quarter, with a floor of .035.
        return new(raw < .5 ? from : to, Math.Max(.035, Math.Abs(Math.Cos(Math.PI * raw))), raw < 1);
    }
    public MapDraftFlipFrame Frame(int face, double now) {
        if (!initialized) { initialized = true; from = to = face; return new(face, 1, false); }
        // Starting from the face shown now lets a change in mid-flip continue without a jump.
        if (face != to) { from = At(now).Face; to = face; started = now; }
        return At(now);
    }
}
