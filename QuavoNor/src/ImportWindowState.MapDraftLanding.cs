/*
 * Draws the map-draft screens of the overlay with Unity IMGUI: a landing page for searching and
 * joining rooms and looking up bid results, a context menu for a room, and the animated draft
 * modal, plus helpers for cards, localized text, pulsing highlights and slot icons. All of these
 * share the class's fields (queries, selections, scroll offsets, pending work objects, shared
 * GUIStyles) and run on every GUI event, so each method puts back any GUI.enabled, style or matrix
 * change it makes. Landing actions go to OpenMapDraft, JoinMapDraft, SearchMapDraftBids and
 * OpenTrading. The modal closes through CloseMapDraftModal, which either starts a slide-out
 * animation that DrawMapDraftModal finishes or clears the state at once.
 */
using System;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace QuavoNor.DraftBridge;

internal sealed partial class ImportWindowState
{
    void DrawMapDraftLanding(Rect area)
    {
        // The layout holds rects relative to the landing area; the local Y helper projects each
        // one into area before drawing.
        var L = new MapDraftLandingLayout(area.width, area.height);
        // The flag is set before loading, so the texture is tried once per instance and a throwing
        // load is not retried every frame.
        if (!mapDraftDustAttempted) { mapDraftDustAttempted = true; try { mapDraftDust = LoadTexture("map-draft-dust.png"); } catch { } }
        // While mapDraftWork is pending, every control on the landing page is disabled; en keeps
        // the caller's state for the last line.
        bool en = GUI.enabled; GUI.enabled = en && mapDraftWork == null;
        tradeCaptionStyle ??= PanelTheme.Style(11, true);
        // The caption font follows the row height with a floor of 7; for example, a caption 30
        // high gives size 15.
        tradeCaptionStyle.fontSize = Math.Max(7, (int)(L.JoinCaption.Height * .5));
        Rect Y(PanelRect r) => area.Project(r);
        DrawSingleLine(Y(L.JoinCaption), T("map_draft_join_title"), tradeCaptionStyle);
        // Enter is read before the text field is drawn and counts only while the room query field
        // has focus.
        bool enter = tradeTyping == "map_room_query" && Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
        string oldQuery = mapDraftRoomQuery;
        mapDraftRoomQuery = TradeLobbyInput(Y(L.RoomQuery), "map_room_query", mapDraftRoomQuery, 500, T("hint"));
        // Any edit to the query resets the scroll, so the newly filtered list starts at its first
        // row.
        if (oldQuery != mapDraftRoomQuery) mapDraftAllScroll = default;
        // The button has no label because the magnifier is painted over it on the next line; Enter
        // in the field searches too.
        if (Click(Y(L.RoomSearch), "", button) || enter) SearchMapDraftRoomsFromInput();
        PanelTheme.Magnifier(Y(L.RoomSearch), PanelTheme.Gold);
        // The history is filtered by the query again on every event, and the scroll offset is
        // passed by ref so the list writes it back.
        DrawMapDraftHistory(Y(L.Rooms), (float)L.RowHeight, MapDraftRoomList.Filter(mapDraftHistory, mapDraftLobby, mapDraftRoomQuery), ref mapDraftAllScroll);
        GUIStyle helpStyle = mapDraftHelp ??= PanelTheme.Style(12);
        // The help font is clamped between 7 and one below the label size, and otherwise takes 65%
        // of the help row height.
        helpStyle.fontSize = Math.Max(7, Math.Min(label.fontSize - 1, (int)(L.JoinHelp.Height * .65)));
        DrawSingleLine(Y(L.JoinHelp), T("map_draft_join_hint"), helpStyle);
        // The caption style is shared with the join caption, so its alignment is centred only for
        // this one line and then restored.
        TextAnchor alignment = tradeCaptionStyle.alignment; tradeCaptionStyle.alignment = TextAnchor.MiddleCenter;
        DrawSingleLine(Y(L.CreateCaption), T("map_draft_create_title"), tradeCaptionStyle); tradeCaptionStyle.alignment = alignment;
        DrawSingleLine(Y(L.NickLabel), T("trade_nick"), label);
        tradeNick = TradeLobbyInput(Y(L.Nick), "map_nick", tradeNick, 50, "");
        DrawSingleLine(Y(L.BidCaption), T("map_draft_bid_results"), tradeCaptionStyle);
        bool enterBid = tradeTyping == "map_bid_query" && Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
        mapDraftBidQuery = TradeLobbyInput(Y(L.BidQuery), "map_bid_query", mapDraftBidQuery, 200, T("hint"));
        // enabled now holds the state set above; bid search is further disabled while a search is
        // running or the query is blank.
        bool enabled = GUI.enabled; GUI.enabled = enabled && mapDraftBidSearch == null && mapDraftBidQuery.Trim().Length > 0;
        if (Click(Y(L.BidSearch), "", button) || enterBid) SearchMapDraftBids();
        PanelTheme.Magnifier(Y(L.BidSearch), PanelTheme.Gold);
        GUI.enabled = enabled;
        DrawMapDraftBidResults(Y(L.BidRooms), (float)L.RowHeight);
        DrawSingleLine(Y(L.Help), T("map_draft_landing_hint"), helpStyle);
        Rect tradesRect = Y(L.Trades); string trades = T("map_draft_to_trades");
        // The link reuses the help style in gold and gets a 1 px underline as wide as the text,
        // capped at the rect width.
        Color link = helpStyle.normal.textColor; helpStyle.normal.textColor = PanelTheme.Gold;
        float tradesWidth = Math.Min(tradesRect.width, helpStyle.CalcSize(new GUIContent(trades)).x);
        UiText(tradesRect, new GUIContent(trades), helpStyle);
        PanelTheme.Fill(new(tradesRect.center.x - tradesWidth / 2f, tradesRect.yMax - 1, tradesWidth, 1), PanelTheme.Gold);
        helpStyle.normal.textColor = link;
        // Switching to trading sets tradeNextList to MinValue so the trade list is due at once,
        // and drops text focus before OpenTrading.
        if (UiHit(tradesRect, GUIContent.none, linkHit, "", FantasyCue.Action))
        { mapDraftTab = false; tradingTab = true; tradeNextList = DateTime.MinValue; typing = false; tradeTyping = ""; OpenTrading(); }
        // Create is enabled only while the selected bid code is still among the current results,
        // so a new search without it disables the button.
        GUI.enabled = enabled && mapDraftSelectedBid.Length > 0 && mapDraftBidResults.Any(i => i.RoomCode == mapDraftSelectedBid);
        if (Click(Y(L.Create), T("map_draft_create_short"), button, GUI.enabled)) OpenMapDraft(mapDraftSelectedBid);
        GUI.enabled = enabled;
        // A null argument opens a draft that is not tied to any bid result.
        if (Click(Y(L.Alternative), T("map_draft_without_trades"), button)) OpenMapDraft(null);
        // The status row shows loading while a bid search runs, and otherwise the last notice.
        DrawSingleLine(Y(L.Status), mapDraftBidSearch != null ? T("loading") : mapDraftNotice, helpStyle);
        GUI.enabled = en;
    }

