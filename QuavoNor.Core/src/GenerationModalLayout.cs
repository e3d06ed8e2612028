/*
 * Lays out the generation dialog. The constructor derives a density, a centred window, a header,
 * summary, caption and generate button. It also stores the grid origin and cell size that Artifact
 * reads per index. The fantasy flag switches to wider padding and a two-column, three-row grid
 * instead of six cells in one row.
 */
namespace QuavoNor.DraftBridge;

public sealed class GenerationModalLayout {
    readonly bool fantasyGrid;
    readonly double left, top, cellWidth, cellHeight;
    public double Density { get; }
    public PanelRect Window { get; }
    public PanelRect Title { get; }
    public PanelRect Close { get; }
    public PanelRect Summary { get; }
    public PanelRect Caption { get; }
    public PanelRect Generate { get; }
    public GenerationModalLayout(double width, double height, bool fantasy = false) {
        fantasyGrid = fantasy;
        // Scales to fit a 550 by 650 design, kept between .5 and 1.5; 1100 by 1300 gives 2,
        // clamped to 1.5.
        Density = Math.Clamp(Math.Min(width / 550, height / 650), .5, 1.5);
        var density = Density;
        var margin = 12 * density;
        var windowWidth = width - margin * 2;
        // The window is at least 470 density or 70% of the height, never taller than the height
        // minus both margins, and is then centred vertically.
        var windowHeight = Math.Min(height - margin * 2, Math.Max(470 * density, height * .70));
        var windowX = margin;
        var windowY = (height - windowHeight) / 2;
        Window = new(windowX, windowY, windowWidth, windowHeight);
        var padding = fantasy ? 42 * density : margin;
        Title = new(windowX + padding, windowY + (fantasy ? 28 * density : margin), fantasy ? windowWidth - padding * 2 - 38 * density : windowWidth - margin * 3 - 28 * density, 30 * density);
        Close = new(windowX + windowWidth - padding - 28 * density, windowY + (fantasy ? 28 * density : margin), 28 * density, 28 * density);
        Summary = new(windowX + padding, windowY + (fantasy ? 72 : 55) * density, windowWidth - padding * 2, (fantasy ? 178 : 94) * density);
        Caption = new(windowX + padding, Summary.Bottom + 16 * density, windowWidth - padding * 2, 28 * density);
        Generate = new(windowX + padding, windowY + windowHeight - (fantasy ? 42 * density : margin) - 40 * density, windowWidth - padding * 2, 40 * density);
        left = windowX + padding;
        top = Caption.Bottom + 8 * density;
        cellWidth = (windowWidth - padding * 2) / (fantasy ? 2 : 6);
        // Cells fill the space between the caption and the generate button less 12 density, capped
        // at the larger of 180 density and 160. The fantasy grid instead splits that space into
        // three rows.
        cellHeight = Math.Min(Generate.Y - top - 12 * density, Math.Max(180 * density, 160));
        if (fantasy) cellHeight = (Generate.Y - top - 12 * density) / 3;
    }
    /// <summary>
    /// The fantasy grid fills columns first, so index 4 lands in column 1, row 1. The single row
    /// uses the index only as a column.
    /// </summary>
    public PanelRect Artifact(int index) => new(left + (fantasyGrid ? index / 3 : index) * cellWidth + 2 * Density, top + (fantasyGrid ? index % 3 : 0) * cellHeight, cellWidth - 4 * Density, cellHeight - (fantasyGrid ? 6 * Density : 0));
}
