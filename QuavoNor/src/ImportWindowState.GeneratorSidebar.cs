/*
 * Draws the generator sidebar of the overlay and its helpers. The sidebar holds base-template and
 * balance dropdowns, a room search box with a result list, a result panel with two player cards
 * and an optional details popup, a status footer, and an apply button. A click on an open dropdown
 * is handled at the start of the frame and consumed, so widgets drawn later never see it. The
 * popup itself is painted last so it sits on top. Hovered widgets write into fantasyHint, and
 * DrawFantasyTooltip shows that hint. The file also draws the contact icons and decides whether a
 * typed map-draft query joins a room.
 */
using QuavoNor.Core;
using System.Text.Json;
using UnityEngine;

namespace QuavoNor.DraftBridge;

internal sealed partial class ImportWindowState
{
    /// <summary>
    /// Layout regions are in unscaled units; PageRect multiplies them by the density d and offsets
    /// them by bounds. The selection and popup flags carry over between frames.
    /// </summary>
    private void DrawFantasyGenerator(Rect bounds, FantasySidebarLayout layout, float d, bool enabled)
    {
        Rect PageRect(PanelRect region) => new(bounds.x + (float)region.X * d, bounds.y + (float)region.Y * d, (float)region.Width * d, (float)region.Height * d);
        Rect popup = PageRect(layout.DetailsPopup);
        Rect detailsButton = new(bounds.x + (float)layout.Result.Right * d - 98f * d, bounds.y + (float)layout.Result.Y * d, 98f * d, 26f * d);
        // A mouse press outside both the popup and its toggle closes the details popup. The toggle
        // is excluded so that its own click flips the flag instead of closing and then reopening
        // the popup.
        if (fantasyDetailsOpen && Event.current.type == EventType.MouseDown && !popup.Contains(UiPointer) && !detailsButton.Contains(UiPointer)) fantasyDetailsOpen = false;
        // While the pointer is over an open details popup, the widgets beneath it are disabled so
        // they do not react through the popup.
        bool primaryEnabled = enabled && (!fantasyDetailsOpen || !popup.Contains(UiPointer));
        Rect settings = PageRect(layout.Settings);
        // The two buttons share the width left after 26*d of padding and gap, and the base button
        // gets 4*d extra. With width 300 and d=1, pairWidth is 137: the base button spans 8..149
        // and the balance button spans 159..296.
        float pairWidth = (settings.width - 26f * d) / 2f;
        Rect baseButton = new(settings.x + 8f * d, settings.y + 53f * d, pairWidth + 4f * d, 36f * d);
        Rect balanceButton = new(baseButton.xMax + 10f * d, baseButton.y, pairWidth, 36f * d);
        // The settings list has an extra first row meaning "no settings"; the base list has one
        // row per base.
        int popupCount = baseListOpen ? bases.Length : settingsChoices.Length + 1;
        Rect activeButton = settingsListOpen ? balanceButton : baseButton;
        // Height is 36*d per row plus 4*d, capped at 216*d. Three rows give 112*d; ten rows stop
        // at 216*d and scroll.
        Rect popupRect = new(activeButton.x, activeButton.yMax, activeButton.width, Math.Min(216f * d, popupCount * 36f * d + 4f * d));
        bool dropdownOpen = baseListOpen || settingsListOpen;
        var outsideEvent = Event.current;
        // This runs before any button is drawn, so Use() keeps a click on the popup from also
        // reaching the controls underneath it.
        if (primaryEnabled && dropdownOpen && outsideEvent.type == EventType.MouseDown && outsideEvent.button == 0)
        {
            if (popupRect.Contains(UiPointer))
            {
                // The row comes from the pointer offset plus scroll, minus the 2*d top padding,
                // divided by the 36*d pitch. With d=1, no scroll and the pointer 80 px below the
                // top, (80-2)/36 gives row 2.
                int row = (int)((UiPointer.y - popupRect.y + baseScroll.y - 2f * d) / (36f * d));
                // The rightmost 18*d is left to the scrollbar, which matches popupWidth below.
                if (UiPointer.x < popupRect.xMax - 18f * d && row >= 0 && row < popupCount)
                {
                    // Row 0 of the settings list stores id 0, meaning no settings; other rows are
                    // shifted by one into settingsChoices.
                    if (baseListOpen) { baseId = bases[row].Id; Plugin.SetBase(baseId); status = T("selected_base", bases[row].Name); }
                    else { settingsId = row == 0 ? 0 : settingsChoices[row - 1].Id; RememberPreferences(); status = T("selected_settings", SettingsName(settingsId)); }
                    fantasyTheme.Feedback?.Click("generator:dropdown:" + row, FantasyCue.Back);
                    // Both lists close after any pick, so only one dropdown can ever be open.
                    baseListOpen = settingsListOpen = false; outsideEvent.Use();
                }
            }
            else if (!baseButton.Contains(UiPointer) && !balanceButton.Contains(UiPointer))
            { baseListOpen = settingsListOpen = false; outsideEvent.Use(); }
        }
        fantasyTheme.Rule(settings);
        FantasyLine(new(settings.x, settings.y, settings.width, 26f * d), T("fantasy_match_settings"), fantasyHeading);
        FantasyCenteredLine(new(baseButton.x, settings.y + 30f * d, baseButton.width, 22f * d), T("base_template"), fantasySmall);
        FantasyCenteredLine(new(balanceButton.x, settings.y + 30f * d, balanceButton.width, 22f * d), T("settings_selector"), fantasySmall);
        // The base dropdown is disabled while an import runs or when the catalog is empty.
        GUI.enabled = primaryEnabled && importing == null && bases.Length > 0;
        // Opening one list closes the other list and the details popup. The scroll is reset
        // because both lists share baseScroll.
        if (FantasyDropdown(baseButton, bases.FirstOrDefault(b => b.Id == baseId)?.Name ?? "…", fantasyButton, "generator:base", baseListOpen))
        { fantasyDetailsOpen = false; baseListOpen = !baseListOpen; settingsListOpen = false; baseScroll = default; }
        GUI.enabled = primaryEnabled && importing == null && settingsLoaded;
        if (FantasyDropdown(balanceButton, SettingsName(settingsId), fantasyButton, "generator:settings", settingsListOpen))
        { fantasyDetailsOpen = false; settingsListOpen = !settingsListOpen; baseListOpen = false; baseScroll = default; }
        // Recomputed after the toggles so that the rest of this frame sees the new open state.
        dropdownOpen = baseListOpen || settingsListOpen;
        bool loading = request != null || importing != null;
        Rect search = PageRect(layout.Search);
        fantasyTheme.Rule(search);
        GUI.enabled = primaryEnabled && !loading && !dropdownOpen;
        FantasySectionHeader(new(search.x, search.y, search.width, 26f * d), T("search_section"), request != null ? T("loading") : T("found", results.Length));
        Rect input = new(search.x, search.y + 34f * d, search.width - 48f * d, 36f * d);
        // The shared field style gets a larger font only for this input and is restored right
        // after.
        int savedFieldSize = field.fontSize;
        field.fontSize = FantasyTheme.Type.Size(17, d);
        // The input counts as focused only while typing with no trade text pending; activating it
        // clears tradeTyping.
        if (DrawPluginInput(input, "import_query", query, typing && tradeTyping.Length == 0, T("hint"), true)) { typing = true; tradeTyping = ""; }
        field.fontSize = savedFieldSize;
        ReadKeyboard(loading || dropdownOpen || !visible || generationCode != null);
        Rect searchButton = new(input.xMax + 6f * d, input.y, 40f * d, input.height);
        // A search starts only when a game is present. While a request is running, the button
        // shows "…" with a different image.
        if (fantasyTheme.FantasyButton(searchButton, request != null ? "…" : "", fantasyButton, "search", false, false, request != null ? "input_field" : "icon_search") && Plugin.Game != null) BeginSearch();
        if (searchButton.Contains(UiPointer)) fantasyHint = T("fantasy_search");
        // A local snapshot, so the entries and the context-menu callback index the same array even
        // if results is replaced.
        SearchItem[] loaded = results;
        // UpdatedAt is parsed, converted to local time and formatted with the invariant culture as
        // dd.MM.yyyy HH:mm. Text that does not parse shows an empty date.
        FantasyRoomEntry[] rooms = loaded.Select(item => new FantasyRoomEntry(item.RoomCode, $"{item.Player1} vs {item.Player2}", DateTimeOffset.TryParse(item.UpdatedAt, out DateTimeOffset utc) ? utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "", "")).ToArray();
        GUI.enabled = primaryEnabled && !dropdownOpen;
        // The empty-list text is the hint when the query is empty, otherwise the status, otherwise
        // "no results".
        FantasyRoomList(PageRect(layout.RoomList), layout, rooms, ref scroll, "generator:rooms", selected >= 0 && selected < loaded.Length ? loaded[selected].RoomCode : "", row => Select(row, false), query.Value.Length == 0 ? T("hint") : status.Length > 0 ? status : T("no_results"), request != null, null, (row, point) => OpenMapDraftContext(loaded[row].RoomCode, point), FantasyError(status) ? FantasyRoomTone.Error : FantasyRoomTone.Normal);

        float scrollbarWidth = 18f * d;
        // An out-of-range index, such as -1 or a shrunk result set, yields no selected room.
        SearchItem selectedRoom = selected >= 0 && selected < results.Length ? results[selected] : null;
        EnsureImportSummary(selectedRoom);
        DrawFantasyResult(bounds, layout, selectedRoom, d, enabled && !dropdownOpen);
        // Gives the first reason the draft cannot be applied, checked in this order; an empty
        // string means ready. Settings id 0 always passes the settings check.
        string readiness = Plugin.Game == null ? T("disabled") : loading ? T("loading") : selectedRoom == null ? T("fantasy_choose_room") : selectedRoom.Draft == null ? Description(selectedRoom) : !bases.Any(b => b.Id == baseId) ? T("catalog_error") : settingsId != 0 && (!settingsLoaded || !settingsChoices.Any(c => c.Id == settingsId)) ? T("settings_catalog_error") : "";
        GUI.enabled = primaryEnabled && !dropdownOpen;
        Rect statusRect = PageRect(layout.Status);
        fantasySmall.normal.textColor = FantasyError(status) ? FantasyTheme.Error : readiness.Length > 0 ? FantasyTheme.Muted : FantasyTheme.Success;
        // True when the status only repeats the automatic "found" or "selected room" message, so
        // the footer can show readiness instead.
        bool statusIsResult = status == T("found", results.Length) || selectedRoom != null && status == T("selected_room", selectedRoom.RoomCode);
        // While loading the footer reads "loading". An automatic or empty status shows the
        // readiness text. Status X with readiness Y gives "X · Y", and identical texts are shown
        // once.
        string footer = loading ? T("loading") : statusIsResult || status.Length == 0 ? readiness : readiness.Length == 0 || status == readiness ? status : status + " · " + readiness;
        FantasyLabel(new(statusRect.x + 3f * d, statusRect.y, statusRect.width - 40f * d, statusRect.height), FantasyFitTwo(footer, statusRect.width - 40f * d, fantasySmall), fantasySmall);
        // fantasySmall is shared, so its colour goes back to muted for later users.
        fantasySmall.normal.textColor = FantasyTheme.Muted;
        // The cancel cross appears only while a request or import is in progress.
        if (loading && fantasyTheme.FantasyButton(new(statusRect.xMax - 30f * d, statusRect.y, 30f * d, 28f * d), "×", fantasyButton, "cancel")) cancellation?.Cancel();

        Rect apply = PageRect(layout.Apply);
        // Apply is clickable only when readiness is empty.
        GUI.enabled = primaryEnabled && !dropdownOpen && readiness.Length == 0;
        // The shared button style is swapped to the primary style; finally restores it even if
        // drawing throws.
        GUIStyle saved = button;
        button = fantasyPrimary;
        try { DrawApplyRoomButton(apply, selectedRoom?.RoomCode, true); }
        finally { button = saved; }
        // On hover, a disabled apply button explains why it is disabled.
        if (enabled && apply.Contains(UiPointer) && readiness.Length > 0) fantasyHint = readiness;
        GUI.enabled = primaryEnabled;
        // Drawn last so the list paints over the search and result widgets. The geometry matches
        // the hit test at the top but is rebuilt because the toggles may have changed state this
        // frame.
        if (baseListOpen || settingsListOpen)
        {
            bool settingsOpen = settingsListOpen;
            int count = settingsOpen ? settingsChoices.Length + 1 : bases.Length;
            Rect active = settingsOpen ? balanceButton : baseButton;
            Rect rect = new(active.x, active.yMax, active.width, Math.Min(216f * d, count * 36f * d + 4f * d));
            fantasyTheme.DropdownPanel(rect);
            // Subtracts an 18*d strip for the scrollbar, which the click hit test also skips.
            float popupWidth = rect.width - scrollbarWidth;
            baseScroll = fantasyTheme.BeginScroll(rect, baseScroll, new(0, 0, popupWidth, Math.Max(rect.height, count * 36f * d + 4f * d)), "settings-popup", enabled);
            for (int row = 0; row < count; row++)
            {
                // Rows sit 36*d apart from 2*d down and are 34*d tall, the same pitch the click
                // handler divides by.
                Rect option = new(0, 2f * d + row * 36f * d, popupWidth, 34f * d);
                string text = settingsOpen ? row == 0 ? T("no_settings") : SettingsName(settingsChoices[row - 1].Id) : bases[row].Name;
                FantasyDropdownRow(option, text, "generator:dropdown:" + row, settingsOpen ? settingsId == (row == 0 ? 0 : settingsChoices[row - 1].Id) : baseId == bases[row].Id);
            }
            UiEndScroll(enabled);
        }
    }
    /// <summary>
    /// Shows the selected room as player cards when it has a draft; otherwise it shows its
    /// description. The details popup is laid over this area.
    /// </summary>
    private void DrawFantasyResult(Rect bounds, FantasySidebarLayout layout, SearchItem item, float d, bool enabled)
    {
        Rect result = new(bounds.x + (float)layout.Result.X * d, bounds.y + (float)layout.Result.Y * d, (float)layout.Result.Width * d, (float)layout.Result.Height * d);
        string detail = Description(item);
        GUI.enabled = enabled;
        FantasyLine(new(result.x, result.y, result.width - 100f * d, 26f * d), T("fantasy_room_result"), fantasyHeading);
        if (item != null && fantasyTheme.FantasyButton(new(result.xMax - 98f * d, result.y, 98f * d, 26f * d), T("fantasy_details"), fantasySmall, "details", false, false, "input_field"))
            fantasyDetailsOpen = !fantasyDetailsOpen;
        if (item?.Draft is Draft draft)
        {
            // Players are ordered by Owner and at most two are shown.
            DraftPlayer[] rows = draft.Players.OrderBy(p => p.Owner).Take(2).ToArray();
            // Gold balances come only from a cached summary for this same room that is a JSON
            // object. Otherwise the list is empty and each balance shows "—".
            TradingParticipant[] trading = importSummaryCode == item.RoomCode && importSummaryData.ValueKind == JsonValueKind.Object
                ? TradingParticipants.Build(importSummaryData, tradeAssets) : [];
            // If any player is gold-only, both cards use the gold-only frames and inner layout.
            bool goldOnly = rows.Any(p => p.IsGoldOnly);
            PanelRect[] cardFrames = layout.PlayerCards(goldOnly);
            for (int index = 0; index < rows.Length; index++)
            {
                DraftPlayer p = rows[index];
                Rect card = new(bounds.x + (float)cardFrames[index].X * d, bounds.y + (float)cardFrames[index].Y * d, (float)cardFrames[index].Width * d, (float)cardFrames[index].Height * d);
                // Offsets card-relative regions by the card position; FantasyPlayerCardLayout is
                // given d, so these regions are not rescaled here.
                Rect Rect(PanelRect region) => new(card.x + (float)region.X, card.y + (float)region.Y, (float)region.Width, (float)region.Height);
                fantasyTheme.FantasyPlayerCard(card, p.Owner == 1);
                // The faction number is the 1-based position in this list; a null or unknown
                // faction gives IndexOf -1, so 0.
                int faction = Array.IndexOf(new[] { "human", "undead", "unfrozen", "nature", "demon", "dungeon" }, p.FactionSid) + 1;
                string factionParts = faction.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The hero image key is the faction number followed by the last '_' segment padded
                // to two digits. Faction "undead" with hero segment 7 gives "207". A non-numeric
                // tail gives an empty key and no hero image.
                string heroParts = p.HeroSid != null && int.TryParse(p.HeroSid.Split('_').Last(), out int hero) ? factionParts + hero.ToString("00", System.Globalization.CultureInfo.InvariantCulture) : "";
                // A participant is matched by player number, falling back to the same position in
                // the list.
                var participant = trading.FirstOrDefault(t => t.Player == p.Owner) ?? trading.ElementAtOrDefault(index);
                string amount = participant?.Balance.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
                // The format gives 250 as "+250", -40 as "-40" and 0 as "0".
                string delta = p.GoldDelta.ToString("+#;-#;0", System.Globalization.CultureInfo.CurrentCulture);
                var cardLayout = new FantasyPlayerCardLayout(card.width, card.height, d, goldOnly);
                fantasyTheme.Typography.Draw(Rect(cardLayout.Nick), FantasyFitTwo(p.Name, (float)cardLayout.Nick.Width, fantasyNick), fantasyNick);
                fantasyTheme.Rule(Rect(cardLayout.TopRule));
                fantasyTheme.Rule(Rect(cardLayout.BottomRule));
                if (p.FactionSid != null) DrawTradeImages(Rect(cardLayout.FactionIcon), factionParts, "faction");
                if (heroParts.Length > 0) DrawTradeImages(Rect(cardLayout.HeroIcon), heroParts, "hero");
                // The font size is changed only for the faction and hero names and restored after
                // them.
                int smallSize = fantasySmall.fontSize;
                fantasySmall.fontSize = FantasyTheme.Type.Size(14, d);
                FantasyLine(Rect(cardLayout.FactionName), DisplayName(p.FactionSid, false), fantasySmall);
                if (goldOnly) FantasyLine(Rect(cardLayout.HeroName), DisplayName(p.HeroSid, true), fantasySmall);
                else fantasyTheme.Typography.Draw(Rect(cardLayout.HeroName), FantasyFitTwo(DisplayName(p.HeroSid, true), (float)cardLayout.HeroName.Width, fantasySmall), fantasySmall);
                fantasySmall.fontSize = smallSize;
                FantasyLine(Rect(cardLayout.Caption), T("fantasy_gold_balance"), fantasyPlayerCaption);
                Rect balanceCell = Rect(cardLayout.Balance);
                int balanceSize = fantasyNumber.fontSize;
                using (fantasyTheme.Typography.Use(fantasyNumber))
                {
                    while (fantasyNumber.fontSize > FantasyTheme.Type.Size(16, d) && fantasyNumber.CalcSize(new(amount)).x > balanceCell.width - 28f * d) fantasyNumber.fontSize--;
                    float numberWidth = fantasyNumber.CalcSize(new(amount)).x;
                    // Centres the 24*d gold icon, a 4*d gap and the number as one group within the
                    // cell.
                    float groupLeft = balanceCell.x + (balanceCell.width - numberWidth - 28f * d) / 2f;
                    DrawTradeImages(new(groupLeft, balanceCell.y + 4f * d, 24f * d, 24f * d), "gold", "gold");
                    FantasyLine(new(groupLeft + 28f * d, balanceCell.y, numberWidth + 1f * d, balanceCell.height), amount, fantasyNumber);
                }
                fantasyNumber.fontSize = balanceSize;
                fantasyDelta.normal.textColor = p.GoldDelta > 0 ? FantasyTheme.Success : p.GoldDelta < 0 ? FantasyTheme.Error : FantasyTheme.Muted;
                FantasyLine(Rect(cardLayout.Delta), delta, fantasyDelta);
                if (Hover(card)) fantasyHint = p.Name + "\n" + DisplayName(p.FactionSid, false) + " · " + DisplayName(p.HeroSid, true) + "\n" + T("trade_available") + ": " + amount + " · " + T("detail_gold", delta);
            }
        }
        else FantasyLabel(new(result.x + 8f * d, result.y + 36f * d, result.width - 16f * d, result.height - 44f * d), item == null ? T("fantasy_choose_room") : detail, fantasyText);
        // Details are a popup over the reserved result height; the player cards must not shift.
        if (fantasyDetailsOpen && item != null)
        {
            Rect popup = new(bounds.x + (float)layout.DetailsPopup.X * d, bounds.y + (float)layout.DetailsPopup.Y * d, (float)layout.DetailsPopup.Width * d, (float)layout.DetailsPopup.Height * d);
            PanelTheme.Fill(popup, PanelTheme.Rgb(0x101C2A));
            fantasyTheme.QuietPanel(popup);
            fantasyTheme.Rule(popup);
            float scrollViewport = popup.width - 38f * d;
            // Content height is the wrapped text height plus 8*d padding at the top and bottom.
            float detailsHeight = TextHeight(detail, scrollViewport, fantasySmall.fontSize) + 16f * d;
            fantasyDetailsScroll = fantasyTheme.BeginScroll(popup, fantasyDetailsScroll, new(0, 0, scrollViewport + 16f * d, Math.Max(popup.height, detailsHeight)), "details", enabled);
            FantasyLabel(new(8f * d, 8f * d, scrollViewport, detailsHeight - 16f * d), detail, fantasySmall);
            UiEndScroll(enabled);
        }
    }
    private void DrawFantasyTooltip(Rect bounds, FantasySidebarLayout layout, float d)
    {
        // No tooltip is drawn while a generation or a map-draft modal or context menu is open.
        if (generationCode != null || mapDraftModalOpen || mapDraftContextCode != null) return;
        // Stores d in workspaceDensity, then draws the tooltip across the whole screen.
        workspaceDensity = d;
        UiTooltip(new(0, 0, Screen.width, Screen.height), fantasyHint, fantasySmall, "", "");
    }