    /// <summary>
    /// Draws the bid results as a virtual list: only rows inside the viewport are laid out, and
    /// clicking a row selects its room code.
    /// </summary>
    void DrawMapDraftBidResults(Rect rect, float row)
    {
        UiPanel(rect, PanelTheme.Panel, PanelTheme.Border);
        // 20 px are kept free for the vertical scrollbar.
        float width = rect.width - 20;
        mapDraftRoomsScroll = UiScroll(rect, mapDraftRoomsScroll, new(0, 0, width, Math.Max(rect.height, mapDraftBidResults.Length * row)), false, true, GUI.skin.horizontalScrollbar, scrollbar, GUI.skin.scrollView);
        // With row 24, scroll 100 and height 120, first is 4 and end is 4 + 5 + 2 = 11, clamped to
        // the result count; the two extra rows cover rows that are only partly shown.
        int first = Math.Max(0, (int)(mapDraftRoomsScroll.y / row));
        for (int i = first, end = Math.Min(mapDraftBidResults.Length, first + (int)(rect.height / row) + 2); i < end; i++)
        {
            var item = mapDraftBidResults[i]; Rect r = new(0, i * row, width, row);
            if (item.RoomCode == mapDraftSelectedBid) PanelTheme.Fill(r, PanelTheme.Border);
            DrawSingleLine(new(4, r.y, width * .22f - 4, row), item.RoomCode, label);
            // The room code takes the left 22% and the player pair the remaining 78%.
            DrawSingleLine(new(width * .22f, r.y, width * .78f - 4, row), item.Player1 + " vs " + item.Player2, label);
            if (UiHit(r, GUIContent.none, linkHit, "bid-result:" + item.RoomCode, FantasyCue.Action))
            { mapDraftSelectedBid = item.RoomCode; tradeTyping = ""; typing = false; }
        }
        // An empty list shows loading while a search runs, and otherwise the empty-rooms text.
        if (mapDraftBidResults.Length == 0) DrawSingleLine(new(4, 0, width - 8, row), T(mapDraftBidSearch != null ? "loading" : "trade_rooms_empty"), label);
        UiEndScroll(GUI.enabled);
    }

