namespace QuavoNor.DraftBridge;

public sealed class TradingRoomLayout
{
    public double Density { get; }
    public PanelRect Link { get; }
    public PanelRect Name { get; }
    public PanelRect Back { get; }
    public PanelRect Summary { get; }
    public PanelRect Phase { get; }
    public PanelRect Skip { get; }
    public PanelRect Pool { get; }
    public PanelRect Info { get; }
    public PanelRect Adjust { get; }
    public PanelRect Actions { get; }
    public PanelRect LogCaption { get; }
    public PanelRect Log { get; }
    public PanelRect Status { get; }

    public TradingRoomLayout(double width, double height)
    {
        var density = height / 540d;
        Density = density;
        var gap = 4d * density;
        var y = 0d;
        Link = new(0, y, width, 18 * density);
        y = Link.Bottom + gap;

        var buttonHeight = Math.Max(24, 28 * density);
        Name = new(0, y, width * 0.75 - gap, buttonHeight);
        Back = new(width * 0.75, y, width * 0.25, buttonHeight);
        y += buttonHeight + gap;
        Summary = new(0, y, width, 82 * density);
        y = Summary.Bottom + gap;
        var skipWidth = Math.Min(width * 0.46, Math.Max(94, 112 * density));
        var phaseHeight = Math.Max(22, 24 * density);
        Phase = new(0, y, width - skipWidth - gap, phaseHeight);
        Skip = new(width - skipWidth, y, skipWidth, phaseHeight);
        y += phaseHeight + gap;
        var poolBottom = height - 168 * density - 6 * gap;
        Pool = new(0, y, width, Math.Max(30 * density, poolBottom - y));
        y = Pool.Bottom + gap;
        Info = new(0, y, width, 26 * density);
        y = Info.Bottom + gap;
        Adjust = new(0, y, width, 26 * density);
        y = Adjust.Bottom + gap;
        Actions = new(0, y, width, 26 * density);
        y = Actions.Bottom + gap;
        LogCaption = new(0, y, width, 14 * density);
        y = LogCaption.Bottom;
        Log = new(0, y, width, 54 * density);
        y = Log.Bottom + gap;
        Status = new(0, y, width, Math.Max(0, height - y));
    }
}
