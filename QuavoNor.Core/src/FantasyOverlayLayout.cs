/*
 * Computes screen rectangles for the fantasy draft overlays and decides when a tooltip may show.
 * The static helpers fit tooltips and popups inside a bounding area. The two layout classes fix
 * their child rectangles once, in the constructor. FantasyTooltipDelay keeps timing state that the
 * caller feeds through Observe each frame before reading Alpha.
 */
namespace QuavoNor.DraftBridge;

public static class FantasyOverlayLayout {
    /// <summary>
    /// The size is the desired size, capped to the area minus 6 on each side and never below 1. The
    /// corner sits 12 right of and 16 below the pointer, pulled back inside the area. Example: area
    /// 0,0,400x300, pointer 390,100 and desired 200x80 give X clamped from 402 down to 194, and Y
    /// 116.
    /// </summary>
    public static PanelRect Tooltip(double x, double y, double width, double height, double pointerX, double pointerY, double desiredWidth, double desiredHeight) {
        var w = Math.Min(Math.Max(1, width - 12), Math.Max(1, desiredWidth));
        var h = Math.Min(Math.Max(1, height - 12), Math.Max(1, desiredHeight));
        return new PanelRect(
            Math.Clamp(pointerX + 12, x + 6, Math.Max(x + 6, x + width - w - 6)),
            Math.Clamp(pointerY + 16, y + 6, Math.Max(y + 6, y + height - h - 6)),
            w,
            h);
    }
    public static PanelRect Popup(PanelRect window, PanelRect anchor, int count, double minimumWidth = 220) {
        var width = Math.Min(window.Width - 24, Math.Max(anchor.Width, minimumWidth));
        // Each entry takes 43 units plus 8 of padding, with a minimum of 46, and the whole is
        // capped at 55% of the window height; three entries give 137.
        var height = Math.Min(Math.Max(46, count * 43 + 8), window.Height * .55);
        var y = anchor.Bottom + 3;
        // If the popup would reach within 10 of the window bottom, it opens above the anchor
        // instead, but never higher than 44 below the window top.
        if (y + height > window.Bottom - 10)
            y = Math.Max(window.Y + 44, anchor.Y - height - 3);
        return new PanelRect(Math.Clamp(anchor.X, window.X + 8, window.Right - width - 8), y, width, height);
    }
    /// <summary>
    /// One column per 170 units, so 700 wide gives 4, kept between 1 and 8.
    /// </summary>
    public static int Columns(double width) => Math.Clamp((int)(width / 170), 1, 8);
}
public sealed class FantasyTooltipDelay {
    string key = "";
    double since;
    double last;
    /// <summary>
    /// Alpha stays 0 for .4 seconds after since, then rises linearly to 1 over .1 seconds; with
    /// since 10 and now 10.45 it gives .5.
    /// </summary>
    public double Alpha(double now, bool animated) => animated ? Math.Clamp((now - since - .4) / .1, 0, 1) : 1;
    public void Reset() { key = ""; since = last = 0; }
    /// <summary>
    /// Hiding resets the timer. A change of content, or a gap over .25 seconds between calls,
    /// restarts it. So Observe returns true only after .4 seconds of the same content shown without
    /// a break.
    /// </summary>
    public bool Observe(string content, double now, bool visible) {
        if (!visible) {
            Reset();
            return false;
        }
        if (key != content || now - last > .25) { key = content; since = now; }
        last = now;
        return now - since >= .4;
    }
}
public sealed class FantasyTradingPlayerLayout {
    public PanelRect Card { get; }
    public PanelRect Name { get; }
    public PanelRect Balance { get; }
    public PanelRect Delta { get; }
    public PanelRect BalanceCaption { get; }
    public PanelRect DeltaCaption { get; }
    public PanelRect Ready { get; }
    public PanelRect[] Icons { get; }
    /// <summary>
    /// Index places one of two equal cards side by side, split by an 8-density gap. The children
    /// stack at fixed density-scaled offsets inside the card.
    /// </summary>
    public FantasyTradingPlayerLayout(double width, double height, int index, double density) {
        var gap = 8 * density;
        var cardWidth = (width - gap) / 2;
        var x = index * (cardWidth + gap);
        Card = new PanelRect(x, 0, cardWidth, height);
        Name = new PanelRect(x + 10 * density, 6 * density, cardWidth - 20 * density, 24 * density);
        BalanceCaption = new PanelRect(x + 10 * density, 32 * density, cardWidth - 20 * density, 18 * density);
        Balance = new PanelRect(x + 10 * density, 52 * density, cardWidth - 20 * density, 28 * density);
        DeltaCaption = new PanelRect(x + 10 * density, 82 * density, (cardWidth - 20 * density) * .45, 20 * density);
        Delta = new PanelRect(DeltaCaption.Right, 82 * density, (cardWidth - 20 * density) * .55, 20 * density);
        // The icon side is 46 density but shrinks to the height left below 132 density, never
        // under 1. Each of the three icons is centred in its third of the inner width.
        var side = Math.Max(1, Math.Min(46 * density, height - 132 * density));
        var space = (cardWidth - 20 * density) / 3;
        Icons = Enumerable.Range(0, 3).Select(i => new PanelRect(x + 10 * density + i * space + (space - side) / 2, 106 * density, side, side)).ToArray();
        Ready = new PanelRect(x + 10 * density, height - 25 * density, cardWidth - 20 * density, 20 * density);
    }
}
public sealed class FantasyDraftSections {
    public PanelRect Players { get; }
    public PanelRect Seats { get; }
    public PanelRect Body { get; }
    public PanelRect Status { get; }
    /// <summary>
    /// In setup mode the players area is 144 high and a 40-high seat row follows it. Otherwise
    /// Seats has zero height, so Body starts 20 below Players. Body always ends 66 above the
    /// bottom, just over Status.
    /// </summary>
    public FantasyDraftSections(double width, double height, bool setup) {
        Players = new(26, 76, width - 52, setup ? 144 : 160);
        Seats = new(26, Players.Bottom + 8, width - 52, setup ? 40 : 0);
        Body = new(26, Seats.Bottom + 12, width - 52, height - Seats.Bottom - 78);
        Status = new(50, height - 62, width - 100, 24);
    }
}