    /// <summary>
    /// Draws the room history list; clicks are handled from the pointer before UiScroll, with one
    /// click selecting a row and a double-click on the selected row joining it.
    /// </summary>
    void DrawMapDraftHistory(Rect rect, float row, JsonElement[] rooms, ref Vector2 scroll)
    {
        UiPanel(rect, PanelTheme.Panel, PanelTheme.Border);
        // The panel is still drawn, but a list shorter than 1 px gets no rows or hit testing.
        if (rect.height < 1) return;
        float width = rect.width - 20; var e = Event.current;
        // Only left clicks inside the list count, and the 20 px scrollbar strip on the right is
        // left out.
        if (GUI.enabled && e.type == EventType.MouseDown && e.button == 0 && Hover(rect) && UiPointer.x < rect.xMax - 20)
        {
            // The row index comes from the pointer's offset plus the scroll; pointer 50 below the
            // top, scroll 30 and row 20 give (50 + 30) / 20 = 4.
            int hit = (int)((UiPointer.y - rect.y + scroll.y) / row);
            if (hit >= 0 && hit < rooms.Length)
            {
                // A join needs a double-click on the row that was already selected, so the first
                // click of a pair only selects it.
                string code = TradeJson.Str(rooms[hit], "roomCode"); bool join = e.clickCount == 2 && mapDraftSelectedHistory == code;
                mapDraftSelectedHistory = mapDraftInvitation = code; tradeTyping = ""; typing = false; e.Use();
                // Joining only starts when no draft work is pending, and the method returns before
                // drawing the list for this event.
                if (join && mapDraftWork == null) { mapDraftInvitation = code; JoinMapDraft(); return; }
            }
        }
        scroll = UiScroll(rect, scroll, new(0, 0, width, Math.Max(rect.height, rooms.Length * row)), false, true, GUI.skin.horizontalScrollbar, scrollbar, GUI.skin.scrollView);
        for (int i = 0; i < rooms.Length; i++)
        {
            // Rows wholly above or below the visible window are skipped.
            var room = rooms[i]; float y = i * row; if (y + row < scroll.y || y > scroll.y + rect.height) continue;
            if (TradeJson.Str(room, "roomCode") == mapDraftSelectedHistory) PanelTheme.Fill(new(0, y, width, row), PanelTheme.Rgb(0x302819));
            float timeWidth = width * .23f, statusWidth = width * .27f; DrawSingleLine(new(4, y, timeWidth - 6, row), TradeJson.Str(room, "roomCode"), label);
            // The middle column joins the non-empty names with " / ".
            DrawSingleLine(new(timeWidth, y, width - timeWidth - statusWidth - 4, row), string.Join(" / ", TradeJson.Items(TradeJson.Get(room, "names")).Select(n => TradeJson.Str(n, "")).Where(n => n.Length > 0)), label);
            // Finished rooms show their status in green and all others in gold; the shared label
            // colour is restored right after.
            Color old = label.normal.textColor; label.normal.textColor = TradeJson.Str(room, "status") == "finished" ? PanelTheme.CurrentGreen : PanelTheme.Gold;
            // The status text is looked up by a key built from the raw status string.
            DrawSingleLine(new(width - statusWidth, y, statusWidth - 4, row), T("map_draft_status_" + TradeJson.Str(room, "status")), label); label.normal.textColor = old;
        }
        // An empty list shows loading while history is being fetched, and otherwise the no-history
        // text.
        if (rooms.Length == 0) DrawSingleLine(new(4, 0, width - 8, row), T(mapDraftHistoryWork != null ? "loading" : "map_draft_no_history"), label);
        UiEndScroll(GUI.enabled);
    }