    /// <summary>
    /// Fits text into two lines, measuring each candidate with the style inside its typography
    /// scope.
    /// </summary>
    private string FantasyFitTwo(string text, float width, GUIStyle style)
    { using var _ = fantasyTheme.Typography.Use(style); return TextFit.TwoLines(text, width, value => style.CalcSize(new GUIContent(value)).x); }
    private void FantasyLine(Rect rect, string text, GUIStyle style)
    {
        using var _ = fantasyTheme.Typography.Use(style);
        // Text that does not fit on one line is shortened. When hovered, the full text goes to the
        // map-draft hover if that modal is open, otherwise to fantasyHint.
        string shown = TextFit.SingleLine(text, rect.width, value => style.CalcSize(new(value)).x);
        fantasyTheme.Typography.Draw(rect, shown, style);
        if (shown != text && Hover(rect)) { if (mapDraftModalOpen) mapDraftHover = text; else fantasyHint = text; }
    }
    private void FantasyLabel(Rect rect, string text, GUIStyle style) => fantasyTheme.Typography.Draw(rect, WrapText(text, rect.width, style.fontSize, 10), style);

    private void DrawFantasyContacts(Rect rect, float d)
    {
        float iconSize = 36f * d, gap = 18f * d;
        // The icon row is centred: its total width is n*36*d plus (n-1)*18*d. With three contacts
        // at d=1 that is 144, so the row starts at x + (width-144)/2.
        float left = rect.x + (rect.width - (Contacts.Length * iconSize + (Contacts.Length - 1) * gap)) / 2f;
        for (int index = 0; index < Contacts.Length; index++)
        {
            ContactLink item = Contacts[index];
            Rect r = new(left + index * (iconSize + gap), rect.y, iconSize, rect.height);
            // Icons are cached per id. A failed load is cached as null, so the file is not retried
            // every frame and no icon is drawn.
            if (!contactIcons.TryGetValue(item.Id, out Texture2D icon))
            {
                try { icon = LoadTexture("social-" + item.Id + ".png"); }
                catch { icon = null; }
                contactIcons[item.Id] = icon;
            }
            // Clicking the icon opens the contact's URL.
            if (UiHit(r, new GUIContent(""), linkHit, "social:" + item.Id, FantasyCue.Back, true, source: "DrawFantasyContacts", line: 232)) Application.OpenURL(item.Url);
            if (icon is not null) GUI.DrawTexture(new(r.x + 3f * d, r.y + 3f * d, r.width - 6f * d, r.height - 6f * d), icon, ScaleMode.ScaleToFit, true);
            if (Hover(r)) fantasyHint = T("contact_" + item.Id) + " · " + item.Subtitle;
        }
    }

    /// <summary>
    /// Parses the map-draft query as an invitation. It joins when the query contains "://", when a
    /// token exists for the code, or when the code is in the history or lobby list. Otherwise it
    /// only resets the list scroll.
    /// </summary>
    private void SearchMapDraftRoomsFromInput()
    {
        try
        {
            var invitation = MapDraftClient.ParseInvitation(mapDraftRoomQuery);
            if (mapDraftRoomQuery.Contains("://", StringComparison.Ordinal) || mapDraftTokens.ContainsKey(invitation.Code) ||
                MapDraftRoomList.Filter(mapDraftHistory, mapDraftLobby, "").Any(r => TradeJson.Str(r, "roomCode") == invitation.Code))
            { mapDraftInvitation = mapDraftRoomQuery; JoinMapDraft(); }
            else
            {
                mapDraftAllScroll = default;
            }
        }
        catch (FormatException) { mapDraftAllScroll = default; }
    }
}
