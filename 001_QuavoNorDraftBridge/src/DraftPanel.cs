namespace QuavoNor.DraftBridge;

public readonly record struct PanelRect(double X, double Y, double Width, double Height)
{ public double Bottom => Y + Height; public double Right => X + Width; public bool Contains(double x, double y) => x >= X && x < Right && y >= Y && y < Bottom; }

public sealed class ImporterPanelLayout
{
    public double Density { get; }
    public double ContentWidth { get; }
    public double ScrollbarSpace { get; }
    public double RowHeight => 28 * Density;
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
    public double TableContentWidth => ContentWidth - ScrollbarSpace;
    public PanelRect Dropdown(bool settings, int count)
    {
        var button = settings ? SettingsButton : BaseButton;
        return new(button.X, button.Bottom, button.Width,
            Math.Min(Math.Min(210 * Density, count * 36 * Density + 4), Apply.Y - button.Bottom - 8 * Density));
    }
    public ImporterPanelLayout(double width, double height, double scrollbarWidth = 16)
    {
        Density = height / 1080.0;
        ScrollbarSpace = scrollbarWidth + 2;
        const double margin = 12;
        var half = (width - margin * 2 - 10) / 2;
        ContentWidth = width - margin * 2;
        Logo = new(margin, 8 * Density, 76.8 * Density, 76.8 * Density);
        var textX = Logo.Right + 10;
        const double rightMargin = 12;
        double textWidth = Math.Max(20, width - textX - 86);
        Title = new(textX, 8 * Density, textWidth, 24 * Density);
        Update = new(textX, 34.4 * Density, width - textX - rightMargin, 24 * Density);
        Startup = new(textX, 60.8 * Density, width - textX - rightMargin, 24 * Density);
        Account = new(margin, 92 * Density, ContentWidth, 44 * Density);
        Tab = new(margin, 148 * Density, ContentWidth, 34 * Density);
        BaseCaption = new(margin, 194 * Density, half, 30 * Density);
        SettingsCaption = new(margin + half + 10, 194 * Density, half, 30 * Density);
        BaseButton = new(margin, 230 * Density, half, 40 * Density);
        SettingsButton = new(margin + half + 10, 230 * Density, half, 40 * Density);
        SearchCaption = new(margin, 282 * Density, ContentWidth, 18 * Density);
        SearchField = new(margin, 304 * Density, ContentWidth - 46, 34 * Density);
        SearchButton = new(width - margin - 38, 304 * Density, 38, 34 * Density);
        TableHeader = new(margin, 350 * Density, ContentWidth, 32 * Density);
        Results = new(margin, 382 * Density, ContentWidth, 115 * Density);
        Description = new(margin, Results.Bottom + 8 * Density, ContentWidth, 135 * Density);
        Advertisement = new(0, height * 0.67, width, height * 0.33);
        var footerY = Advertisement.Y - 60 * Density;
        Status = new(margin, footerY, half, 48 * Density);
        Apply = new(margin + half + 10, footerY, half, 48 * Density);
    }
    public PanelRect Contact(int index)
    {
        if (index is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(index));
        var density = Density;
        var width = (ContentWidth - 10) / 2;
        var height = (Advertisement.Height - 36 * density) / 2;
        var left = 12 + (index % 2) * (width + 10);
        return new(left, Advertisement.Y + 12 * density + index / 2 * (height + 12 * density), width, height);
    }
    public (double name, double description, double file) Columns => (TableContentWidth * 0.17, TableContentWidth * 0.35, TableContentWidth * 0.48);
}