    /// <summary>
    /// Draws a pop-up menu for mapDraftContextCode at mapDraftContextPoint with a play entry and,
    /// if a clone source is set, a clone entry; a click outside or Escape closes it.
    /// </summary>
    void DrawMapDraftContext()
    {
        if (mapDraftContextCode == null || !visible) return;
        // The clone entry shows only when the clone room is a JSON object, and each entry adds 34
        // px of height.
        var e = Event.current; bool canClone = mapDraftCloneRoom.ValueKind == JsonValueKind.Object;
        var fantasy = Plugin.FantasyUI && fantasyTheme.Ready;
        // The width fits the play text plus 24 with a minimum of 210, but never exceeds the screen
        // width minus 16.
        float w = Math.Min(Screen.width - 16, Math.Max(210, label.CalcSize(new GUIContent(T("map_draft_play"))).x + 24)), h = (canClone ? 2 : 1) * 34;
        // The position is clamped to an 8 px margin; Math.Max keeps the upper bound at least 8,
        // since Math.Clamp throws when min exceeds max on a small screen.
        Rect r = new(Math.Clamp(mapDraftContextPoint.x, 8, Math.Max(8, Screen.width - w - 8)), Math.Clamp(mapDraftContextPoint.y, 8, Math.Max(8, Screen.height - h - 8)), w, h);
        // These scopes are disposed when the method exits, early returns included.
        using var typography = fantasy ? fantasyTheme.Typography.BodyScope() : default;
        using var colors = fantasy ? new FantasyTheme.Colors() : default;
        if (fantasy) fantasyTheme.WorkPanel(r, FantasyTheme.Gold); else UiPanel(r, PanelTheme.Panel, PanelTheme.Gold);
        bool Menu(Rect rect, string text, string id) => fantasy
            ? fantasyTheme.FantasyButton(rect, text, fantasyButton ?? button, id)
            : Click(rect, text, button);
        if (Menu(new(r.x + 2, r.y + 2, r.width - 4, 30), T("map_draft_play"), "context:map-draft"))
        { string code = mapDraftContextCode!; OpenMapDraft(code); return; }
        if (canClone && Menu(new(r.x + 2, r.y + 36, r.width - 4, 30), T("trade_clone"), "context:clone"))
        { var source = mapDraftCloneRoom; CloseMapDraftContext(); mapDraftTab = false; tradingTab = true; CloneTrade(source); return; }
        // The closing event is used so it does not reach controls under the menu.
        if ((e.type == EventType.MouseDown && !Hover(r)) || (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)) { CloseMapDraftContext(); e.Use(); }
    }

