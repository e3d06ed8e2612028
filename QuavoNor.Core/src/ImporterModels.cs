/*
 * Defines the rectangle type shared by all layouts, plus the importer panel layout. The
 * constructor stacks bands from the top, scaling heights and vertical offsets by height over 1080.
 * Horizontal margins and gaps stay unscaled, and the bottom third is kept for the advertisement.
 * Dropdown and Contact derive further rectangles from these stored bands.
 */
using System.Text.Json.Serialization;

namespace QuavoNor.DraftBridge;

public readonly record struct PanelRect(double X, double Y, double Width, double Height) {
    public double Bottom => Y + Height;
    public double Right => X + Width;
    /// <summary>
    /// The right and bottom edges are excluded, so two rectangles sharing an edge never both
    /// contain a point.
    /// </summary>
    public bool Contains(double x, double y) => x >= X && x < Right && y >= Y && y < Bottom;
}

public sealed class ImporterPanelLayout {
    public double Density { get; }
    public double ContentWidth { get; }
    public double ScrollbarSpace { get; }
    public PanelRect Logo { get; }
    public PanelRect Title { get; }
    public PanelRect Update { get; }
    public PanelRect Startup { get; }
    public PanelRect Account { get; }
    public PanelRect Tab { get; }
    public PanelRect BaseCaption { get; }
    public PanelRect SettingsCaption { get; }
    public PanelRect BaseButton { get; }
    public PanelRect SettingsButton { get; }
    public PanelRect SearchCaption { get; }
    public PanelRect SearchField { get; }
    public PanelRect SearchButton { get; }
    public PanelRect TableHeader { get; }
    public PanelRect Results { get; }
    public PanelRect Description { get; }
    public PanelRect Apply { get; }
    public PanelRect Status { get; }
    public PanelRect Advertisement { get; }
    public double RowHeight => 28 * Density;
    public double TableContentWidth => ContentWidth - ScrollbarSpace;
    /// <summary>
    /// The three fractions sum to 1 and split the table width left after the scrollbar allowance.
    /// </summary>
    public (double RoomIdWidth, double DateWidth, double NameWidth) Columns =>
        (TableContentWidth * .17, TableContentWidth * .35, TableContentWidth * .48);

    public ImporterPanelLayout(double width, double height, double scrollbarWidth = 16) {
        // Density is not clamped, so a 540-high panel halves every vertical size.
        Density = height / 1080;
        ScrollbarSpace = scrollbarWidth + 2;
        var density = Density;
        var margin = 12.0;
        var gap = 10.0;
        var halfWidth = (width - 2 * margin - gap) / 2;
        ContentWidth = width - 2 * margin;
        Logo = new PanelRect(margin, 8 * density, 64 * 1.2 * density, 64 * 1.2 * density);
        var textLeft = Logo.Right + 10;
        // The title leaves 86 units free on its right but is at least 20 wide.
        Title = new PanelRect(textLeft, 8 * density, Math.Max(20, width - textLeft - 86), 24 * density);
        Update = new PanelRect(textLeft, 8 * density + 26.4 * density, width - textLeft - margin, 24 * density);
        Startup = new PanelRect(textLeft, 8 * density + 52.8 * density, width - textLeft - margin, 24 * density);
        Account = new PanelRect(margin, 8 * density + 84 * density, ContentWidth, 44 * density);
        Tab = new PanelRect(margin, 8 * density + 140 * density, ContentWidth, 34 * density);
        BaseCaption = new PanelRect(margin, 8 * density + 186 * density, halfWidth, 30 * density);
        SettingsCaption = new PanelRect(margin + halfWidth + gap, 8 * density + 186 * density, halfWidth, 30 * density);
        BaseButton = new PanelRect(margin, 8 * density + 222 * density, halfWidth, 40 * density);
        SettingsButton = new PanelRect(margin + halfWidth + gap, 8 * density + 222 * density, halfWidth, 40 * density);
        SearchCaption = new PanelRect(margin, 8 * density + 274 * density, ContentWidth, 18 * density);
        SearchField = new PanelRect(margin, 8 * density + 296 * density, ContentWidth - 46, 34 * density);
        // The search field and its 38-wide button share one row with 8 units between them.
        SearchButton = new PanelRect(width - margin - 38, 8 * density + 296 * density, 38, 34 * density);
        TableHeader = new PanelRect(margin, 8 * density + 342 * density, ContentWidth, 32 * density);
        Results = new PanelRect(margin, 8 * density + 374 * density, ContentWidth, 115 * density);
        Description = new PanelRect(margin, Results.Bottom + 8 * density, ContentWidth, 135 * density);
        Advertisement = new PanelRect(0, height * .67, width, height * .33);
        // Status and Apply sit side by side, 60 density above the advertisement band, whatever the
        // height of the bands above.
        var buttonY = Advertisement.Y - 60 * density;
        Status = new PanelRect(margin, buttonY, halfWidth, 48 * density);
        Apply = new PanelRect(margin + halfWidth + gap, buttonY, halfWidth, 48 * density);
    }
    /// <summary>
    /// The dropdown hangs under the chosen button at its width. Its height is 36 density per entry
    /// plus 4, capped at 210 density and at the room above Apply minus 8 density.
    /// </summary>
    public PanelRect Dropdown(bool settings, int count) {
        var anchor = settings ? SettingsButton : BaseButton;
        return new PanelRect(anchor.X, anchor.Bottom, anchor.Width, Math.Min(Math.Min(210 * Density, count * 36 * Density + 4), Apply.Y - anchor.Bottom - 8 * Density));
    }
    /// <summary>
    /// Only indexes 0 to 3 are valid. They form a two-by-two grid filled row by row, so index 2
    /// starts the second row.
    /// </summary>
    public PanelRect Contact(int index) {
        if (index is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(index));
        var density = Density;
        var cellWidth = (ContentWidth - 10) / 2;
        // 36 density covers the top, middle and bottom gaps of 12 each. At 1080 high the band is
        // 356.4 tall, giving cells 160.2 high.
        var cellHeight = (Advertisement.Height - 36 * density) / 2;
        return new PanelRect(12 + index % 2 * (cellWidth + 10), Advertisement.Y + 12 * density + index / 2 * (cellHeight + 12 * density), cellWidth, cellHeight);
    }
}
