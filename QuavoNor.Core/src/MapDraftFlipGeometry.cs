/*
 * Narrows a viewport around its centre to width times scale, clamped to .035..1, and shifts
 * full-width content left by the same inset.
 */
namespace QuavoNor.DraftBridge;
public readonly record struct MapDraftFlipGeometry(PanelRect Viewport, PanelRect Content) {
    public static MapDraftFlipGeometry At(double x, double y, double width, double height, double scale) {
        var actual = width * Math.Clamp(scale, .035, 1);
        return new(new(x + (width - actual) / 2, y, actual, height), new(-(width - actual) / 2, 0, width, height));
    }
}
