/*
 * Draws the two themed sidebar lobbies (map draft and trading) and supplies the cached layout,
 * text and control helpers that both screens use. Each lobby converts layout-relative panels into
 * screen rects, draws its lists and buttons, and writes the user's choices back into shared fields
 * such as the query strings, selections and scroll positions. Actions are handed off to methods
 * such as JoinMapDraft, OpenMapDraft, ConnectTrade and CreateTrade. The Ui* helpers use the themed
 * workspace when FantasyWorkspace is true and plain GUI or PanelTheme calls otherwise. Layouts,
 * wrapped paragraphs and captions are memoised in dictionaries that are cleared wholesale once
 * they pass a size cap.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Hex;
using QuavoNor.Core;
using UnityEngine;

namespace QuavoNor.DraftBridge
{
    sealed partial class ImportWindowState
    {
        /// <summary>
        /// Draws a join section and a create section. Each section derives GUI.enabled from the
        /// value saved on entry and restores it before returning, so a caller's disabled state is
        /// never turned back on.
        /// </summary>
        void DrawFantasyMapDraftLanding(Rect bounds, FantasySidebarLayout sidebar)
        {
            // Offsets a layout-relative panel by the bounds origin. For example, bounds at (10,20)
            // and an area at X=5, Y=8, 100×30 give a rect at (15,28) of size 100×30.
            Rect Place(PanelRect area) => new Rect(bounds.x + (float)area.X, bounds.y + (float)area.Y,
                (float)area.Width, (float)area.Height);

            var layout = new FantasyDraftSidebarLayout(sidebar);
            // Every later GUI.enabled assignment is ANDed with this saved value, and it is written
            // back at the end.
            bool enabled = GUI.enabled;
            bool busy = mapDraftWork != null;

            GUI.enabled = enabled && !busy;
            FantasySectionHeader(Place(layout.JoinTitle), T("fantasy_draft_join_title"));
            string oldQuery = mapDraftRoomQuery;
            mapDraftRoomQuery = FantasySearchRow(Place(layout.Search), "map_room_query", mapDraftRoomQuery, 500, busy, false, out bool joinSearch);
            // A changed query resets the room scroll, so the newly filtered list starts at its
            // top.
            if (oldQuery != mapDraftRoomQuery) mapDraftAllScroll = default;
            if (joinSearch) SearchMapDraftRoomsFromInput();
            // The row callbacks below receive indices into this array, so roomRows must be built
            // from it in the same order.
            var joinRooms = MapDraftRoomList.Filter(mapDraftHistory, mapDraftLobby, mapDraftRoomQuery);
            // Player names are joined with " / " after empty ones are dropped. For example, names
            // "Ann", "", "Bo" become "Ann / Bo".
            var roomRows = joinRooms.Select(r => new FantasyRoomEntry(
                TradeJson.Str(r, "roomCode"),
                string.Join(" / ", TradeJson.Items(TradeJson.Get(r, "names")).Select(
                    n => TradeJson.Str(n, "")).Where(n => n.Length > 0)),
                "", TradeJson.Str(r, "status"),
                FantasyRoomFamily.MapDraft)).ToArray();
            // The first callback only selects a room by its code. The last one sets the invitation
            // and joins that room at once. The list shows as loading while either the history
            // fetch or the lobby fetch is pending.
            FantasyRoomList(Place(layout.Rooms), sidebar, roomRows,
                ref mapDraftAllScroll, "draft:rooms", mapDraftSelectedHistory,
                i => mapDraftSelectedHistory = TradeJson.Str(joinRooms[i], "roomCode"),
                T("map_draft_no_history"), mapDraftHistoryWork != null || mapDraftLobbyWork != null,
                i => { mapDraftInvitation = TradeJson.Str(joinRooms[i], "roomCode"); JoinMapDraft(); });
            FantasyLine(Place(layout.JoinHelp), T("map_draft_join_hint"), fantasySmall);
            GUI.enabled = enabled && FantasyLobbyPresentation.CanJoinDraft(
                mapDraftWork != null, mapDraftSelectedHistory, joinRooms);
            if (fantasyTheme.FantasyButton(Place(layout.Join), T("fantasy_draft_enter_selected"), fantasyButton,
                    "draft:join", asset: "button_secondary"))
            {
                // Both join paths set mapDraftInvitation before calling JoinMapDraft, which takes
                // the room from that field.
                mapDraftInvitation = mapDraftSelectedHistory;
                JoinMapDraft();
            }
            // Hovering the disabled join button shows why it is off: "loading" while draft work
            // runs, otherwise a prompt to pick a room.
            if (Place(layout.Join).Contains(UiPointer) && !FantasyLobbyPresentation.CanJoinDraft(
                    mapDraftWork != null, mapDraftSelectedHistory, joinRooms))
                fantasyHint = mapDraftWork != null ? T("loading") : T("fantasy_select_room");

            GUI.enabled = enabled && mapDraftWork == null;
            FantasySectionHeader(Place(layout.CreateTitle), T("fantasy_draft_create_title"));
            FantasyNickRow(Place(layout.Nick), "map_nick");
            // Index 0 seeds the draft from a finished auction and index 1 starts a standalone
            // draft. The current index is derived from fantasyDraftWithoutAuctions.
            bool standalone = FantasyModeSwitch(Place(layout.Mode), new[]
            {
                T("fantasy_draft_mode_bids"), T("map_draft_without_trades"),
            }, fantasyDraftWithoutAuctions ? 1 : 0, "draft:mode") == 1;
            // Switching mode clears any pending text entry, so typed input does not carry over
            // between modes.
            if (standalone != fantasyDraftWithoutAuctions)
            {
                fantasyDraftWithoutAuctions = standalone;
                tradeTyping = "";
                typing = false;
            }

            if (!fantasyDraftWithoutAuctions)
            {
                // The bid search row shows as busy while mapDraftBidSearch is pending. The results
                // are captured in a local first, so the selection callback indexes the same array
                // that was drawn.
                mapDraftBidQuery = FantasySearchRow(Place(layout.BidSearch), "map_bid_query",
                    mapDraftBidQuery, 200, mapDraftBidSearch != null, true, out bool bidSearch);
                if (bidSearch) SearchMapDraftBids();
                var results = mapDraftBidResults;
                FantasyRoomList(Place(layout.BidRooms), sidebar, results.Select(r => new FantasyRoomEntry(
                        r.RoomCode, r.Player1 + " vs " + r.Player2, "", "completed",
                        FantasyRoomFamily.Trade)).ToArray(),
                    ref mapDraftRoomsScroll, "draft:bids", mapDraftSelectedBid,
                    i => { mapDraftSelectedBid = results[i].RoomCode; }, T("trade_rooms_empty"),
                    mapDraftBidSearch != null);
            }
            else
            {
                // In standalone mode, one empty-state panel spans from the top of the search row
                // to the bottom of the room list. For example, search y=100 and list yMax=300 give
                // a panel 200 high.
                var bidSearchRect = Place(layout.BidSearch);
                var bidRoomsRect = Place(layout.BidRooms);
                FantasyEmptyState(new Rect(bidSearchRect.x, bidSearchRect.y, bidSearchRect.width,
                        bidRoomsRect.yMax - bidSearchRect.y), T("fantasy_draft_standalone_hint"));
            }

            GUI.enabled = enabled && mapDraftWork == null;
            // The link to trading appears only in auction-seeded mode. It switches tabs, resets
            // tradeNextList to DateTime.MinValue and clears typing before OpenTrading runs.
            if (!fantasyDraftWithoutAuctions &&
                FantasyActionLink(Place(layout.Status), T("map_draft_to_trades"), "draft:to-trades"))
            {
                mapDraftTab = false;
                tradingTab = true;
                tradeNextList = DateTime.MinValue;
                typing = false;
                tradeTyping = "";
                OpenTrading();
            }

            // A seat counts as ready only if the selected bid is still among the current results,
            // so a selection left over from an earlier search does not qualify.
            bool seatReady = mapDraftSelectedBid.Length > 0 &&
                mapDraftBidResults.Any(r => r.RoomCode == mapDraftSelectedBid);
            // Hint priority: "loading" while work runs, then the landing hint when an
            // auction-seeded draft has no seat, otherwise empty, which shows no hint.
            string draftHint = mapDraftWork != null ? T("loading") :
                !fantasyDraftWithoutAuctions && !seatReady ? T("map_draft_landing_hint") : "";
            GUI.enabled = enabled && FantasyLobbyPresentation.CanCreateDraft(
                mapDraftWork != null, fantasyDraftWithoutAuctions, seatReady);
            if (fantasyTheme.FantasyButton(Place(layout.Create), T("fantasy_draft_create_title"), fantasyPrimary,
                    "draft:create", true))
            {
                // Passing null starts a draft with no auction seed. Otherwise the selected
                // auction's room code seeds it.
                if (fantasyDraftWithoutAuctions) OpenMapDraft(null);
                else OpenMapDraft(mapDraftSelectedBid);
            }
            if (Place(layout.Create).Contains(UiPointer) && draftHint.Length > 0) fantasyHint = draftHint;

            GUI.enabled = enabled;
            // A notice that only repeats the result count is hidden. For example, with 3 results,
            // a notice equal to T("found", 3) becomes "".
            string draftNotice = mapDraftNotice == T("found", mapDraftBidResults.Length) ? "" : mapDraftNotice;
            bool loading = mapDraftWork != null || (!fantasyDraftWithoutAuctions && mapDraftBidSearch != null);
            // The standalone mode shows the notice strip only while loading or when a notice
            // exists. Tone goes Warning for loading, then Error for a notice, otherwise Muted for
            // the landing hint.
            if (loading || draftNotice.Length > 0 || !fantasyDraftWithoutAuctions)
                FantasyNotice(Place(layout.Trades), loading ? T("loading") : draftNotice.Length > 0 ? draftNotice :
                    !fantasyDraftWithoutAuctions ? T("map_draft_landing_hint") : "",
                    loading ? FantasyRoomTone.Warning : draftNotice.Length > 0 ? FantasyRoomTone.Error : FantasyRoomTone.Muted);
            typing = tradeTyping.Length > 0;
        }

        /// <summary>
        /// Selecting an auction copies its room code into the connect field and ends any text
        /// entry.
        /// </summary>
        void SelectFantasyAuction(JsonElement room)
        {
            tradeKey = TradeJson.Str(room, "room_code");
            tradeTyping = "";
            typing = false;
        }

        /// <summary>
        /// Completed auctions open the map-draft context and pass the room itself only when it is
        /// the player's own. Active own auctions open the clone menu at the pointer. Active
        /// auctions owned by others do nothing.
        /// </summary>
        void FantasyAuctionContext(JsonElement room, Vector2 point, bool own)
        {
            if (TradeJson.Str(room, "status") == "completed")
            {
                OpenMapDraftContext(TradeJson.Str(room, "room_code"), point, own ? room : default);
                return;
            }
            if (own)
            {
                tradeContextRoom = room;
                tradeKey = TradeJson.Str(room, "room_code");
                tradeContextPoint = point;
                tradePresetsOpen = false;
                tradeTyping = "";
                typing = false;
            }
        }

        /// <summary>
        /// Builds a list entry from an auction's code, its "player1 vs player2" label and its
        /// status.
        /// </summary>
        static FantasyRoomEntry AuctionEntry(JsonElement room) => new(
            TradeJson.Str(room, "room_code"),
            TradeJson.Str(room, "player1_name") + " vs " + TradeJson.Str(room, "player2_name"),
            "", TradeJson.Str(room, "status"), FantasyRoomFamily.Trade);

        /// <summary>
        /// Draws the trading lobby: own rooms, filtered recent rooms, a connect-by-code row, and
        /// creation from a preset. A preset popup and a clone context menu are drawn last, above
        /// everything else.
        /// </summary>
        void DrawFantasyTradingLobby(Rect bounds, FantasySidebarLayout sidebar)
        {
            Rect Place(PanelRect area) => new Rect(bounds.x + (float)area.X, bounds.y + (float)area.Y,
                (float)area.Width, (float)area.Height);

            var layout = new FantasyTradingSidebarLayout(sidebar);
            float scale = (float)sidebar.Density;
            bool enabled = GUI.enabled;
            // Busy while a trading command runs, or while presets have not loaded as an array and
            // tradeWork is pending.
            bool busy = TradingCommandBusy ||
                (tradePresets.ValueKind != JsonValueKind.Array && tradeWork != null);
            var presets = TradeJson.Items(tradePresets);
            // The popup rect is computed before any drawing so the outside-click test below can
            // use it.
            Rect choices = Place(layout.Popup(presets.Length, scale));
            var workArea = Place(sidebar.WorkArea);
            // The menu width is the larger of 200×scale and the clone label width plus 24×scale,
            // capped at the work area width. At scale 1 with a 150-wide label, this gives
            // max(200,174)=200.
            float ctxWidth = Math.Min(workArea.width, Math.Max(200 * scale,
                fantasySmall.CalcSize(new GUIContent(T("trade_clone"))).x + 24 * scale));
            // Clamping keeps the menu inside the work area. Math.Max keeps the clamp maximum from
            // falling below the minimum, which Math.Clamp rejects, when the area is smaller than
            // the menu.
            var ctx = new Rect(
                Math.Clamp(tradeContextPoint.x, workArea.x, Math.Max(workArea.x, workArea.xMax - ctxWidth)),
                Math.Clamp(tradeContextPoint.y, workArea.y, Math.Max(workArea.y, workArea.yMax - 38 * scale)),
                ctxWidth, 38 * scale);
            bool contextOpen = tradeContextRoom.ValueKind == JsonValueKind.Object;
            Event evOutside = Event.current;
            // A left click outside an open popup (other than on its own dropdown) or outside the
            // context menu closes both. Consuming the event stops the click from also reaching the
            // controls underneath.
            if (evOutside.type == EventType.MouseDown && evOutside.button == 0 &&
                (tradePresetsOpen && !choices.Contains(UiPointer) && !Place(layout.Preset).Contains(UiPointer) ||
                 contextOpen && !ctx.Contains(UiPointer)))
            {
                tradePresetsOpen = false;
                tradeContextRoom = default;
                contextOpen = false;
                evOutside.Use();
            }
            // True only when nothing is busy and no overlay is open, so the controls under an open
            // popup or menu stay disabled.
            bool controlsEnabled = enabled && !busy && !tradePresetsOpen && !contextOpen;
            GUI.enabled = controlsEnabled;

            FantasyNickRow(Place(layout.Nick), "trade_nick");
            FantasySectionHeader(Place(layout.MineTitle), T("trade_my_rooms"));
            // The own-rooms area shows a sign-in prompt without a profile, an error when consent
            // is needed, and otherwise the list.
            if (profile == null) FantasyEmptyState(Place(layout.Mine), T("fantasy_sign_in_rooms"));
            else if (tradeNeedsConsent) FantasyEmptyState(Place(layout.Mine),
                T("trade_relogin"), FantasyRoomTone.Error);
            else
            {
                var mine = TradeJson.Items(tradeMine);
                // Own rooms open their context with own=true, while the recent list below passes
                // false, so clone menus appear only on the player's own rooms.
                FantasyRoomList(Place(layout.Mine), sidebar, mine.Select(AuctionEntry).ToArray(),
                    ref tradeMineScroll, "trade:mine", tradeKey, i => SelectFantasyAuction(mine[i]),
                    T("trade_rooms_empty"), busy,
                    context: (i, point) => FantasyAuctionContext(mine[i], point, true));
            }
            FantasySectionHeader(Place(layout.AllTitle), T("trade_recent_rooms"));
            // Switch indices map onto FantasyRoomFilter in the order All, Active, Completed. A
            // changed filter resets the recent-room scroll.
            var filter = (FantasyRoomFilter)FantasyModeSwitch(Place(layout.Filters), new[]
            {
                T("fantasy_filter_all"), T("fantasy_filter_active"), T("fantasy_filter_completed"),
            }, (int)fantasyTradeFilter, "trade:filters");
            if (filter != fantasyTradeFilter) { fantasyTradeFilter = filter; tradeRecentScroll = default; }
            var rooms = FantasyLobbyPresentation.FilterAuctions(tradeRooms, fantasyTradeFilter);
            FantasyRoomList(Place(layout.All), sidebar, rooms.Select(AuctionEntry).ToArray(),
                ref tradeRecentScroll, "trade:all", tradeKey, i => SelectFantasyAuction(rooms[i]),
                T("trade_rooms_empty"), busy,
                context: (i, point) => FantasyAuctionContext(rooms[i], point, false));

            var cr = Place(layout.Connect);
            float actionWidth = 220 * scale;
            // The code field takes the row width minus the button width and an 8×scale gap.
            tradeKey = FantasyTradeInput(new Rect(cr.x, cr.y, cr.width - actionWidth - 8 * scale, cr.height),
                "trade_room_number", tradeKey, 200, T("ui_room_code_or_link"));
            // Connect stays disabled until the code has non-whitespace text.
            GUI.enabled = controlsEnabled && tradeKey.Trim().Length > 0;
            if (fantasyTheme.FantasyButton(new Rect(cr.xMax - actionWidth, cr.y, actionWidth, cr.height),
                    T("trade_connect"), fantasyButton, "trade:connect", asset: "button_secondary"))
            {
                tradeTyping = "";
                typing = false;
                ConnectTrade();
            }
            GUI.enabled = controlsEnabled;

            FantasySectionHeader(Place(layout.CreateTitle), T("trade_create"));
            FantasyLine(Place(layout.PresetTitle), T("trade_selected_preset"), fantasySmall);
            // This ignores tradePresetsOpen, unlike controlsEnabled, so the dropdown stays clickable and
            // can close the popup it opened.
            GUI.enabled = enabled && !busy && !contextOpen && presets.Length > 0;
            // An index outside the loaded presets, such as -1, falls back to the generic presets
            // label.
            string selected = tradePreset >= 0 && tradePreset < presets.Length
                ? TradePresetName(presets[tradePreset])
                : T("trade_presets");
            if (FantasyDropdown(Place(layout.Preset), selected, fantasyButton, "trade:preset", tradePresetsOpen))
            {
                tradePresetsOpen = !tradePresetsOpen;
                tradeTyping = "";
                typing = false;
                tradePresetScroll = default;
            }
            if (Hover(Place(layout.Preset))) fantasyHint = selected;

            // Creating requires a non-blank nickname and at least one preset. createHint below
            // explains whichever is missing.
            GUI.enabled = controlsEnabled && tradeNick.Trim().Length > 0 && presets.Length > 0;
            if (fantasyTheme.FantasyButton(Place(layout.Create), T("trade_create"), fantasyPrimary,
                    "trade:create", true))
            {
                tradeTyping = "";
                typing = false;
                CreateTrade(false);
            }
            string createHint = tradeNick.Trim().Length == 0 ? T("trade_nick_required") :
                presets.Length == 0 ? T("fantasy_no_presets") : "";
            if (Place(layout.Create).Contains(UiPointer) && createHint.Length > 0) fantasyHint = createHint;

            GUI.enabled = enabled;
            // Notice priority: loading, then offline, then the current trade notice, then the
            // create hint. Tone is Error for offline or a notice.
            string notice = busy
                ? T("loading")
                : !PluginEndpoint.Available ? T("trade_offline") :
                  tradeNotice.Length > 0 ? tradeNotice : createHint;
            FantasyNotice(Place(layout.Status), notice, busy ? FantasyRoomTone.Warning :
                !PluginEndpoint.Available || tradeNotice.Length > 0 ?
                    FantasyRoomTone.Error : FantasyRoomTone.Muted);
            // The popup is drawn after the main content so that IMGUI paints it on top.
            if (tradePresetsOpen)
            {
                GUI.enabled = enabled && !busy;
                fantasyTheme.DropdownPanel(choices);
                // Rows are 36×scale high, and the scroll content is at least as tall as the popup.
                // For example, 5 presets at scale 1 need 180.
                float contentWidth = choices.width - 18 * scale;
                const int rowHeight = 36;
                float rowPitch = rowHeight * scale;
                tradePresetScroll = fantasyTheme.BeginScroll(choices, tradePresetScroll,
                    new Rect(0, 0, contentWidth, Math.Max(choices.height, presets.Length * rowPitch)),
                    "trade:preset-list", GUI.enabled);
                for (int i = 0; i < presets.Length; i++)
                {
                    var row = new Rect(0, i * rowPitch, contentWidth, rowPitch);
                    string name = TradePresetName(presets[i]);
                    FantasyDropdownRow(row, name, "trade:preset:" +
                        TradeJson.Num(presets[i], "id"), i == tradePreset);
                    // Clicking a row selects that preset and closes the popup. The row's feedback
                    // id matches the id used to draw it.
                    if (UiHit(row, GUIContent.none, linkHit, "trade:preset:" +
                        TradeJson.Num(presets[i], "id"), FantasyCue.Select, false, source: "DrawFantasyTradingLobby", line: 57))
                    {
                        tradePreset = i;
                        tradePresetsOpen = false;
                    }
                    if (Hover(row)) fantasyHint = name;
                }
                UiEndScroll(enabled && !busy);
            }
            // The field is checked again here because the outside-click handling may have cleared
            // it this frame.
            if (tradeContextRoom.ValueKind == JsonValueKind.Object)
            {
                GUI.enabled = enabled && !busy;
                fantasyTheme.QuietPanel(ctx);
                if (fantasyTheme.FantasyButton(ctx, T("trade_clone"), fantasyButton,
                        "trade:clone", asset: "input_field"))
                {
                    // The room is copied and the menu cleared before cloning, so the menu closes
                    // on this click.
                    var room = tradeContextRoom;
                    tradeContextRoom = default;
                    CloneTrade(room);
                }
            }
            typing = tradeTyping.Length > 0;
            GUI.enabled = enabled;
        }

        /// <summary>
        /// In the themed workspace, the pointer comes from the theme's local coordinates rather
        /// than the raw event position.
        /// </summary>
        Vector2 UiPointer => FantasyWorkspace
                ? fantasyTheme.LocalPointer
                : Event.current.mousePosition;
        /// <summary>
        /// In the themed workspace, hover also requires GUI.enabled unless disabled is true, which
        /// lets disabled controls still show hints.
        /// </summary>
        bool Hover(Rect rect, bool disabled = false) => FantasyWorkspace
                ? fantasyTheme.PointerVisible(rect) && (GUI.enabled || disabled)
                : rect.Contains(UiPointer);

        bool FantasyWorkspace => Plugin.FantasyUI && fantasyTheme.Ready;

        /// <summary>
        /// The key combines the id with the rect's position and size, so the same id drawn in two
        /// places gets separate keys.
        /// </summary>
        string WorkspaceStaticId(string id, Rect rect) => workspaceControlIds.Key(
            id, rect.x, rect.y, rect.width, rect.height);

        (string Text, float Height) WorkspaceParagraph(string text, float width, GUIStyle style)
        {
            // The cache is keyed by text, width, font size and style. It is cleared entirely once
            // it holds more than 256 entries.
            var key = (text, width, style.fontSize, style.fontStyle);
            if (!workspaceParagraphs.TryGetValue(key, out var value))
            {
                if (workspaceParagraphs.Count > 256) workspaceParagraphs.Clear();
                using var writingStyle = fantasyTheme.Typography.Use(style);
                // Text is wrapped to the width, using the style's width as the fit test, while the
                // theme typography for this style is active.
                string wrapped = TextFit.Wrap(text, Math.Max(1, width),
                    value => style.CalcSize(new GUIContent(value)).x);
                // Height has a floor of fontSize+5. For example, a 14-point style is never
                // reported shorter than 19.
                value = (wrapped, Math.Max(style.fontSize + 5,
                    style.CalcHeight(new GUIContent(wrapped), Math.Max(1, width))));
                workspaceParagraphs[key] = value;
            }
            return value;
        }

        MapDraftPlayLayout WorkspacePlayLayout(float width, float height)
        {
            var size = (width, height, FantasyWorkspace);
            // One layout is kept and rebuilt only when the size or theme mode changes.
            if (workspacePlayLayout == null || workspacePlaySize != size)
            {
                workspacePlaySize = size;
                workspacePlayLayout = new MapDraftPlayLayout(width, height, FantasyWorkspace);
            }
            return workspacePlayLayout;
        }

        FantasyCardContentLayout WorkspaceCardContent(float width, float height, float priceWidth = 36)
        {
            var key = (width, height, priceWidth);
            if (!workspaceCardContent.TryGetValue(key, out var value))
            {
                // Card content layouts are cached by size and price width. The cache is cleared
                // once it passes 128 entries.
                if (workspaceCardContent.Count > 128) workspaceCardContent.Clear();
                value = new FantasyCardContentLayout(width, height, priceWidth);
                workspaceCardContent[key] = value;
            }
            return value;
        }

        TradingRoomLayout WorkspaceTradeLayout(float width, float height)
        {
            // A room counts as preparing while its status is "waiting" or "full", and a change of
            // status rebuilds the layout.
            bool preparing = TradeJson.Str(TradeJson.Get(tradeData, "room"), "status") is "waiting" or "full";
            var size = (width, height, FantasyWorkspace, preparing);
            if (workspaceTradeLayout == null || workspaceTradeSize != size)
            {
                workspaceTradeSize = size;
                workspaceTradeLayout = new TradingRoomLayout(width, height, FantasyWorkspace, preparing);
            }
            return workspaceTradeLayout;
        }

        FantasyDraftSections WorkspaceDraftSections(float width, float height, bool setup)
        {
            var size = (width, height, setup);
            // One section layout is kept and rebuilt only when the size or setup flag changes.
            if (workspaceDraftSections == null || workspaceDraftSize != size)
            {
                workspaceDraftSize = size;
                workspaceDraftSections = new FantasyDraftSections(width, height, setup);
            }
            return workspaceDraftSections;
        }

        MapDraftCardLayout WorkspaceCardLayout(float width, int count, int index, float height,
            bool hand, bool sale, int columns, bool browse = false)
        {
            var key = (width, count, index, height, hand, sale, columns,
                FantasyWorkspace, browse);
            if (!workspaceCards.TryGetValue(key, out var layout))
            {
                // Card layouts are cached per card index and grid shape. The cache is cleared once
                // it passes 1024 entries.
                if (workspaceCards.Count > 1024) workspaceCards.Clear();
                layout = new MapDraftCardLayout(width, count, index, height,
                    hand, sale, columns, FantasyWorkspace, browse);
                workspaceCards[key] = layout;
            }
            return layout;
        }

        /// <summary>
        /// The classic look uses PanelTheme.Button directly. The themed path fits the label into
        /// the caption box, caches the fitted caption, shows the full text as a hint when it was
        /// shortened, and draws through the theme.
        /// </summary>
        bool UiClick(Rect rect, string text, GUIStyle style, bool primary = false, bool danger = false,
            string id = "")
        {
            if (!FantasyWorkspace) return PanelTheme.Button(rect, text, style, primary, danger);
            // The style's text colour is saved here and put back before returning, so the shared
            // style leaves this call unchanged.
            var normal = style.normal.textColor;
            // Wide buttons are treated like primary ones for caption sizing. For example, 200×40
            // at density 1 qualifies, since 200 ≥ 168 and 40 ≥ 30.
            var caption = FantasyPolishLayout.ButtonCaption(rect.width, rect.height,
                fantasyTheme.Density, primary || rect.width >= rect.height * 4.2f &&
                rect.height >= 30 * fantasyTheme.Density);
            var captionKey = (text, (float)caption.Width, (float)caption.Height, style.fontSize, style.fontStyle);
            string target;
            if (!workspaceCaptions.TryGetValue(captionKey, out target))
            {
                if (workspaceCaptions.Count > 512) workspaceCaptions.Clear();
                // The caption wraps onto two lines only when its box is at least 2.35 font sizes
                // tall. Otherwise it is fitted to a single line.
                target = caption.Height >= style.fontSize * 2.35f
                    ? TextFit.TwoLines(text, Math.Max(1, caption.Width), value => style.CalcSize(new GUIContent(value)).x)
                    : TextFit.SingleLine(text, Math.Max(1, caption.Width), value => style.CalcSize(new GUIContent(value)).x);
                workspaceCaptions[captionKey] = target;
            }
            // Checkbox labels starting with ☑ or ☐ skip fitting and are drawn as given.
            if (text.StartsWith("☑ ", StringComparison.Ordinal) ||
                text.StartsWith("☐ ", StringComparison.Ordinal))
                target = text;
            // A shortened caption shows its full text as a hint. The hint goes to mapDraftHover
            // while the draft modal is open, otherwise to fantasyHint.
            if (text != "×" && text != "—" && target != text && Hover(rect, true))
            {
                if (mapDraftModalOpen) mapDraftHover = text; else fantasyHint = text;
            }
            if (text == "↔" && Hover(rect, true))
                mapDraftHover = T("fantasy_swap_sides");
            // The three glyph labels are drawn with no caption, and the role picks the matching
            // icon.
            bool iconOnly = text is "×" or "—" or "↔";
            // The last argument is true only when the button is disabled while trading, a modal
            // draft action or an import is pending.
            bool clicked = fantasyTheme.FantasyButton(rect,
                iconOnly ? "" : target, style,
                WorkspaceStaticId("work:" + id, rect), primary, false,
                asset: text == "×" ? "icon_close" : text == "—" ? "icon_collapse" :
                    text == "↔" ? "card_flip_button" : null,
                danger ? FantasyTheme.Error : null,
                !GUI.enabled && (TradingCommandBusy && tradingTab ||
                mapDraftWork != null && mapDraftModalOpen || importing != null));
            style.normal.textColor = normal;
            return clicked;
        }
        /// <summary>
        /// Without the theme this is a plain GUI.Button. Otherwise the key is the given id, or the
        /// caller's name and line joined with the rect geometry. The rect is reported to the
        /// theme's feedback, and clicks are also gated by InputAllowed.
        /// </summary>
        bool UiHit(Rect rect, GUIContent content, GUIStyle style, string id = "",
            FantasyCue cue = FantasyCue.Select, bool highlight = true,
            [CallerMemberName] string source = "", [CallerLineNumber] int line = 0)
        {
            if (!FantasyWorkspace) return GUI.Button(rect, content, style);
            string key = id.Length > 0 ? id : WorkspaceStaticId(source + ":" + line, rect);
            fantasyTheme.Feedback?.Control(key, rect, false, false, false,
                fantasyTheme.PointerVisible(rect), false);
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && fantasyTheme.InputAllowed;
            bool clicked = GUI.Button(rect, content, style);
            // GUI.enabled is restored right after the button, so the InputAllowed gate does not
            // leak into later controls.
            GUI.enabled = wasEnabled;
            if (clicked) fantasyTheme.Feedback?.Click(key, cue);
            return clicked;
        }
        void UiText(Rect rect, GUIContent content, GUIStyle style)
        {
            if (!FantasyWorkspace) { GUI.Label(rect, content, style); return; }
            var color = style.normal.textColor;
            // The classic palette colour is swapped for its themed equivalent only while drawing,
            // then restored on the shared style.
            style.normal.textColor = WorkspaceColor(color);
            fantasyTheme.Typography.Draw(rect, content.text ?? "", style);
            style.normal.textColor = color;
        }
        /// <summary>
        /// Known classic palette colours map to theme colours. Any other colour keeps its RGB but
        /// becomes opaque, so (1,0,0,0.5) becomes (1,0,0,1).
        /// </summary>
        static Color WorkspaceColor(Color value)
        {
            if (value == PanelTheme.Cream) return FantasyTheme.Text;
            if (value == PanelTheme.Gold) return FantasyTheme.Heading;
            if (value == PanelTheme.Muted) return FantasyTheme.Muted;
            if (value == PanelTheme.CurrentGreen) return FantasyTheme.Success;
            if (value == PanelTheme.UpdateRed) return FantasyTheme.Error;
            return new Color(value.r, value.g, value.b, 1);
        }
        void UiPanel(Rect rect, Color fill, Color border)
        {
            if (!FantasyWorkspace) { PanelTheme.Box(rect, fill, border); return; }
            // A gold border maps to FantasyTheme.Gold rather than to Heading, which WorkspaceColor
            // would otherwise return for gold.
            fantasyTheme.WorkPanel(rect, border == PanelTheme.Gold ? FantasyTheme.Gold : WorkspaceColor(border));
        }
    }
}
