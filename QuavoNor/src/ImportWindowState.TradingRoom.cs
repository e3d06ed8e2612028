/*
 * Draws the list of trading rooms and the live trading room, and folds incoming room payloads into
 * the state that drawing reads. ApplyTradeData stores a payload in tradeData only when the room
 * JSON or role changes. It clears per-room caches when the room code changes and drops selections
 * the current slot no longer offers. DrawTradingRoom rebuilds the phase from tradeData every
 * frame, lays out summary, pool, bid controls, action buttons, log and status line, and sends
 * choices through TradeMutation. RoomButton and RoomMoneyButton disable themselves while
 * TradingCommandBusy, and TradeMoney eases changing amounts per key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace QuavoNor.DraftBridge;

internal sealed partial class ImportWindowState
{
    /// <summary>
    /// Draws one scrollable, row-virtualized room list. own marks the player's own rooms list, the
    /// only one where unfinished rooms open the trade context menu. A left click selects a row by
    /// setting tradeKey and ends any text input.
    /// </summary>
    void DrawTradeRoomList(Rect rect, JsonElement data, ref Vector2 scroll, bool own, float rowHeight)
    {
        var rooms = TradeJson.Items(data);
        var pointer = UiPointer;
        // Right clicks are handled before the scroll view begins, so the row is found from the
        // pointer plus scroll.y. The 18-pixel strip on the right is kept for the vertical
        // scrollbar, so clicks there are ignored.
        if (GUI.enabled && pointer.x < rect.xMax - 18 && rect.Contains(pointer) &&
            Event.current.type == EventType.MouseDown && Event.current.button == 1)
        {
            // Example: rowHeight 20, rect.y 100, scroll.y 45 and pointer.y 130 give (30 + 45) / 20
            // = 3.75, truncated to row 3.
            var index = (int)((pointer.y - rect.y + scroll.y) / rowHeight);
            if (index >= 0 && index < rooms.Length)
            {
                var row = rooms[index];
                if (TradeJson.Str(row, "status") == "completed")
                {
                    // Completed rooms open the map draft context from either list, but the row is
                    // passed only for own rooms and default otherwise.
                    OpenMapDraftContext(TradeJson.Str(row, "room_code"), pointer, own ? row : default);
                    // Marks the event used so later controls this frame don't react to the same
                    // click.
                    Event.current.Use();
                }
                else if (own && !mapDraftTab)
                {
                    // The context menu remembers the row and its point, selects that room and
                    // closes presets and text input so the menu starts clean.
                    tradeContextRoom = row;
                    tradeKey = TradeJson.Str(row, "room_code");
                    tradeContextPoint = pointer;
                    tradePresetsOpen = false;
                    tradeTyping = "";
                    typing = false;
                    Event.current.Use();
                }
            }
        }
        UiPanel(rect, PanelTheme.Panel, PanelTheme.Border);
        var width = rect.width - 18;
        // Content height is at least the visible height, so a short or empty list still fills the
        // panel.
        scroll = UiScroll(rect, scroll, new Rect(0, 0, width, Math.Max(rect.height, rooms.Length * rowHeight)),
            false, true, GUI.skin.horizontalScrollbar, scrollbar, GUI.skin.scrollView);
        // Only visible rows are drawn. first is the top row in view, and last adds the rows that
        // fit plus two for rows cut at either edge, capped at the list length. Example: scroll.y
        // 45, rowHeight 20, height 100 gives first 2 and last min(count, 9).
        var first = Math.Max(0, (int)(scroll.y / rowHeight));
        var last = Math.Min(rooms.Length, first + (int)(rect.height / rowHeight) + 2);
        for (var i = first; i < last; i++)
        {
            var row = rooms[i];
            var code = TradeJson.Str(row, "room_code");
            // Rows sit at content coordinates (i * rowHeight) because they are drawn inside the
            // scroll view.
            var line = new Rect(0, i * rowHeight, width, rowHeight);
            if (code == tradeKey) PanelTheme.Fill(line, PanelTheme.Border);
            // Columns take 20% of the width for the code, 49% for the names and 30% for the
            // status.
            DrawSingleLine(new Rect(4, line.y, width * 0.20f - 4, rowHeight), code, label);
            DrawSingleLine(new Rect(width * 0.20f, line.y, width * 0.49f, rowHeight),
                TradeJson.Str(row, "player1_name") + " vs " + TradeJson.Str(row, "player2_name"), label);
            // The status style is created once, then reset each row to two points under the label
            // font with a floor of 7, so shrinking from a previous row never carries over.
            tradeRoomStatusStyle ??= PanelTheme.Style(11);
            tradeRoomStatusStyle.fontSize = Math.Max(7, label.fontSize - 2);
            var status = TradeJson.Str(row, "status");
            tradeRoomStatusStyle.normal.textColor = PanelTheme.Rgb(status switch
            {
                "waiting" => 0x8A7C4C, "full" => 0xA07030, "bidding" => 0xC05050, "completed" => 0x4A6A4A, _ => 0xA89880
            });
            var statusRect = new Rect(width * 0.70f, line.y, width * 0.30f, rowHeight);
            var statusText = T("trade_room_" + status);
            while (tradeRoomStatusStyle.fontSize > 7 && tradeRoomStatusStyle.CalcSize(new GUIContent(statusText)).x > statusRect.width) tradeRoomStatusStyle.fontSize--;
            DrawSingleLine(statusRect, statusText, tradeRoomStatusStyle);
            // The hit id includes the room code, so each row keeps its own identity.
            if (UiHit(line, GUIContent.none, linkHit, "trade-row:" + code))
            {
                tradeKey = code;
                tradeTyping = "";
                typing = false;
            }
        }
        if (rooms.Length == 0) UiText(new Rect(5, 0, width - 10, rowHeight), new GUIContent(T("trade_rooms_empty")), label);
        UiEndScroll(GUI.enabled);
    }

    /// <summary>
    /// Takes a fresh room payload. Receive time and notices are updated on every call, while the
    /// stored data and selection state change only when the room JSON or role differs from the last
    /// payload.
    /// </summary>
    void ApplyTradeData(JsonElement data)
    {
        // GetRawText throws on an undefined element, so absent parts become an empty string before
        // being joined into a signature.
        static string Raw(JsonElement element) => element.ValueKind == JsonValueKind.Undefined ? "" : element.GetRawText();
        feedbackTradeReceived = Now;
        // Any payload settles a pending resync, so a resync or uncertainty notice is cleared while
        // other notices stay.
        if (tradeNeedsResync || tradeNotice == T("trade_uncertain")) tradeNotice = "";
        tradeNeedsResync = false;
        var code = TradeJson.Str(TradeJson.Get(data, "room"), "room_code");
        // A new room code clears eased amounts so the previous room's values don't animate into
        // this one. It also resets scrolls, the log count and the bid scope, which forces the bid
        // increment back to its minimum.
        if (code != tradeRenderedCode)
        {
            tradeRenderedCode = code;
            tradeMoney.Clear();
            tradePoolScroll = tradeLogScroll = new Vector2();
            tradeLogCount = 0;
            tradeBidScope = "";
        }
        // The signature is the raw room JSON plus the role, or empty when there is no room object.
        // An identical payload therefore leaves tradeData and the selection untouched.
        var signature = TradeJson.Get(data, "room").ValueKind == JsonValueKind.Object
            ? TradeJson.Get(data, "room").GetRawText() + TradeJson.Str(data, "myRole") : "";
        var changedRoom = signature != tradeStateSignature;
        if (changedRoom)
        {
            tradeStateSignature = signature;
            tradeData = data;
            var bid = TradeJson.Get(TradeJson.Get(data, "room"), "bid_state");
            var slots = TradeJson.Items(TradeJson.Get(bid, "slots"));
            var index = TradeJson.Num(bid, "currentSlotIndex");
            // An index outside the slots list yields the default element, as in DrawTradingRoom.
            var slot = index >= 0 && index < slots.Length ? slots[index] : default;
            var phase = TradingPhases.Build(data, tradeAssets);
            // The pool signature joins index, slot status, raw factions, hero pairs and every
            // offered choice value. Any difference stamps tradePoolChanged with the current time.
            var options = $"{index}:{TradeJson.Str(slot, "status")}:{Raw(TradeJson.Get(slot, "factions"))}{Raw(TradeJson.Get(slot, "heroPairs"))}" +
                string.Join(";", phase.Choices.Select(c => c.Value));
            if (options != tradePoolSignature) { tradePoolSignature = options; tradePoolChanged = Now; }
            // The selection scope is only index and status, so selections survive refreshes of the
            // same slot stage but clear when either changes, e.g. "2:banning" to any other status.
            var scope = index + ":" + TradeJson.Str(slot, "status");
            if (scope != tradeSelectionScope) { tradeSelected.Clear(); tradePoolScroll = new(); tradeSelectionScope = scope; }
            // Within the same scope, values that are no longer offered are still dropped, so a
            // confirm never sends a choice that has gone from the pool.
            tradeSelected.RemoveWhere(value => !phase.Choices.Any(c => c.Value == value));
        }
    }

    /// <summary>
    /// Eases a displayed amount toward target per key. The tuple holds start value, target and
    /// start time. The first call for a key snaps to the target. Otherwise a cubic ease-out runs
    /// over 0.22 seconds. Example: 100 to 200 after 0.11 s gives progress 0.5, factor 1 − 0.5³ =
    /// 0.875, shown 187.5.
    /// </summary>
    double TradeAnimated(string key, double target)
    {
        if (!tradeMoney.TryGetValue(key, out var state))
        {
            tradeMoney[key] = (target, target, Now);
            return target;
        }
        var progress = Math.Clamp((Now - state.StartedAt) / 0.22d, 0d, 1d);
        var eased = state.From + (state.Target - state.From) * (1d - Math.Pow(1d - progress, 3));
        // The restart is stored only when the target changes, and it begins from the current eased
        // value, so a change mid-animation continues smoothly instead of jumping.
        if (state.Target != target) tradeMoney[key] = (eased, target, Now);
        return eased;
    }

    /// <summary>
    /// Draws a whole amount followed by a gold icon. An empty key draws the value directly. In the
    /// fantasy workspace keyed values go through FeedbackNumber, scoped by room code; elsewhere
    /// they go through TradeAnimated.
    /// </summary>
    void TradeMoney(Rect rect, double value, string key = "", bool signed = false, bool right = false)
    {
        var amount = (long)Math.Round(FantasyWorkspace && key.Length > 0 ? FeedbackNumber("trade:" + tradeCode + ":" + key, value) :
            key.Length > 0 ? TradeAnimated(key, value) : value);
        // The "+#;-#;0" format puts a plus on positive values and shows zero bare, e.g. 5 becomes
        // "+5", −5 becomes "-5" and 0 becomes "0".
        var text = signed ? amount.ToString("+#;-#;0", System.Globalization.CultureInfo.InvariantCulture)
            : amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // label is shared, so its size and color are saved here and restored at the end.
        var size = label.fontSize;
        // Fantasy unsigned amounts use 26 × density, capped at 84% of the rect height with a floor
        // of 9. Other amounts keep the label size, capped at 72% of the height with a floor of 7.
        label.fontSize = FantasyWorkspace && !signed ? Math.Max(9, Math.Min((int)(26 * fantasyTheme.Density), (int)(rect.height * 0.84f))) : Math.Max(7, Math.Min(size, (int)(rect.height * 0.72f)));
        var old = label.normal.textColor;
        // Colors in order of precedence: disabled is muted, a signed negative is the error color,
        // a signed positive is green, and everything else, including a signed zero, is gold.
        label.normal.textColor = !GUI.enabled ? PanelTheme.Muted : signed && amount < 0 ? (FantasyWorkspace ? FantasyTheme.Error : new Color(0.85f, 0.30f, 0.30f)) :
            signed && amount > 0 ? PanelTheme.CurrentGreen : FantasyWorkspace ? FantasyTheme.Gold : PanelTheme.Gold;
        // A nonzero feedbackNumericDelta, read after FeedbackNumber has run, tints keyed fantasy
        // amounts as success or error in place of gold.
        if (FantasyWorkspace && !signed && key.Length > 0 && feedbackNumericDelta != 0d)
            label.normal.textColor = feedbackNumericDelta > 0d ? FantasyTheme.Success : FantasyTheme.Error;
        // The icon is 18 pixels at 1080 screen height, scaled with the screen and capped at 85% of
        // the rect height. Text width is limited to the space beside it, so text and icon are
        // centered or right-aligned as one unit.
        var icon = Math.Min(rect.height * 0.85f, 18f * (Screen.height / 1080f));
        var textWidth = Math.Min(Math.Max(0, rect.width - icon - 3f), label.CalcSize(new GUIContent(text)).x);
        var x = right ? rect.xMax - textWidth - icon - 3f : rect.x + (rect.width - textWidth - icon - 3f) / 2;
        UiText(new Rect(x, rect.y, textWidth, rect.height), new GUIContent(text), label);
        DrawTradeImages(new Rect(x + textWidth + 3f, rect.y + (rect.height - icon) / 2, icon, icon), "gold", "gold");
        label.normal.textColor = old;
        label.fontSize = size;
    }

    /// <summary>
    /// Draws a fitted button and restores the font size and GUI.enabled afterwards. Outside the
    /// fantasy workspace the font first shrinks to 9 to keep one line. If the text is still too
    /// wide it wraps to two lines and shrinks to 7 until it fits the height minus 3. Fantasy
    /// buttons only wrap.
    /// </summary>
    bool RoomButton(Rect rect, string text, bool enabled = true, bool primary = false)
    {
        var oldEnabled = GUI.enabled;
        GUI.enabled = oldEnabled && enabled && !TradingCommandBusy;
        var oldSize = button.fontSize;
        var value = text;
        while (!FantasyWorkspace && button.fontSize > 9 && button.CalcSize(new GUIContent(text)).x > rect.width - 10) button.fontSize--;
        if (button.CalcSize(new GUIContent(text)).x > rect.width - 10)
        {
            value = TextFit.TwoLines(text, Math.Max(1f, rect.width - 10), MeasureButtonText);
            while (!FantasyWorkspace && button.fontSize > 7 && button.CalcHeight(new GUIContent(value), rect.width - 10) > rect.height - 3) button.fontSize--;
        }
        var result = Click(rect, value, button, primary);
        button.fontSize = oldSize;
        GUI.enabled = oldEnabled;
        // Any click ends text input, so typing never outlives a room action.
        if (result)
        {
            tradeTyping = "";
            typing = false;
        }
        return result;
    }

    /// <summary>
    /// Sends the first choice, in phase order, whose value is selected. The action and field name
    /// come from the choice, and the button stays disabled until something is selected.
    /// </summary>
    void ConfirmTradeChoice(Rect rect, TradingPhase phase)
    {
        var choice = phase.Choices.FirstOrDefault(c => tradeSelected.Contains(c.Value));
        if (RoomButton(rect, T("trade_confirm"), choice != null, true) && choice != null)
            TradeMutation("/action", new Dictionary<string, object?>
            {
                ["action"] = choice.Action, [choice.Field] = choice.Value,
                ["slotIndex"] = phase.Index
            });
    }

    /// <summary>
    /// Draws an empty button and overlays the text and a gold icon centered on it. The text is not
    /// fitted, unlike RoomButton.
    /// </summary>
    bool RoomMoneyButton(Rect rect, string text, bool enabled)
    {
        var oldEnabled = GUI.enabled;
        GUI.enabled = oldEnabled && enabled && !TradingCommandBusy;
        var result = Click(rect, "", button);
        var icon = Math.Min(rect.height * 0.7f, 16f * (Screen.height / 1080f));
        var textWidth = label.CalcSize(new GUIContent(text)).x;
        var x = rect.x + (rect.width - textWidth - icon - 2f) / 2;
        UiText(new Rect(x, rect.y, textWidth, rect.height), new GUIContent(text), label);
        DrawTradeImages(new Rect(x + textWidth + 2f, rect.y + (rect.height - icon) / 2, icon, icon), "gold", "gold");
        GUI.enabled = oldEnabled;
        return result;
    }

    void DrawTradingRoom(Rect area)
    {
        // Layout rects are in layout units and pass through Sc before drawing.
        var layout = WorkspaceTradeLayout(area.width, area.height);
        var density = (float)layout.Density;
        Rect Sc(PanelRect rect) => new(area.x + (float)rect.X, area.y + (float)rect.Y, (float)rect.Width, (float)rect.Height);
        var room = TradeJson.Get(tradeData, "room");
        var role = TradeJson.Str(tradeData, "myRole");
        var bid = TradeJson.Get(room, "bid_state");
        var settings = TradeJson.Get(room, "settings");
        var status = TradeJson.Str(room, "status");
        var slots = TradeJson.Items(TradeJson.Get(bid, "slots"));
        var index = TradeJson.Num(bid, "currentSlotIndex");
        var slot = index >= 0 && index < slots.Length ? slots[index] : default;
        var phase = TradingPhases.Build(tradeData, tradeAssets);
        var type = TradeJson.Str(slot, "type");
        var bidStatus = TradeJson.Str(slot, "status");
        // Hover help is rebuilt each frame, so only a control hovered now supplies it.
        tradeHover = "";
        FeedbackTrading(phase);
        tradeSmallStyle ??= PanelTheme.Style(10);
        tradeSmallStyle.fontSize = FantasyWorkspace ? Math.Max(9, (int)(14 * density)) : Math.Max(7, label.fontSize - 3);
        // The fantasy workspace sizes the shared styles from the layout density and stores that
        // density for other fantasy drawing.
        if (FantasyWorkspace)
        {
            label.fontSize = button.fontSize = Math.Max(10, (int)(17 * density));
            heading.fontSize = Math.Max(11, (int)(20 * density));
            workspaceDensity = density;
            fantasyTheme.Density = density;
        }
        // A workspace diagnostic scope keyed by the phase group is opened only when the typography
        // asks for it, and is disposed when the method returns.
        using var diagnosticVisit = FantasyWorkspace && room.ValueKind == JsonValueKind.Object && fantasyTheme.Typography.NeedsWorkspaceDiagnostic(
            "trading:" + (status == "bidding" ? "bidding" : status == "completed" ? "completed" : "waiting"))
            ? fantasyTheme.Typography.WorkspaceDiagnostic(
                "trading:" + (status == "bidding" ? "bidding" : status == "completed" ? "completed" : "waiting"),
                ("body", label), ("heading", heading), ("secondary", tradeSmallStyle), ("button", button))
            : null;
        DrawTradeLink(Sc(layout.Link));
        DrawSingleLine(Sc(layout.Name), FantasyWorkspace
            ? (Now < feedbackCopyUntil && feedbackCopyKey == "trade:" + tradeCode ? T("feedback_copied") : tradeCode)
            : tradeCode + " · " + TradeJson.Str(room, "player1_name") + " vs " + TradeJson.Str(room, "player2_name"), heading);
        // Back clears the room state and reloads the list, then returns so nothing below draws
        // from the cleared data.
        if (RoomButton(Sc(layout.Back), T(FantasyWorkspace ? "fantasy_back_list" : "trade_back")))
        {
            tradeCode = "";
            tradeData = default;
            tradeStateSignature = "";
            tradeNotice = "";
            tradeSelected.Clear();
            LoadTradeList();
            return;
        }
        // Until a room object arrives, the fantasy view shows only the notice or a loading state.
        if (FantasyWorkspace && room.ValueKind != JsonValueKind.Object)
        {
            FantasyEmptyState(Sc(layout.Summary), tradeNotice.Length > 0 ? tradeNotice : T("loading"), FantasyRoomTone.Empty);
            return;
        }
        if (FantasyWorkspace)
        {
            var copyRect = Sc(layout.Name);
            if (copyRect.Contains(UiPointer))
                tradeHover = T("fantasy_copy_room");
            // Clicking the room name copies the code, and FeedbackCopied makes the title show the
            // copied text briefly.
            if (UiHit(Sc(layout.Name), GUIContent.none, linkHit, ""))
            {
                GUIUtility.systemCopyBuffer = tradeCode;
                FeedbackCopied("trade:" + tradeCode);
                tradeNotice = T("fantasy_room_copied");
            }
        }
        DrawTradeSummary(Sc(layout.Summary), layout, room, bid, slot, status);
        var phaseText = status == "bidding" ? T("trade_phase_" + type) + " · " + T("trade_status_" + bidStatus) :
            status == "completed" ? T("trade_completed") : T("trade_room_" + status);
        DrawSingleLine(Sc(layout.Phase), phaseText, label);
        if (status == "bidding" && role.Length > 0)
        {
            // Skip stays enabled until a skip vote matches this role for the slot's type. If the
            // type doesn't parse as TradeSlot, no vote counts as this player's. The label shows
            // votes out of 2.
            var canSkip = !TradeJson.Items(TradeJson.Get(slot, "skipVotes")).Any(v => v.ValueKind == JsonValueKind.String &&
                Enum.TryParse<TradeSlot>(TradeJson.Str(slot, "type"), out var tradeType) && TradeParticipantRoles.Contains(role, v.GetString()!, tradeType));
            var skipRect = Sc(layout.Skip);
            if (RoomButton(skipRect, T("trade_skip") + " " + TradeJson.Items(TradeJson.Get(slot, "skipVotes")).Length + "/2", canSkip))
                TradeMutation("/action", new { action = "skip_slot", slotIndex = index });
            if (Hover(skipRect))
                tradeHover = T("trade_skip_help");
        }
        DrawRoomPool(Sc(layout.Pool), phase, slot, room, status, role, density);
        var info = Sc(layout.Info);
        var adjust = Sc(layout.Adjust);
        var actions = Sc(layout.Actions);
        var gap = 5 * density;
        Rect Uc(Rect r, bool second) => new(r.x + (second ? (r.width + gap) / 2 : 0), r.y, (r.width - gap) / 2, r.height);
        if (status == "bidding")
        {
            // The role must be non-empty, so a viewer without a role never matches a missing
            // bidder.
            var isBidder = TradeJson.Str(slot, "currentBidder") == role && role.Length > 0;
            if (bidStatus == "bidding" || bidStatus == "choosing")
            {
                DrawSingleLine(new Rect(info.x, info.y, info.width * 0.28f, info.height), T("trade_bid"), tradeSmallStyle);
                TradeMoney(new Rect(info.x + info.width * 0.28f, info.y, info.width * 0.22f, info.height), TradeJson.Num(slot, "currentBid"), "bid:" + index);
                if (bidStatus == "bidding" && isBidder)
                {
                    // The step is at least 1. The first bid of a slot, with no bid and no previous
                    // raiser, allows an increment of 0. Later bids need at least one step.
                    var step = Math.Max(1, TradeJson.Num(settings, "bidStep"));
                    var firstQualifying = TradeJson.Num(slot, "currentBid") == 0 &&
                        TradeJson.Get(slot, "lastRaiser").ValueKind != JsonValueKind.String;
                    var min = firstQualifying ? 0 : step;
                    // The increment resets to its minimum whenever the slot index or type changes,
                    // and it never drops below that minimum.
                    if (tradeBidScope != index + ":" + type) { tradeBidScope = index + ":" + type; tradeIncrement = min; }
                    tradeIncrement = Math.Max(min, tradeIncrement);
                    var other = role == "player1" ? "player2" : "player1";
                    var totals = TradeJson.Get(bid, "totals");
                    // Available gold is the limit plus the opponent's total minus this player's
                    // total. Example: limit 100, opponent 30, own 50 gives 80. With a current bid
                    // of 10 and an increment of 5, 65 remains.
                    var available = (long)TradeJson.Num(settings, "totalLimit") + (long)TradeJson.Num(totals, other) - TradeJson.Num(totals, role);
                    var remaining = available - TradeJson.Num(slot, "currentBid") - tradeIncrement;
                    DrawSingleLine(new Rect(info.x + info.width * 0.52f, info.y, info.width * 0.28f, info.height), T("trade_after"), tradeSmallStyle);
                    TradeMoney(new Rect(info.x + info.width * 0.8f, info.y, info.width * 0.2f, info.height), remaining);
                    // Widths 16/16/36/16/16% give offsets 0, 0.16, 0.32, 0.68 and 0.84, centering
                    // the offer between the minus and plus buttons.
                    var buttons = new[] { 0.16f, 0.16f, 0.36f, 0.16f, 0.16f };
                    var offsets = new[] { 0f, buttons[0], buttons[0] + buttons[1], 1 - buttons[4] - buttons[3], 1 - buttons[4] };
                    Rect Step(int i) => new(adjust.x + adjust.width * offsets[i], adjust.y, adjust.width * buttons[i], adjust.height);
                    // An increment is allowed only if it meets the minimum and the resulting bid
                    // stays within the available gold, so adjust buttons that would overshoot are
                    // disabled.
                    bool CanOffer(long increment) => increment >= min && available - TradeJson.Num(slot, "currentBid") - increment >= 0;
                    if (RoomMoneyButton(Step(0), "−" + (step * 5L), CanOffer(tradeIncrement - step * 5L))) tradeIncrement -= step * 5;
                    if (RoomMoneyButton(Step(1), "−" + step, CanOffer((long)tradeIncrement - step))) tradeIncrement -= step;
                    TradeMoney(Step(2), (long)TradeJson.Num(slot, "currentBid") + tradeIncrement);
                    if (RoomMoneyButton(Step(3), "+" + step, CanOffer((long)tradeIncrement + step))) tradeIncrement += step;
                    if (RoomMoneyButton(Step(4), "+" + (step * 5L), CanOffer(tradeIncrement + step * 5L))) tradeIncrement += step * 5;
                    var pass = Uc(actions, false);
                    if (RoomButton(pass, T("trade_pass"))) TradeMutation("/action", new { action = "pass", slotIndex = index });
                    var raise = Uc(actions, true);
                    if (RoomButton(raise, T("trade_raise"), CanOffer(tradeIncrement), true))
                    {
                        // The increment is captured before being reset to one step, so the request
                        // carries the chosen amount and the next bid starts from a step.
                        var increment = tradeIncrement;
                        tradeIncrement = step;
                        TradeMutation("/action", new { action = "raise", amount = increment, slotIndex = index });
                    }
                }
                else
                {
                    DrawSingleLine(adjust, bidStatus == "choosing" ? T("trade_choose_item") : T("trade_wait"), label);
                    if (bidStatus == "choosing" && phase.Choices.Length > 0) ConfirmTradeChoice(actions, phase);
                }
            }
            else
            {
                // Outside bidding and choosing, the info line shows the multi-select count, a
                // choose prompt or a wait message.
                DrawSingleLine(info, phase.Multi > 0 ? T("trade_select_count") + " " + tradeSelected.Count + "/" + phase.Multi :
                    phase.Choices.Length > 0 ? T("trade_choose_item") : T("trade_wait"), label);
                var refresh = phase.Commands.FirstOrDefault(c => c.Key == "trade_refresh");
                if (refresh != null)
                {
                    // A refresh command shows remaining free refreshes, or the price once none are
                    // free.
                    if (phase.Free > 0)
                        DrawSingleLine(adjust, T("trade_free") + " " + phase.Free, label);
                    else
                    {
                        DrawSingleLine(new Rect(adjust.x, adjust.y, adjust.width * 0.6f, adjust.height), T("trade_refresh_price"), tradeSmallStyle);
                        TradeMoney(new Rect(adjust.x + adjust.width * 0.6f, adjust.y, adjust.width * 0.4f, adjust.height), phase.Price);
                    }
                }
                if (phase.Multi > 0 && phase.Choices.Length > 0)
                {
                    // Multi-select confirm is enabled only at exactly phase.Multi selections and
                    // sends all selected values under the first choice's action and field.
                    if (RoomButton(actions, T("trade_confirm"), tradeSelected.Count == phase.Multi, true))
                    {
                        var choice = phase.Choices[0];
                        TradeMutation("/action", new Dictionary<string, object?> { ["action"] = choice.Action, [choice.Field] = tradeSelected.ToArray(), ["slotIndex"] = index });
                    }
                }
                else if (phase.Choices.Length > 0)
                {
                    // With a refresh command, refresh takes the left half and confirm the right
                    // half; without one, confirm fills the whole actions area.
                    if (refresh != null && RoomButton(Uc(actions, false), T(refresh.Key)))
                        TradeMutation("/action", refresh.Body);
                    ConfirmTradeChoice(refresh == null ? actions : Uc(actions, true), phase);
                }
                else
                {
                    // With no choices, the remaining commands become buttons. Raise and pass are
                    // excluded because they are bid controls. A single command fills the area;
                    // otherwise the first goes left and the rest right.
                    var commands = phase.Commands.Where(c => c.Key != "trade_raise" && c.Key != "trade_pass").ToArray();
                    for (var n = 0; n < commands.Length; n++)
                    {
                        var command = commands[n];
                        var at = commands.Length == 1 ? actions : Uc(actions, n > 0);
                        var primary = command.Key is "trade_confirm" or "trade_accept" or "trade_done";
                        if (RoomButton(at, T(command.Key), true, primary)) TradeMutation("/action", command.Body);
                    }
                }
            }
        }
        else if (status is "waiting" or "full")
        {
            DrawSingleLine(info, T("trade_readiness") + " " + (TradeJson.Yes(room, "player1_ready") ? "✓" : "—") + " / " + (TradeJson.Yes(room, "player2_ready") ? "✓" : "—"), label);
            if (role.Length > 0)
            {
                // A participant readies up. A viewer without a role can join only a waiting room,
                // and only after entering a non-blank nick.
                if (RoomButton(actions, T("trade_ready"))) TradeMutation("/ready", new { });
            }
            else if (status == "waiting" && RoomButton(actions, T("trade_join"), tradeNick.Trim().Length > 0, true))
                CreateTrade(true);
        }
        else if (status == "completed")
            DrawApplyRoomButton(actions, tradeCode, false);
        DrawSingleLine(Sc(layout.LogCaption), T("trade_log"), tradeSmallStyle);
        DrawTradeLog(Sc(layout.Log), bid, room, density);
        // The status line prefers offline, then busy, then a notice, then hover help outside the
        // fantasy workspace. An empty result falls back to FeedbackNotice.
        var text = !PluginEndpoint.Available ? T("trade_offline") :
            TradingCommandBusy ? T("loading") :
            tradeNotice.Length > 0 ? tradeNotice : FantasyWorkspace ? "" : tradeHover;
        DrawTradeStatus(Sc(layout.Status), text.Length == 0 ? FeedbackNotice() : text);
        if (FantasyWorkspace && tradeHover.Length > 0) fantasyHint = tradeHover;
        // typing is recomputed from tradeTyping last, so any control that cleared tradeTyping this
        // frame also ends text input.
        typing = tradeTyping.Length > 0;
    }

    /// <summary>
    /// Before bidding, readiness is each participant's ready flag. During bidding, a participant
    /// counts as done when any slot sub-state has its role-prefixed flag set. Banning checks
    /// BansDone, other statuses check PickDone; for example player1 while banning reads
    /// "player1BansDone".
    /// </summary>
    void DrawTradeSummary(Rect rect, TradingRoomLayout layout, JsonElement room, JsonElement state, JsonElement slot, string status)
    {
        var participants = TradingParticipants.Build(tradeData, tradeAssets);
        var ready = participants.Select(p => status is "waiting" or "full" ? p.Ready :
            TradeJson.Yes(TradeJson.Get(slot, "randomState"), p.Role + "Done") ||
            TradeJson.Yes(TradeJson.Get(slot, "heroesDraft"), p.Role + (TradeJson.Str(slot, "status") == "banning" ? "BansDone" : "PickDone")) ||
            TradeJson.Yes(TradeJson.Get(slot, "draftFactionHeroState"), p.Role + (TradeJson.Str(slot, "status") == "banning" ? "BansDone" : "PickDone")) ||
            TradeJson.Yes(TradeJson.Get(slot, "refreshState"), p.Role + "Accepted")).ToArray();
        DrawParticipantsSummary(rect, (float)layout.Density, participants, ready, "room:");
    }
}