    /// <summary>
    /// Draws the draft modal over a dimmed screen, sliding it in and out with draftVisualMotion,
    /// and restores every theme value, style and matrix it changes in finally.
    /// </summary>
    void DrawMapDraftModal()
    {
        // R does no projection, because GUI.matrix already applies the window offset and scale.
        Rect R(PanelRect by) => new((float)by.X, (float)by.Y, (float)by.Width, (float)by.Height);
        // The modal draws while it is open or still animating closed, and a hidden panel hides it
        // unless the panel or the modal is closing.
        if ((!mapDraftModalOpen && !mapDraftModalClosing) || (!visible && !panelClosing && !mapDraftModalClosing)) return;
        if (visible && !mapDraftModalClosing) FeedbackMapDraft();
        // On the first open frame the motion is reset to closed and then opened, so the window
        // slides in from zero.
        if (FantasyWorkspace && mapDraftModalOpen && visible && !draftVisualOpen)
        { draftVisualMotion.Reset(false, Now); draftVisualMotion.SetOpen(true, Now); draftVisualOpen = true; }
        if (FantasyWorkspace && visible && mapDraftModalOpen && !draftVisualMotion.IsOpen)
            draftVisualMotion.SetOpen(true, Now);
        // Closing finishes once the motion is near zero, and nothing is drawn on that event.
        if (mapDraftModalClosing && draftVisualMotion.Value(Now) <= 0.001)
        { mapDraftModalClosing = draftVisualOpen = false; return; }
        // Without full motion, progress stays at 1 and the modal appears at once.
        float progress = FantasyWorkspace && fantasyTheme.Feedback?.Options.Motion == FantasyMotionLevel.Full
            ? (float)draftVisualMotion.Value(Now) : 1f;
        bool en = GUI.enabled; GUI.enabled = en && visible && !mapDraftModalClosing;
        Color tint = GUI.color; GUI.color = new(0, 0, 0, .8f * progress);
        GUI.DrawTexture(new(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture, ScaleMode.StretchToFill, true); GUI.color = tint;
        var layout = new MapDraftModalLayout(Screen.width, Screen.height, FantasyWorkspace);
        // Slide is the distance from the window top to the screen bottom times (1 − progress);
        // window Y 100, screen 1080 and progress 0.5 give 490 px down.
        float slide = (Screen.height - (float)layout.Window.Y) * (1f - progress);
        float oldDensity = fantasyTheme.Density, oldPixelScale = fantasyTheme.PixelScale; var oldOffset = fantasyTheme.PixelOffset;
        float oldWorkspaceDensity = workspaceDensity, oldTextScale = workspaceTextScale; Matrix4x4 oldMatrix = GUI.matrix;
        GUIStyle oldButton = button, oldHeading = heading, oldLabel = label, oldSearchHeading = searchHeading;
        try
        {
        // The matrix moves the origin to the window and scales by layout.Scale, so the content
        // below draws in layout units.
        GUI.matrix = oldMatrix * Matrix4x4.TRS(new((float)layout.Window.X, (float)layout.Window.Y + slide, 0), Quaternion.identity, new((float)layout.Scale, (float)layout.Scale, 1));
        // The modal uses its own cached style copies, and their sizes are reset on every event
        // because the fantasy branch below changes them.
        button = mapDraftModalButton ??= new(button) { fontSize = 14 };
        heading = mapDraftModalHeading ??= new(heading) { fontSize = 20 };
        label = mapDraftModalLabel ??= new(label) { fontSize = 14 };
        searchHeading = mapDraftModalSearchHeading ??= new(searchHeading) { fontSize = 12 };
        button.fontSize = label.fontSize = 14; heading.fontSize = 20; searchHeading.fontSize = 12;
        float modalDensity = fantasyTheme.Density;
        workspaceDensity = 1; workspaceTextScale = FantasyWorkspace
            ? (float)Math.Max(1d, 10d / (14d * layout.Scale)) : 1;
        if (FantasyWorkspace)
        {
            button.fontSize = label.fontSize = (int)(16 * workspaceTextScale);
            // The heading is capped at 24, whatever the text scale.
            heading.fontSize = Math.Min(24, (int)(22 * workspaceTextScale));
            searchHeading.fontSize = (int)(16 * workspaceTextScale);
        }
        if (FantasyWorkspace)
        {
            // The fantasy theme draws in its own pixel space, so it gets the same scale and offset
            // as the matrix.
            fantasyTheme.Density = 1; fantasyTheme.PixelScale = (float)layout.Scale;
            fantasyTheme.PixelOffset = new((float)layout.Window.X, (float)layout.Window.Y + slide);
        }
        if (FantasyWorkspace) fantasyTheme.FantasyModal(R(layout.ContentWindow)); else UiPanel(R(layout.ContentWindow), PanelTheme.Background, PanelTheme.Gold);
        DrawSingleLine(R(layout.Title), T(mapDraftBrowseOpen ? "map_draft_catalog_title" : TradeJson.Yes(mapDraftData, "builder") ? "map_draft_builder" : "map_draft_tab"), heading);
        Rect minimize = R(layout.Minimize);
        // Minimize hides the whole panel but leaves the draft state alone, and marks startup as
        // handled.
        if (Click(minimize, "—", button))
        {
            startupHandled = true;
            ClosePanel();
            if (Event.current.type != EventType.Used) Event.current.Use();
            return;
        }
        if (Click(R(layout.Close), "×", button))
        {
            // The first close leaves the catalog browser and clears its popup; only a close from
            // the draft view closes the modal.
            if (mapDraftBrowseOpen) { mapDraftBrowseOpen = false; mapDraftPopup = ""; return; }
            CloseMapDraftModal(); return;
        }
        mapDraftHeaderHint = minimize.Contains(UiPointer) ? T("map_draft_minimize") : "";
        DrawMapDraftModalContent(layout);
        // Content drawing may change the theme density, so the value from before it is put back
        // here.
        fantasyTheme.Density = modalDensity;
        if (!FantasyWorkspace && minimize.Contains(UiPointer)) UiText(new(minimize.x - 155, minimize.yMax + 4, 185, 24), new(T("map_draft_minimize")), mapDraftSmall ?? label);
        // Escape closes the modal only when no popup is open, so a popup gets the key first.
        if (mapDraftPopup.Length == 0 && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { CloseMapDraftModal(); Event.current.Use(); }
        }
        finally
        {
            // This runs on the early returns above as well, so no modal scale, style or matrix
            // leaks into later drawing.
            GUI.enabled = en;
            fantasyTheme.PixelScale = oldPixelScale; fantasyTheme.PixelOffset = oldOffset;
            fantasyTheme.Density = oldDensity;
            workspaceDensity = oldWorkspaceDensity; workspaceTextScale = oldTextScale;
            GUI.matrix = oldMatrix;
            button = oldButton; heading = oldHeading; label = oldLabel; searchHeading = oldSearchHeading;
        }
    }

    /// <summary>
    /// An unknown id yields a default JsonElement, whose kind is Undefined.
    /// </summary>
    JsonElement MapDraftCard(int id) => mapDraftDefinitions.TryGetValue(id, out var value) ? value : default;

    /// <summary>
    /// Russian reads the bare key, and every other language reads the key with "_en" added.
    /// </summary>
    string MapDraftText(JsonElement e, string prefix = "name") => TradeJson.Str(e, Plugin.Language == "ru" ? prefix : prefix + "_en");

    /// <summary>
    /// Closes the draft modal: with full motion and a window still showing, the slide-out starts
    /// and DrawMapDraftModal ends it; otherwise it closes at once.
    /// </summary>
    void CloseMapDraftModal()
    {
        mapDraftModalClosing = FantasyWorkspace
            && fantasyTheme.Feedback?.Options.Motion == FantasyMotionLevel.Full
            && draftVisualMotion.Value(Now) > 0.001;
        if (mapDraftModalClosing) draftVisualMotion.SetOpen(false, Now);
        else draftVisualOpen = false;
        // The feedback model drops what it holds for this room's draft.
        if (FantasyWorkspace) fantasyTheme.Feedback?.Model.Forget("draft:" + mapDraftRoomCode);
        feedbackDraftRevision = "";
        // Clears builder selection, flips, sell order, popup and text focus, so the next draft
        // opens clean.
        mapDraftCreateQueued = false; mapDraftModalOpen = false; mapDraftBrowseOpen = false; mapDraftBuilderSlot = -1; mapDraftBuilderSelected.Clear(); mapDraftFlips.Clear(); mapDraftVisualFlips.Clear(); mapDraftSellOrder = 0; mapDraftPopup = ""; tradeTyping = ""; typing = false;
    }

    void OpenMapDraftPopup(string kind, Rect anchor, int slot = 0)
    { mapDraftPopup = kind; mapDraftPopupAnchor = anchor; mapDraftPopupSlot = slot; mapDraftPopupScroll = default; tradeTyping = ""; typing = false; }

    /// <summary>
    /// Draws a pulsing highlight around rect on repaint events only.
    /// </summary>
    void MapDraftPulse(Rect rect, bool active)
    {
        if (!active || Event.current.type != EventType.Repaint) return;
        // With full motion the glow swings between 0.45 and 0.80 over a 1.2 s period; with less
        // motion it stays at 0.65.
        if (FantasyWorkspace) { fantasyTheme.GuidanceGlow(rect, fantasyTheme.Feedback?.Options.Motion == FantasyMotionLevel.Full
            ? (float)(.45 + .35 * (.5 + .5 * Math.Sin(Now * Math.PI * 2 / 1.2))) : .65f); return; }
        Color color = PanelTheme.Gold;
        // Alpha swings between 0.3 and 1.0 on the same 1.2 s period.
        color.a = FantasyWorkspace && fantasyTheme.Feedback?.Options.Motion != FantasyMotionLevel.Full
            ? .65f : (float)(.3 + .7 * (.5 + .5 * Math.Sin(Now * Math.PI * 2 / 1.2)));
        // Four 2 px bars frame the rect just outside its edges.
        PanelTheme.Fill(new(rect.x - 2, rect.y - 2, rect.width + 4, 2), color);
        PanelTheme.Fill(new(rect.x - 2, rect.yMax, rect.width + 4, 2), color);
        PanelTheme.Fill(new(rect.x - 2, rect.y, 2, rect.height), color);
        PanelTheme.Fill(new(rect.xMax, rect.y, 2, rect.height), color);
    }

    /// <summary>
    /// Draws one draft slot icon with its caption; in setup mode it highlights missing choices and
    /// opens a picker on click.
    /// </summary>
    void MapDraftIcon(Rect rect, JsonElement slot, int index, string kind, bool setup)
    {
        string sid, url, caption;
        if (kind == "color")
        {
            sid = TradeJson.Str(slot, "color");
            caption = T(sid == "red" ? "trade_red" : sid == "blue" ? "trade_blue" : "map_draft_color");
            // Only red and blue have images; any other colour leaves url empty and falls through
            // to the placeholder.
            url = sid == "red" ? "/system/bid/color/1red.png" : sid == "blue" ? "/system/bid/color/2blue.png" : "";
        }
        else
        {
            sid = TradeJson.Str(slot, kind == "hero" ? "heroSid" : "factionSid");
            // The hero or faction is found in the catalog by sid; if nothing matches, the default
            // element gives an empty url and name.
            var item = TradeJson.Items(TradeJson.Get(mapDraftCatalog, kind == "hero" ? "heroes" : "factions")).FirstOrDefault(v => TradeJson.Str(v, "sid") == sid);
            // An empty sid shows a random-hero or faction placeholder caption instead of a name.
            url = TradeJson.Str(item, "imageUrl"); caption = sid.Length == 0 ? T(kind == "hero" ? "map_draft_random_hero" : "map_draft_faction") : TradeJson.Str(item, Plugin.Language == "ru" ? "rusName" : "engName");
        }
        // The image is a centred square that leaves 17 px for the caption, with a side of at least
        // 12.
        float side = Math.Max(12, rect.height - 17); Rect image = new(rect.x + (rect.width - side) / 2, rect.y, side, side);
        // In setup without the fantasy theme, a missing faction gets a red panel behind it.
        if (!FantasyWorkspace && setup && kind == "faction" && sid.Length == 0) UiPanel(rect, PanelTheme.Rgb(0x492020), PanelTheme.UpdateRed);
        MapDraftPulse(rect, setup && ((kind == "faction" && sid.Length == 0) || (kind == "color" && MapDraftGuidance.MissingColor(mapDraftData, slot))));
        if (url.Length > 0) DrawCachedTradeImage(image, url);
        else if (FantasyWorkspace) { fantasyTheme.EmptySlot(image); DrawQuestion(image); }
        else UiText(image, new("?"), button);
        mapDraftIconCaption ??= new(mapDraftSmall) { alignment = TextAnchor.MiddleCenter };
        mapDraftIconCaption.fontSize = mapDraftSmall!.fontSize;
        DrawSingleLine(new(rect.x, rect.yMax - 17, rect.width, 17), caption, mapDraftIconCaption);
        // Hovering a faction always shows the faction-required hint rather than its name.
        if (Hover(rect, true)) mapDraftHover = kind == "faction" ? T("map_draft_faction_required") : caption;
        // The anchor is refreshed every event, so an open popup follows its slot.
        if (mapDraftPopup == kind && mapDraftPopupSlot == index) mapDraftPopupAnchor = rect;
        // Pickers open only in setup, never for colour or a kind that is locked, and a hero only
        // after a faction is chosen.
        if (setup && kind != "color" && !TradeJson.Yes(TradeJson.Get(slot, "locked"), kind) && (kind != "hero" || TradeJson.Str(slot, "factionSid").Length > 0))
            if (UiHit(rect, GUIContent.none, linkHit, "draft-slot:" + index + ":" + kind, FantasyCue.Action)) OpenMapDraftPopup(kind, rect, index);
    }
}
