/*
 * Client code for map drafts: it parses invitations, asks the server for generated templates and
 * checks them, works out the setup stage, filters room lists, drops repeated snapshots, and
 * computes the layouts of the draft screens and cards. MapDraftClient sends every request through
 * TradingClient under the /api/map-draft/ prefix. The room filter reuses ParseInvitation, so a
 * pasted link searches by its room code. The layout types are pure functions of the size they are
 * given. MapDraftOwnedLayout reshapes a MapDraftPlayLayout, and MapDraftCardLayout.RowHeight uses
 * the same sums as the play layout's panel heights. Only MapDraftSnapshotGate keeps state between
 * calls.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuavoNor.DraftBridge;

public sealed record MapDraftInvitation(string Code, string Invite);

public sealed class MapDraftClient(HttpClient http)
{
    private readonly TradingClient client = new(http);

    /// <summary>
    /// Adds the map-draft prefix to the suffix and passes the body, token, cancellation and
    /// optional access value on unchanged, so Generate and any other map-draft request share one
    /// path.
    /// With neutralFlip set, a flip action goes through MapDraftNeutralFlip.Send from the room's
    /// current state, each step with a new requestId and the latest revision.
    /// </summary>
    public async Task<JsonElement> Call(string suffix, object body, string token,
        CancellationToken ct, string? access = null, bool neutralFlip = false)
    {
        var action = neutralFlip ? TradeJson.Get(JsonSerializer.SerializeToElement(body), "action") : default;
        if (TradeJson.Str(action, "type") != "flip") return await client.Call("/api/map-draft/" + suffix, body, token, ct, access);
        var initial = await client.Call("/api/map-draft/" + suffix[..suffix.LastIndexOf('/')], null, token, ct, access);
        return await MapDraftNeutralFlip.Send(initial, action, true, (data, step) => client.Call("/api/map-draft/" + suffix,
            new { requestId = Guid.NewGuid(), revision = TradeJson.Num(data, "revision"), action = step }, token, ct, access), ct);
    }

    /// <summary>
    /// Accepts two forms and throws FormatException("invalid_invite") for anything else. A bare
    /// six-digit hex code is upper-cased and returned with an empty invite. Otherwise the input
    /// must be an absolute link with no user info, either https on the default port 443 on one of the
    /// two allowed hosts, or on the plug-in's own site (PluginEndpoint.OnSite), where the panel's
    /// copied invite points. Its path must be /map-draft/ plus a six-digit hex code, and its fragment must
    /// carry a 48-character lowercase hex invite.
    /// </summary>
    public static MapDraftInvitation ParseInvitation(string input)
    {
        input = input.Trim();
        // Input is trimmed first, so a code with pasted spaces still matches. The code's case is
        // ignored here and normalised to upper case.
        if (Regex.IsMatch(input, "^[A-Fa-f0-9]{6}$")) return new(input.ToUpperInvariant(), "");
        if (!Uri.TryCreate(input, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0 || (uri.Scheme != "https" ||
            uri.Port != 443 || uri.Host is not ("draft-host.example" or "draft-mirror.example")) &&
            !PluginEndpoint.OnSite(uri, "quavonor.example", "quavonor-alt.example")) throw new FormatException("invalid_invite");
        var match = Regex.Match(uri.AbsolutePath, "^/map-draft/([A-Fa-f0-9]{6})/?$");
        // The fragment is split on '&' and only the first "invite=" entry counts; [7..] drops the
        // seven characters of "invite=". A missing entry gives an empty string, which then fails
        // the 48-hex check.
        var invite = uri.Fragment.TrimStart('#').Split('&').FirstOrDefault(x => x.StartsWith("invite=",
            StringComparison.Ordinal))?[7..] ?? "";
        if (!match.Success || !Regex.IsMatch(invite, "^[a-f0-9]{48}$"))
            throw new FormatException("invalid_invite");
        return new(match.Groups[1].Value.ToUpperInvariant(), invite);
    }

    /// <summary>
    /// Checks the answer in order: the checksum first, then the embedded marker, then the settings.
    /// A damaged payload therefore fails as template_checksum_mismatch before any parsing. The
    /// default preset 0 means the template must carry no tournament settings.
    /// </summary>
    public async Task<DownloadedTemplate> Generate(string code, string baseId, string token,
        CancellationToken ct, int settingsPreset = 0, bool tempoCompensation = true)
    {
        var response = await Call("rooms/" + DraftFormat.RoomCode(code) + "/generate",
            new { baseTemplate = baseId, settingsPreset, tempoCompensation }, token, ct);
        var template = TradeJson.Str(response, "template");
        // Hashes the UTF-8 bytes of the template text with SHA-256 and compares the hex result
        // with the server's templateSha256, ignoring case, because Convert.ToHexString gives upper
        // case.
        if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(template)))
            .Equals(TradeJson.Str(response, "templateSha256"), StringComparison.OrdinalIgnoreCase))
            throw new IOException("template_checksum_mismatch");
        var marker = TemplateDocument.ReadInfo(template) ?? throw new FormatException("invalid_template_marker");
        using var json = JsonDocument.Parse(template);
        // The template must carry the quavoNor marker, and its room code, base id and file name
        // must match this request and response. This keeps a template generated for another room
        // or base from being accepted.
        if (TradeJson.Str(TradeJson.Get(json.RootElement, "quavoNor"), "marker")
            != "quavonor.mapdraft" || marker.Draft.RoomCode != code ||
            marker.BaseId != baseId || marker.FileName != TradeJson.Str(response, "fileName"))
            throw new FormatException("wrong_template");
        var settings = TournamentSettings.FromTemplate(template);
        // With a nonzero preset the parsed settings must exist and have that PresetId; a null from
        // FromTemplate makes the comparison unequal and throws. With preset 0 any settings at all
        // are rejected.
        if (settingsPreset != 0 ? settings?.PresetId != settingsPreset : settings is not null)
            throw new FormatException("wrong_template_settings");
        return new(marker.Draft, template);
    }
}

public static class MapDraftDefaults
{
    public const int TimerSeconds = 40;

    /// <summary>
    /// Returns the Id of the first preset whose trimmed Russian or English name matches the
    /// tournament lobby preset, ignoring case. If none matches it returns 0, which Generate treats
    /// as "no settings".
    /// </summary>
    public static int LobbyPreset(IEnumerable<SettingsChoice> presets) => presets.FirstOrDefault(p =>
        string.Equals(p.Name.Trim(), "Турнирный Jebus Cross", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(p.NameEn.Trim(), "Tournament Jebus Cross", StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
}

public static class MapDraftGuidance
{
    /// <summary>
    /// Checks run in priority order. A room that is not in "setup" or does not have exactly two
    /// slots gives None. Any missing colour or faction gives RequiredFields, whatever the seating.
    /// Only then do occupied seats decide: 0 gives Seats, 1 gives Invite, 2 gives Ready.
    /// </summary>
    public static MapDraftSetupStage Stage(JsonElement data)
    {
        var seats = TradeJson.Items(TradeJson.Get(data, "slots"));
        if (TradeJson.Str(data, "status") != "setup" || seats.Length != 2)
            return MapDraftSetupStage.None;
        if (seats.Any(s => MissingColor(data, s) || TradeJson.Str(s, "factionSid").Length == 0))
            return MapDraftSetupStage.RequiredFields;
        // A seat counts as taken when it has a member id or is marked solo.
        var roster = seats.Count(s => TradeJson.Str(s, "memberId").Length > 0 || TradeJson.Yes(s, "solo"));
        return roster switch { 0 => MapDraftSetupStage.Seats, 1 => MapDraftSetupStage.Invite, _ => MapDraftSetupStage.Ready };
    }

    /// <summary>
    /// Besides checking that this slot is red or blue, it requires exactly two distinct colours
    /// across all slots. So if both seats pick red, each slot reports a missing colour.
    /// </summary>
    public static bool MissingColor(JsonElement data, JsonElement slot)
    {
        var color = TradeJson.Str(slot, "color");
        return color is not ("red" or "blue") ||
            TradeJson.Items(TradeJson.Get(data, "slots")).Select(s => TradeJson.Str(s, "color")).Distinct().Count() != 2;
    }
}

public static class MapDraftRoomList
{
    /// <summary>
    /// Merges own and lobby rooms and keeps one entry per room code, ignoring case. The kept entry
    /// is the one with the greatest updatedAt by ordinal string order. The list is sorted newest
    /// first, then filtered by code or player name.
    /// </summary>
    public static JsonElement[] Filter(JsonElement own, JsonElement lobby, string query)
    {
        query = query.Trim();
        // A query that parses as an invitation is replaced by its room code, so pasting a full
        // link finds the room. Any other text is searched as typed.
        try { query = MapDraftClient.ParseInvitation(query).Code; }
        catch (FormatException) { }
        return TradeJson.Items(TradeJson.Get(own, "rooms")).Concat(TradeJson.Items(TradeJson.Get(lobby, "rooms")))
            .GroupBy(r => TradeJson.Str(r, "roomCode"), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(r => TradeJson.Str(r, "updatedAt"), StringComparer.Ordinal).First())
            .OrderByDescending(r => TradeJson.Str(r, "updatedAt"), StringComparer.Ordinal)
            .Where(r => query.Length == 0 || TradeJson.Str(r, "roomCode").Contains(query, StringComparison.OrdinalIgnoreCase) ||
                TradeJson.Items(TradeJson.Get(r, "names")).Any(n => TradeJson.Str(n).Contains(query, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }
}

public static class MapDraftHandGrid
{
    /// <summary>
    /// Clamps the requested capacity to 1..5 columns; Rows applies the same clamp, so zero or
    /// negative capacities still divide safely.
    /// </summary>
    public static int Columns(int capacity) => Math.Clamp(capacity, 1, 5);
    public static int Rows(int count, int columns) => (Math.Max(0, count) + Columns(columns) - 1) / Columns(columns);

    /// <summary>
    /// Spreads count items evenly over the rows that Rows gives, and the first count % rows rows
    /// get one extra item. For example, 7 items with 5 columns make 2 rows of 4 and 3, so row 1
    /// starts at 1*3+1 = 4. The row is clamped to 0..rows, so row == rows returns count.
    /// </summary>
    public static int RowStart(int count, int columns, int row)
    {
        var rows = Rows(count, columns);
        if (rows == 0) return 0;
        row = Math.Clamp(row, 0, rows);
        return row * (count / rows) + Math.Min(row, count % rows);
    }

    /// <summary>
    /// Maps an index to its row, column and the width of that row, using the same even split as
    /// RowStart. Example: count 7, columns 5 gives rows 2, large 3, largeRows 1, largeSlots 4.
    /// Index 5 is past the large slots, so row = 1 + (5-4)/3 = 1, column 5-4 = 1, and the row has 3
    /// columns.
    /// </summary>
    public static (int Row, int Column, int Visible) Locate(int count, int columns, int index)
    {
        if (index < 0 || index >= count) throw new ArgumentOutOfRangeException(nameof(index));
        var rows = Rows(count, columns);
        var large = count / rows;
        var largeRows = count % rows;
        var largeSlots = (large + 1) * largeRows;
        var row = index < largeSlots ? index / (large + 1) : largeRows + (index - largeSlots) / large;
        return (row, index - RowStart(count, columns, row), large + (row < largeRows ? 1 : 0));
    }
}

public readonly struct MapDraftOwnedLayout
{
    public PanelRect Hand { get; }
    public PanelRect Caption { get; }
    public PanelRect Picks { get; }

    /// <summary>
    /// Shrinks the picks panel to expansion times its height and gives the freed space to the hand,
    /// pushing the caption and picks down by the same amount, so the total height stays the same.
    /// Example: picks height 186 and expansion 0.25 give an offset of 139.5 and a picks height of
    /// 46.5. Expansion 1 reproduces the source.
    /// </summary>
    public MapDraftOwnedLayout(MapDraftPlayLayout source, double expansion)
    {
        expansion = Math.Clamp(expansion, 0, 1);
        var offset = source.Picks.Height * (1 - expansion);
        Hand = new(source.Hand.X, source.Hand.Y, source.Hand.Width, source.Hand.Height + offset);
        Caption = new(source.Caption.X, source.Caption.Y + offset, source.Caption.Width, source.Caption.Height);
        Picks = new(source.Picks.X, source.Picks.Y + offset, source.Picks.Width, source.Picks.Height * expansion);
    }
}

public sealed class MapDraftModalLayout
{
    public PanelRect ContentWindow { get; } = new(0, 0, 1100, 760);
    public PanelRect Window { get; }
    public double Scale { get; }
    public PanelRect Close { get; } = new(1058, 10, 30, 30);
    public PanelRect Minimize { get; } = new(1020, 10, 30, 30);
    public PanelRect Title { get; } = new(16, 10, 994, 30);

    /// <summary>
    /// Chooses the content size: 760x1100 for the fantasy layout when the screen is taller than
    /// wide, 1100x900 for fantasy otherwise, and 1100x760 by default. The fantasy branch moves the
    /// title-bar controls to fit its width. The content is then scaled uniformly to fit inside a
    /// margin and centred.
    /// </summary>
    public MapDraftModalLayout(double width, double height, bool fantasy = false)
    {
        var contentWidth = fantasy && width < height ? 760d : 1100;
        var contentHeight = fantasy ? width < height ? 1100d : 900 : 760;
        if (fantasy)
        {
            ContentWindow = new(0, 0, contentWidth, contentHeight);
            Close = new(contentWidth - 74, 28, 30, 30);
            Minimize = new(contentWidth - 112, 28, 30, 30);
            Title = new(50, 28, contentWidth - 182, 30);
        }
        // The margin is 4% of the shorter side, at most 24. The scale is capped at 1.5. Example:
        // 1920x1080 default gives min(1872/1100, 1032/760) ≈ 1.358, a window about 1494 wide at x
        // ≈ 213.
        var margin = Math.Min(24d, Math.Min(width, height) * .04d);
        Scale = Math.Min(1.5, Math.Min((width - margin * 2) / contentWidth, (height - margin * 2) / contentHeight));
        Window = new((width - contentWidth * Scale) / 2,
            (height - contentHeight * Scale) / 2, contentWidth * Scale, contentHeight * Scale);
    }
}

public sealed class MapDraftSeatLayout
{
    public PanelRect[] Names { get; }
    public PanelRect[] Actions { get; }
    public PanelRect Swap { get; }

    /// <summary>
    /// Lays two equal cards side by side with the swap button centred between them. Example: width
    /// 500 gives swap 40, gap 10 and cards 220 wide. The right card starts at 280 and the swap at
    /// 230, leaving 10 on each side. Without names the actions take the full height.
    /// </summary>
    public MapDraftSeatLayout(double width, double height, bool names = true)
    {
        var swap = Math.Min(42d, width * .08);
        var gap = Math.Min(12d, width * .02);
        var card = (width - swap - gap * 2) / 2;
        var nameHeight = names ? Math.Min(24d, height * .4) : 0;
        var top = names ? nameHeight + 4 : 0;
        var actionHeight = height - top;
        Names = [new(0, 0, card, nameHeight), new(card + swap + gap * 2, 0, card, nameHeight)];
        Actions = [new(0, top, card, actionHeight), new(card + swap + gap * 2, top, card, actionHeight)];
        Swap = new(card + gap, top, swap, actionHeight);
    }
}

public sealed class MapDraftSettingsLayout
{
    public PanelRect Dust { get; }
    public PanelRect Choices { get; }
    public PanelRect Timer { get; }
    public PanelRect TimerToggle { get; }
    public PanelRect Deck { get; }
    public PanelRect HideResult { get; }
    public PanelRect Reset { get; }

    /// <summary>
    /// The fantasy branch centres a row at most 920 wide. It takes five 12-pixel paddings and the
    /// 34-pixel reset button off that width and shares the rest in proportions that add up to 1.
    /// The timer toggle overlays the left 26 pixels of the timer. The default branch places
    /// controls on a twelfth-of-width grid, with the hide-result field stretching to 45 pixels
    /// short of the right edge.
    /// </summary>
    public MapDraftSettingsLayout(double width, bool fantasy = false)
    {
        var column = width / 12;
        if (fantasy)
        {
            var actionWindow = Math.Min(width, 920d);
            var padding = 12d;
            var left = (width - actionWindow) / 2;
            var content = actionWindow - padding * 5 - 34;
            var dustWidth = content * .15;
            var choicesWidth = content * .14;
            var timerWidth = content * .18;
            var resultWidth = content * .19;
            var deckWidth = content * .34;
            Dust = new(left, 30, dustWidth, 34);
            Choices = new(Dust.Right + padding, 30, choicesWidth, 34);
            Timer = new(Choices.Right + padding, 30, timerWidth, 34);
            TimerToggle = new(Timer.X, 30, 26, 34);
            HideResult = new(Timer.Right + padding, 30, resultWidth, 34);
            Deck = new(HideResult.Right + padding, 30, deckWidth, 34);
            Reset = new(Deck.Right + padding, 30, 34, 34);
            return;
        }
        Dust = new(0, 24, 1.5 * column, 28);
        Choices = new(1.8 * column, 24, 1.2 * column, 28);
        Timer = new(3.2 * column, 24, 1.5 * column, 28);
        TimerToggle = new(Timer.X, 0, Timer.Width, 21);
        Deck = new(5 * column, 24, 2.5 * column, 28);
        HideResult = new(7.8 * column, 24, width - 7.8 * column - 45, 28);
        Reset = new(width - 29, 24, 29, 28);
    }
}

public sealed class MapDraftLandingLayout
{
    public PanelRect JoinCaption { get; }
    public PanelRect RoomQuery { get; }
    public PanelRect RoomSearch { get; }
    public PanelRect Rooms { get; }
    public PanelRect JoinHelp { get; }
    public PanelRect CreateCaption { get; }
    public PanelRect NickLabel { get; }
    public PanelRect Nick { get; }
    public PanelRect BidCaption { get; }
    public PanelRect BidQuery { get; }
    public PanelRect BidSearch { get; }
    public PanelRect BidRooms { get; }
    public PanelRect Help { get; }
    public PanelRect Trades { get; }
    public PanelRect Create { get; }
    public PanelRect Alternative { get; }
    public PanelRect Status { get; }
    public double RowHeight { get; }

    /// <summary>
    /// Stacks the landing controls top to bottom with a running y. Every size scales with
    /// height/540, and Status takes whatever height remains, never negative.
    /// </summary>
    public MapDraftLandingLayout(double width, double height)
    {
        var scale = height / 540;
        var gap = 5 * scale;
        var button = 30 * scale;
        double y = 0;
        RowHeight = 24 * scale;
        var query = width * .48;
        var search = 26 * scale;
        JoinCaption = new(0, y, query, 26 * scale);
        RoomQuery = new(query + gap, y, width - query - search - gap * 2, 26 * scale);
        RoomSearch = new(width - search, y, search, 26 * scale);
        y += 26 * scale + gap;
        Rooms = new(0, y, width, 150 * scale);
        y = Rooms.Bottom + gap;
        JoinHelp = new(0, y, width, 22 * scale);
        y = JoinHelp.Bottom + gap;
        CreateCaption = new(0, y, width, 28 * scale);
        y = CreateCaption.Bottom + gap;
        // The nickname label is at least 52 (or 85*scale when larger) but never more than 30% of
        // the width, so narrow screens keep room for the input.
        var label = Math.Min(width * .3, Math.Max(52, 85 * scale));
        NickLabel = new(0, y, label, button);
        Nick = new(label + gap, y, width - label - gap, button);
        y += button + gap;
        var bidQuery = width * .36;
        BidCaption = new(0, y, bidQuery, 26 * scale);
        BidQuery = new(bidQuery + gap, y, width - bidQuery - search - gap * 2, 26 * scale);
        BidSearch = new(width - search, y, search, 26 * scale);
        y += 26 * scale + gap;
        BidRooms = new(0, y, width, 93 * scale);
        y = BidRooms.Bottom + gap;
        Help = new(0, y, width, 22 * scale);
        y = Help.Bottom + gap;
        Create = new(0, y, (width - gap) / 2, button);
        Alternative = new(Create.Right + gap, y, (width - gap) / 2, button);
        y += button + gap;
        Trades = new(0, y, width, 18 * scale);
        y = Trades.Bottom + gap;
        Status = new(0, y, width, Math.Max(0, height - y));
    }
}

public static class MapDraftCardGrid
{
    /// <summary>
    /// Returns the left offset that centres the row holding index. Example: width 600, 8 cards, 6
    /// columns, index 7: the row starts at 6 and holds 2 cards of 100, giving an offset of
    /// (600-200)/2 = 200. Full rows get 0.
    /// </summary>
    public static double RowOffset(double width, int count, int index, int columns = 6)
    {
        var row = index / columns * columns;
        var inRow = Math.Min(columns, count - row);
        return (width - inRow * (width / columns)) / 2;
    }
}

public sealed class MapDraftSnapshotGate
{
    private string room = ""; private string member = "";
    public int Revision { get; private set; } = -1;
    public void Reset() { room = ""; member = ""; Revision = -1; }

    /// <summary>
    /// Accepts any snapshot for a different room and adopts its actor and revision. In the same
    /// room it rejects older revisions, and it rejects a repeat of the current revision from the
    /// same actor. The same revision from another actor passes. Reset sets Revision back to -1 so
    /// the next snapshot is accepted.
    /// </summary>
    public bool Accept(string code, int revision, string actor)
    {
        if (room == code && (revision < Revision || (revision == Revision && member == actor))) return false;
        room = code; member = actor; Revision = revision;
        return true;
    }
}

public sealed class MapDraftPlayLayout
{
    public const double SelectionSpace = 28;

    public PanelRect Hand { get; }
    public PanelRect Caption { get; }
    public PanelRect Picks { get; }
    public PanelRect Confirm { get; }
    public PanelRect Finish { get; }
    public double CardHeight { get; }

    /// <summary>
    /// The fantasy branch gives cards half the height left after 300 of fixed chrome, clamped to
    /// 48..180. When clamped at 180, the unused height is split equally into both panels as spread.
    /// Example: height 800 gives card 180 and spread 70.
    /// </summary>
    public MapDraftPlayLayout(double width, double height, bool fantasy = false)
    {
        if (fantasy)
        {
            CardHeight = Math.Clamp((height - 300) / 2, 48, 180);
            var spread = Math.Max(0, (height - 300 - CardHeight * 2) / 2);
            Hand = new(0, 64, width, CardHeight + 74 + spread);
            Caption = new(0, Hand.Bottom + 8, width, 22);
            Picks = new(0, Caption.Bottom, width, CardHeight + 44 + spread);
            Confirm = new(0, height - 80, width, 40);
            Finish = new(0, height - 32, width, 32);
            return;
        }
        var buttonHeight = Math.Clamp(height * .09, 20, 32);
        // Subtracts the fixed chrome and both buttons, then halves the result between the two card
        // rows. Example: height 600 gives buttons of 32 and (600-328)/2 = 164.5, capped to 150.
        // The hand panel heights match MapDraftCardLayout.RowHeight for one row.
        CardHeight = Math.Min(fantasy ? 220 : 150, Math.Max(8, (height - 64 - 24 - 22 - 25 - 2 * buttonHeight - 16 - 56) / 2));
        Hand = new(0, 64, width, CardHeight + 24 + 8 + SelectionSpace);
        Caption = new(0, Hand.Bottom + 5, width, 22);
        Picks = new(0, Caption.Bottom, width, CardHeight + 8 + SelectionSpace);
        Confirm = new(0, height - 2 * buttonHeight - 5, width, buttonHeight);
        Finish = new(0, height - buttonHeight, width, buttonHeight);
    }
}

public static class MapDraftCardVisual
{
    /// <summary>
    /// Buckets cost in steps of five; zero or negative costs fall in the first bucket and anything
    /// above 45 in the last. For example, cost 12 picks the silver background.
    /// </summary>
    public static string Background(int cost) => "card_rarity_" + (cost switch
    {
        <= 5 => "green", <= 10 => "gold", <= 15 => "silver", <= 20 => "bronze", <= 25 => "gray",
        <= 30 => "blue", <= 35 => "red", <= 40 => "purple", <= 45 => "cyan", _ => "legendary",
    });

    /// <summary>
    /// Only the exact costs listed get their own colour; any other value takes the default arm.
    /// </summary>
    public static uint CostColor(int cost) => cost switch
    {
        10 => 0x656565u, 15 => 0x559565u, 20 => 0xD6B64Fu, 25 => 0xC66565u, 30 => 0xC2CBD4u,
        35 => 0xC58C53u, 40 => 0x9F75CEu, 50 => 0x65D9EDu, _ => 0x93989Eu,
    };
}

public sealed class MapDraftCardLayout
{
    public PanelRect Card { get; }
    public PanelRect Selection { get; }
    public PanelRect Caption { get; }
    public PanelRect Flip { get; }

    /// <summary>
    /// A row is the card plus 8 of padding, plus 24 for the flip strip above hand cards, plus
    /// SelectionSpace-sized room for hand or sale selection. A hand with cardHeight 150 gives 210.
    /// </summary>
    public static double RowHeight(double cardHeight, bool hand, bool sale = false)
        => cardHeight + 8 + (hand ? 24 : 0) + (hand || sale ? MapDraftPlayLayout.SelectionSpace : 0);

    public MapDraftCardLayout(double width, int count, int index, double cardHeight, bool hand,
        bool sale = false, int columns = 6, bool fantasy = false, bool browse = false)
    {
        // Passes the work to FantasyCardTileLayout. The sixth argument is true for sale or for a
        // hand outside browse mode; the eighth is true only for a hand outside browse mode.
        if (fantasy)
        {
            var tile = new FantasyCardTileLayout(width, count, index, cardHeight, hand,
                sale || (hand && !browse), columns, hand && !browse);
            Card = tile.Card; Selection = tile.Selection; Caption = tile.Caption; Flip = tile.Flip;
            return;
        }
        var slot = width / columns;
        // Each full row moves down by RowHeight, and the first row starts 10 down for hand or sale
        // and 4 otherwise. The x position adds the centring offset so a short last row sits in the
        // middle.
        var top = index / columns * RowHeight(cardHeight, hand, sale) + (hand || sale ? 10 : 4);
        var x = MapDraftCardGrid.RowOffset(width, count, index, columns) + index % columns * slot;
        Card = new(x + (hand || sale ? 10 : 4), top + (hand ? 24 : 0),
            slot - (hand || sale ? 20 : 8), cardHeight);
        // For hand or sale the selection frame extends 6 around the card and 24 below it. This
        // covers the caption, which ends 20 below the card.
        Selection = hand || sale ? new(Card.X - 6, Card.Y - 6, Card.Width + 12, Card.Height + 30) : Card;
        Caption = new(Card.X, Card.Bottom + 2, Card.Width, 18);
        Flip = new(Card.X, top, Card.Width, 18);
    }
}

public static class MapDraftCardEconomy
{
    /// <summary>
    /// Integer division drops the cost to whole tens before halving, so 27 resells for 10 and
    /// anything under 10 for 0.
    /// </summary>
    public static int Resale(int cost) => cost / 10 * 5;
}
