namespace QuavoNor.DraftBridge;

public sealed class GenerationModalLayout
{
    public double Density { get; }
    public PanelRect Window { get; }
    public PanelRect Title { get; }
    public PanelRect Close { get; }
    public PanelRect Summary { get; }
    public PanelRect Caption { get; }
    public PanelRect Generate { get; }
    public PanelRect Artifact(int index)
    {
        return new(left + index * cellWidth + 2 * Density, top, cellWidth - 4 * Density, cellHeight);
    }
    public GenerationModalLayout(double width, double height)
    {
        Density = Math.Clamp(Math.Min(width / 550.0, height / 650.0), 0.5, 1.5);
        var rr = Density;
        var inset = 12 * rr;
        var windowWidth = width - inset * 2;
        var windowHeight = Math.Min(height - inset * 2, Math.Max(470 * rr, height * 0.7));
        var windowX = inset;
        var windowY = (height - windowHeight) / 2;
        Window = new(windowX, windowY, windowWidth, windowHeight);
        Title = new(windowX + inset, windowY + inset, windowWidth - inset * 3 - 28 * rr, 30 * rr);
        Close = new(windowX + windowWidth - inset - 28 * rr, windowY + inset, 28 * rr, 28 * rr);
        Summary = new(windowX + inset, windowY + 55 * rr, windowWidth - inset * 2, 94 * rr);
        Caption = new(windowX + inset, Summary.Bottom + 16 * rr, windowWidth - inset * 2, 28 * rr);
        Generate = new(windowX + inset, windowY + windowHeight - inset - 40 * rr, windowWidth - inset * 2, 40 * rr);
        left = windowX + inset;
        top = Caption.Bottom + 8 * rr;
        const int columns = 6;
        cellWidth = (windowWidth - inset * 2) / columns;
        cellHeight = Math.Min(Generate.Y - top - 12 * rr, Math.Max(180 * rr, 160));
    }
    private readonly double left, top, cellWidth, cellHeight;
}
