/*
 * Draws the importer sidebar on every IMGUI event. It animates the slide-in, sizes fonts from the
 * layout density, and then either hands the whole frame to the fantasy-themed sidebar or paints
 * the classic panel. The classic panel sends the trading and map-draft tabs to their own drawers.
 * Otherwise it draws the base and settings pickers, room search, results table, description with
 * participant summary, apply button and status line. Fields such as the dropdown flags, selected
 * index, scroll offsets and pending task handles persist between frames and decide which controls
 * are enabled. Helpers at the end fit text, draw contact links with lazily loaded embedded icons,
 * and resolve display names for settings, heroes and factions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace QuavoNor.DraftBridge;

internal sealed partial class ImportWindowState
{
    /// <summary>
    /// Layout and input share one pass per event, so the order of steps matters: dropdown clicks
    /// are hit-tested and consumed before the controls under the list are drawn, and leftover
    /// pointer events are swallowed at the very end.
    /// </summary>
    private void DrawPanelContent()
    {
        if (disposed) return;
        // Fantasy UI with Standard motion, or with no Feedback at all, animates in 0.18 s. Any
        // other fantasy motion level uses 1e-6 s, which is effectively instant. The classic panel
        // uses 0.28 s.
        motion.Duration = Plugin.FantasyUI
            ? (fantasyTheme.Feedback?.Options.Motion ?? FantasyMotionLevel.Standard) == FantasyMotionLevel.Standard ? .18 : 1e-6
            : .28;
        // On the first visible fantasy frame, Standard motion restarts closed so it can slide open
        // after the first real repaint. Other levels, including a missing Feedback, snap open and
        // are marked painted at once.
        if (visible && FantasyWorkspace && !fantasyPainted)
        {
            if (fantasyTheme.Feedback?.Options.Motion == FantasyMotionLevel.Standard) motion.Reset(false, Now);
            else { motion.Reset(true, Now); fantasyPainted = true; }
        }
        double reveal = motion.Value(Now);
        // While closing, the panel keeps drawing with controls disabled until reveal drops below
        // .001. After that nothing is drawn at all.
        if (!visible && reveal < .001) return;
        // The font scope is disposed when the method exits, so it also covers the early returns
        // below.
        using var _ = PanelTheme.UseFont("Regular");
        Plugin.RefreshLanguage();
        var bounds = SidebarBounds.At(Screen.width, Screen.height, reveal, Plugin.FantasyUI);
        var panelX = (float)bounds.X;
        // Layout rects are panel-relative only horizontally: Place adds panelX to X, while Y,
        // width and height pass through unchanged.
        Rect Place(PanelRect rect) => new(panelX + (float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);
        var panelWidth = (float)bounds.Width;
        var panelHeight = (float)bounds.Height;
        // Scrollbar space is at least 12 px, even when the skin reports a narrower or zero fixed
        // width.
        var layout = new ImporterPanelLayout(panelWidth, panelHeight, Math.Max(12f, GUI.skin.verticalScrollbar.fixedWidth));
        var density = (float)layout.Density;
        var scrollbarSpace = (float)layout.ScrollbarSpace;
        // Panel width over 38 is clamped to 12–17, scaled by density and floored at 9. Example:
        // panel 570, density 1 gives 15. Panel 300 clamps to 12, and density .7 gives 8.4, so 8 is
        // raised to 9.
        var baseSize = Math.Max(9, (int)(Math.Clamp(panelWidth / 38f, 12f, 17f) * density));
        // Styles are created once, but their font sizes are reassigned every frame because density
        // follows the current screen size.
        label ??= PanelTheme.Style(15);
        button ??= PanelTheme.Style(14, false, true);
        field ??= PanelTheme.Style(15);
        heading ??= PanelTheme.Style(18, true);
        searchHeading ??= PanelTheme.Style(12, true);
        updateLabel ??= PanelTheme.Style(15);
        contactHeading ??= PanelTheme.Style(18, true);
        linkHit ??= new GUIStyle();
        accountHeading ??= PanelTheme.Style(18, true);
        tabHeading ??= PanelTheme.Style(18, true);
        scrollbar ??= GUI.skin.verticalScrollbar;
        label.fontSize = button.fontSize = baseSize;
        field.fontSize = baseSize + 1;
        // The heading is capped both by baseSize + 2 and by 80% of the title row, with a floor of
        // 7. Example: baseSize 15 and title height 20 give min(17, 16) = 16.
        heading.fontSize = Math.Max(7, Math.Min(baseSize + 2, (int)(layout.Title.Height * .8)));
        searchHeading.fontSize = Math.Max(7, Math.Min(baseSize - 2, (int)(layout.SearchCaption.Height * .8)));
        updateLabel.fontSize = baseSize;
        contactHeading.fontSize = baseSize + 2;
        accountHeading.fontSize = Math.Min(baseSize + 4, Math.Max(7, (int)(layout.Account.Height * .55)));
        tabHeading.fontSize = Math.Min(baseSize + 3, Math.Max(7, (int)(layout.Tab.Height * .65)));
        // The fantasy path tags its context with the active tab. It disables the sidebar while a
        // feedback-settings or logout overlay is open, restores GUI.enabled, then draws those
        // overlays afterwards so they stay on top and clickable.
        if (Plugin.FantasyUI && fantasyTheme.Ready)
        {
            fantasyTheme.Context = "sidebar:" + (mapDraftTab ? "draft" : tradingTab ? "trade" : "generator");
            var enabled = GUI.enabled;
            GUI.enabled = enabled && !feedbackSettingsOpen && !logoutConfirmOpen;
            DrawFantasySidebar(new Rect(panelX, 0, panelWidth, panelHeight));
            GUI.enabled = enabled;
            // The open animation starts only after a Repaint has actually drawn the fantasy
            // sidebar, pairing with the closed reset done above.
            if (visible && !fantasyPainted && Event.current.type == EventType.Repaint)
            {
                fantasyPainted = true;
                motion.SetOpen(true, Now);
            }
            if (feedbackSettingsOpen) DrawFeedbackSettings();
            if (logoutConfirmOpen) DrawLogoutConfirm();
            return;
        }
        var previousEnabled = GUI.enabled;
        // Every classic control goes inert once visible is false, while the panel still animates
        // out.
        GUI.enabled = previousEnabled && visible;
        UiPanel(new Rect(panelX, 0, panelWidth, panelHeight), PanelTheme.Background, PanelTheme.Border);
        PanelTheme.Fill(new Rect(panelX, 0, 3, panelHeight), PanelTheme.Gold);
        DrawLogo(Place(layout.Logo));
        DrawLabel(Place(layout.Title), T("title", "0.5.20"), heading);
        // The toggle's caption is the language it switches to. The button is fixed at 30 px wide
        // and its height scales with density.
        if (Click(new Rect(panelX + panelWidth - 78, 8 * density, 30, 26 * density), Plugin.Language == "ru" ? "EN" : "RU", button))
            Plugin.SetLanguage(Plugin.Language == "ru" ? "en" : "ru");
        if (Click(new Rect(panelX + panelWidth - 42, 8 * density, 30, 26 * density), "×", button))
            ClosePanel();
        // Message precedence: an active download first, then an offer that lacks the bootstrap,
        // else the stored status key. The offered version, or an empty string, is passed as the
        // format argument.
        string updateText = updateDownload is not null ? "update_downloading" : updateOffer is not null && !BootstrapPresent ? "update_bootstrap_missing" : updateStatus;
        var updateOfferVersion = updateOffer?.Release.Version;
        var updateRect = Place(layout.Update);
        // Red when a restart is required or any offer exists, green for the "update_latest"
        // status, muted otherwise.
        updateLabel.normal.textColor = restartRequired || updateOffer is not null ? PanelTheme.UpdateRed : updateStatus == "update_latest" ? PanelTheme.CurrentGreen : PanelTheme.Muted;
        DrawSingleLine(updateRect, T(updateText, updateOfferVersion ?? ""), updateLabel);
        GUI.enabled = previousEnabled && visible;
        var startup = Place(layout.Startup);
        // The check glyph takes the first 28 px, so the label wraps within the remaining width.
        var startupLabel = (Plugin.ShowAtStartup ? "☑ " : "☐ ") + WrapText(T("show_startup"), (float)layout.Startup.Width - 28f, baseSize, 10);
        if (Click(startup, startupLabel, label))
        {
            Plugin.SetShowAtStartup(!Plugin.ShowAtStartup);
            status = T("startup_saved");
        }
        var account = Place(layout.Account);
        if (profile is not null)
        {
            // The avatar square is 4 px shorter than the account row. Without a texture, the first
            // character of the name is shown, or "?" for an empty name.
            var avatarSize = account.height - 4;
            if (avatar is not null)
                GUI.DrawTexture(new Rect(account.x, account.y + 2, avatarSize, avatarSize), avatar, ScaleMode.ScaleToFit, true);
            else
                DrawLabel(new Rect(account.x + 8, account.y + 6, avatarSize, avatarSize), profile.Name.Length == 0 ? "?" : profile.Name[..1], heading);
            // 100 px is reserved for the 82 px logout button and its gap. The character limit
            // assumes each glyph is .65 of the font size. Example: width 200 at size 19 allows 16
            // characters, never fewer than 4.
            var nameWidth = account.width - avatarSize - 100;
            DrawLabel(new Rect(account.x + avatarSize + 10, account.y + 8 * density, nameWidth, account.height - 8 * density),
                Short(profile.Name, Math.Max(4, (int)(nameWidth / (accountHeading.fontSize * .65f)))), accountHeading);
            // Logout is disabled while a sign-in, restore or another logout is pending, so account
            // calls never overlap.
            GUI.enabled = previousEnabled && visible && accountTask is null && logoutTask is null;
            if (Click(new Rect(account.xMax - 82, account.y + 4 * density, 82, 32 * density), T("account_logout"), button))
            {
                avatarTask = null;
                // The lifetime token governs whether the task starts and cancels the logout
                // request itself.
                var accountToken = lifetime.Token;
                logoutTask = Task.Run(async () => await this.account.Logout(accountToken), accountToken);
            }
        }
        else
        {
            // The button stays enabled while signingIn so it can act as cancel. It is disabled
            // during a restore (accountTask set without signingIn) or a logout. Its caption
            // follows the same three states.
            GUI.enabled = previousEnabled && visible && (accountTask is null || signingIn) && logoutTask is null;
            if (Click(new Rect(account.x, account.y + 4 * density, account.width, 36 * density), T(signingIn ? "account_cancel_login" : accountTask is null ? "account_login" : "account_restoring"), button))
            {
                if (signingIn)
                {
                    loginCancellation?.Cancel();
                }
                else
                {
                    signingIn = true;
                    // The linked source lets both the cancel button and the window's lifetime end
                    // the login. The language is read here, on the UI thread, before the
                    // background task starts.
                    loginCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    var token = loginCancellation.Token;
                    var language = Plugin.Language;
                    accountTask = Task.Run(async () => await this.account.Login(language, url => Interlocked.Exchange(ref browserUrl, url), token), token);
                    status = T("account_browser");
                }
            }
        }
        GUI.enabled = previousEnabled && visible;
        var tab = Place(layout.Tab);
        // Tab widths are 46%, 25% and 29% of the row. Returning to the generator clears both tab
        // flags and the typing state, then starts its on-open search.
        if (DrawToolTab(new Rect(tab.x, tab.y, tab.width * .46f, tab.height), T("import_tab"), !tradingTab && !mapDraftTab))
        {
            mapDraftTab = tradingTab = false; tradeTyping = ""; typing = false; SearchGeneratorOnOpen();
        }
        if (DrawToolTab(new Rect(tab.x + tab.width * .46f, tab.y, tab.width * .25f, tab.height), T("trade_tab"), tradingTab && !mapDraftTab))
        {
            // Entering trading also closes both picker dropdowns, so no list is left hanging over
            // the trade view.
            mapDraftTab = false; tradingTab = true; tradeTyping = ""; typing = settingsListOpen = baseListOpen = false; OpenTrading();
        }
        if (DrawToolTab(new Rect(tab.x + tab.width * .71f, tab.y, tab.width * .29f, tab.height), T("map_draft_tab"), mapDraftTab)) SelectMapDraftTab();
        // The map-draft and trading tabs fill the area between the tab row and the advertisement
        // slot, draw contacts, restore GUI.enabled and return, so no generator control below runs
        // for them.
        if (mapDraftTab)
        {
            DrawMapDraftLanding(new Rect(panelX + 12, tab.yMax + 6, panelWidth - 24, (float)layout.Advertisement.Y - tab.yMax - 12));
            GUI.enabled = previousEnabled && visible;
            DrawContacts(layout, panelX, contactHeading, label);
            GUI.enabled = previousEnabled;
            return;
        }
        if (tradingTab)
        {
            DrawTrading(new Rect(panelX + 12, tab.yMax + 6, panelWidth - 24, (float)layout.Advertisement.Y - tab.yMax - 12));
            GUI.enabled = previousEnabled && visible;
            DrawContacts(layout, panelX, contactHeading, label);
            GUI.enabled = previousEnabled;
            return;
        }
        DrawLabel(Place(layout.BaseCaption), T("base_template"), label);
        DrawLabel(Place(layout.SettingsCaption), T("settings_selector"), label);
        // The pickers are blocked only while an import runs, not during a search request.
        GUI.enabled = previousEnabled && visible && importing is null;
        var baseRect = Place(layout.BaseButton);
        var currentBase = bases.FirstOrDefault(b => b.Id == baseId);
        // An unknown or not-yet-loaded baseId shows "…" on the button.
        var baseAction = currentBase?.Name ?? "…";
        if (Click(baseRect, WrapText(baseAction + " ▾", (float)layout.BaseButton.Width - 14f, baseSize, 10), button))
        {
            // Each picker toggles its own list and closes the other. Both share baseScroll, which
            // is reset to the top.
            baseListOpen = !baseListOpen;
            settingsListOpen = false;
            baseScroll = default;
        }
        var settingsRect = Place(layout.SettingsButton);
        var currentSettings = SettingsName(settingsId);
        if (Click(settingsRect, WrapText(currentSettings + " ▾", (float)layout.SettingsButton.Width - 14f, baseSize, 10), button))
        {
            settingsListOpen = !settingsListOpen;
            baseListOpen = false;
            baseScroll = default;
        }
        var dropdownOpen = baseListOpen || settingsListOpen;
        var asyncLocked = request is not null || importing is not null;
        // The settings list has one extra row: index 0 means no settings.
        var options = baseListOpen ? bases.Length : settingsChoices.Length + 1;
        var list = Place(layout.Dropdown(settingsListOpen, options));
        var click = Event.current;
        var uiPointer = UiPointer;
        // The list is painted last, so its clicks must be taken here first. Row index = (pointer y
        // − list top + scroll − 2) / (36 × density). Example: density 1, 80 px down, scroll 0
        // gives 78 / 36 = 2, the third option. Clicks in the scrollbar strip are left alone so the
        // list can scroll.
        if (dropdownOpen && click.type == EventType.MouseDown && click.button == 0)
        {
            if (list.Contains(uiPointer))
            {
                var index = (int)(((uiPointer.y - list.y + baseScroll.y) - 2) / (36 * density));
                if (uiPointer.x < list.xMax - scrollbarSpace && index >= 0 && index < options)
                {
                    if (baseListOpen)
                    {
                        baseId = bases[index].Id;
                        Plugin.SetBase(baseId);
                        status = T("selected_base", bases[index].Name);
                    }
                    else
                    {
                        // Settings rows are offset by one because row 0 stands for no settings.
                        settingsId = index == 0 ? 0 : settingsChoices[index - 1].Id;
                        RememberPreferences();
                        status = T("selected_settings", SettingsName(settingsId));
                    }
                    settingsListOpen = baseListOpen = false;
                    click.Use();
                }
            }
            else if (!baseRect.Contains(uiPointer) && !settingsRect.Contains(uiPointer))
            {
                settingsListOpen = baseListOpen = false;
                click.Use();
            }
        }
        // Search controls are disabled during a request or import and while a dropdown is open.
        GUI.enabled = previousEnabled && visible && !asyncLocked && !dropdownOpen;
        DrawLabel(Place(layout.SearchCaption), T("search_section"), searchHeading);
        var input = Place(layout.SearchField);
        // A true result moves keyboard entry to this field and clears any trade input, so only one
        // input collects keys.
        if (DrawPluginInput(input, "import_query", query, typing && tradeTyping.Length == 0, T("hint")))
        {
            typing = true;
            tradeTyping = "";
        }
        ReadKeyboard(asyncLocked || dropdownOpen || !visible || generationCode is not null);
        var searchButton = Place(layout.SearchButton);
        // Search also needs a loaded game. The button has no caption; the magnifier is drawn over
        // it in gold or muted to match its enabled state.
        if (Click(searchButton, "", button) && Plugin.Game is not null)
            BeginSearch();
        PanelTheme.Magnifier(searchButton, GUI.enabled ? PanelTheme.Gold : PanelTheme.Muted);
        GUI.enabled = previousEnabled && visible && !dropdownOpen;
        var headerRect = Place(layout.TableHeader);
        // Columns gives the room and date widths. The name column takes whatever remains of the
        // table content width, and dividers are drawn at both offsets.
        var columns = layout.Columns;
        var roomColumn = (float)columns.RoomIdWidth;
        var dateColumn = (float)columns.DateWidth;
        var dateOffset = roomColumn;
        var nameOffset = dateOffset + dateColumn;
        var tableContentWidth = (float)layout.TableContentWidth;
        UiPanel(headerRect, PanelTheme.Panel, PanelTheme.Border);
        DrawLabel(new Rect(headerRect.x + 5, headerRect.y + 3, roomColumn - 8, headerRect.height - 3), T("room_id"), label);
        DrawLabel(new Rect(headerRect.x + dateOffset + 4, headerRect.y + 3, dateColumn - 8, headerRect.height - 3), T("room_date"), label);
        DrawLabel(new Rect(headerRect.x + nameOffset + 4, headerRect.y + 3, tableContentWidth - nameOffset - 8, headerRect.height - 3), T("room_name"), label);
        PanelTheme.Fill(new Rect(headerRect.x + dateOffset, headerRect.y, 1, headerRect.height), PanelTheme.Border);
        PanelTheme.Fill(new Rect(headerRect.x + nameOffset, headerRect.y, 1, headerRect.height), PanelTheme.Border);
        var results = Place(layout.Results);
        var rowHeight = (float)layout.RowHeight;
        // A right-click on a row, outside the scrollbar strip, selects it and opens the map-draft
        // context menu for its room. It is handled before the scroll view begins, so the row index
        // adds scroll.y by hand.
        if (GUI.enabled && results.Contains(UiPointer) && UiPointer.x < results.xMax - scrollbarSpace && Event.current.type == EventType.MouseDown && Event.current.button == 1)
        {
            var index = (int)((UiPointer.y - results.y + scroll.y) / rowHeight);
            if (index >= 0 && index < this.results.Length)
            {
                selected = index;
                OpenMapDraftContext(this.results[index].RoomCode, UiPointer);
                Event.current.Use();
            }
        }
        // The content is at least as tall as the viewport, and only the vertical scrollbar is
        // forced.
        scroll = UiScroll(
            results,
            scroll,
            new Rect(0, 0, tableContentWidth, Math.Max(results.height, this.results.Length * rowHeight)),
            false,
            true,
            GUI.skin.horizontalScrollbar,
            scrollbar,
            GUI.skin.scrollView);
        // Only visible rows plus two spares are drawn. Example: row 30, scroll 95 gives first 3. A
        // 200 px view adds 6 + 2 rows, so last is 11, capped at the result count.
        var first = Math.Max(0, (int)(scroll.y / rowHeight));
        var last = Math.Min(this.results.Length, first + (int)(results.height / rowHeight) + 2);
        for (var i = first; i < last; i++)
        {
            var item = this.results[i];
            // Timestamps are shown in local time as dd.MM.yyyy HH:mm. An unparsable value leaves
            // the date cell empty.
            var updated = DateTimeOffset.TryParse(item.UpdatedAt, out var moment)
                ? moment.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
                : "";
            // Each row is one full-width button carrying only the check mark. The cell texts are
            // drawn over it afterwards. Selecting a row resets the description scroll.
            if (Click(new Rect(0, i * rowHeight, tableContentWidth, rowHeight - 3), i == selected ? "✓ " : "",
                button))
            {
                selected = i;
                descriptionScroll = default;
                status = T("selected_room", item.RoomCode);
            }
            DrawSingleLine(new Rect(5, i * rowHeight + 3 * density, roomColumn - 8, rowHeight - 4 * density), item.RoomCode, label);
            DrawSingleLine(new Rect(dateOffset + 4, i * rowHeight + 3 * density, dateColumn - 8, rowHeight - 4 * density), updated, label);
            DrawSingleLine(new Rect(nameOffset + 4, i * rowHeight + 3 * density, tableContentWidth - nameOffset - 8, rowHeight - 4 * density), item.Player1 + " vs " + item.Player2, label);
            PanelTheme.Fill(new Rect(dateOffset, i * rowHeight, 1, rowHeight - 3), PanelTheme.Border);
            PanelTheme.Fill(new Rect(nameOffset, i * rowHeight, 1, rowHeight - 3), PanelTheme.Border);
        }
        UiEndScroll(!dropdownOpen && generationCode is null && mapDraftContextCode is null && !mapDraftModalOpen);
        // The selection can outlive a new result list, so an out-of-range index yields no item.
        var selectedItem = selected >= 0 && selected < this.results.Length ? this.results[selected] : null;
        var descriptionText = Description(selectedItem);
        var descriptionRect = Place(layout.Description);
        var descriptionWidth = descriptionRect.width - scrollbarSpace;
        EnsureImportSummary(selectedItem);
        // The participant summary block (82 × density + 8) is reserved only when the selected room
        // has a Draft. The scroll content is the summary plus the wrapped description.
        var summaryHeight = selectedItem?.Draft is null ? 0 : 82 * density + 8;
        var textHeight = TextHeight(descriptionText, descriptionWidth - 12, baseSize) + 12;
        UiPanel(descriptionRect, PanelTheme.Panel, PanelTheme.Border);
        descriptionScroll = UiScroll(
            descriptionRect,
            descriptionScroll,
            new Rect(0, 0, descriptionWidth, Math.Max(descriptionRect.height, summaryHeight + textHeight)),
            false,
            true,
            GUI.skin.horizontalScrollbar,
            scrollbar,
            GUI.skin.scrollView);
        if (summaryHeight > 0)
        {
            var summaryRect = new Rect(3, 3, descriptionWidth - 6, 82 * density);
            // The summary is drawn only when the cached data belongs to this room code and is a
            // JSON object. Otherwise it shows the error text if a failure is recorded for the key,
            // or a loading text.
            if (importSummaryCode == selectedItem!.RoomCode && importSummaryData.ValueKind == JsonValueKind.Object)
                DrawParticipantsSummary(summaryRect, density, TradingParticipants.Build(importSummaryData, tradeAssets), new[] { false, false }, "import:" + selectedItem.RoomCode + ":");
            else DrawSingleLine(summaryRect, T(importSummaryErrors.ContainsKey(importSummaryKey) ? "trade_error" : "loading"), label);
        }
        DrawLabel(new Rect(6, 6 + summaryHeight, descriptionWidth - 12, textHeight), descriptionText, label);
        UiEndScroll(!dropdownOpen && generationCode is null && mapDraftContextCode is null && !mapDraftModalOpen);
        var apply = Place(layout.Apply);
        // Apply needs an idle panel, a closed dropdown, a selected room with a Draft, a game, a
        // base that exists in the list, and either no settings or loaded settings containing the
        // chosen id.
        GUI.enabled = previousEnabled && visible && !asyncLocked && !dropdownOpen && selectedItem?.Draft is not null && Plugin.Game is not null && bases.Any(b => b.Id == baseId) && (settingsId == 0 || settingsLoaded && settingsChoices.Any(c => c.Id == settingsId));
        DrawApplyRoomButton(apply, selectedItem?.RoomCode);
        GUI.enabled = previousEnabled && visible && !dropdownOpen;
        var statusRect = Place(layout.Status);
        // Without a game the status line always shows the disabled message instead of the last
        // status.
        var statusText = Plugin.Game is null ? T("disabled") : status;
        // While a request or import runs, a × at the right cancels it through the shared
        // cancellation source. The text width shrinks by 28 × density to make room.
        if (asyncLocked)
        {
            var close = new Rect(statusRect.xMax - 26 * density, statusRect.y + 3 * density, 22 * density, statusRect.height - 6 * density);
            if (UiHit(close, new GUIContent(""), linkHit))
                cancellation?.Cancel();
            UiText(close, new GUIContent("×"), label);
            statusRect.width -= 28 * density;
        }
        var statusTextRect = new Rect(statusRect.x + 5, statusRect.y + 2 * density, statusRect.width - 10, statusRect.height - 4 * density);
        UiText(statusTextRect, new GUIContent(FitTwo(statusText, statusTextRect.width, label)), label);
        GUI.enabled = previousEnabled && visible;
        DrawContacts(layout, panelX, contactHeading, label);
        GUI.enabled = previousEnabled && visible;
        // The open list is painted after everything else so it overlays the table and contacts. It
        // uses the same Dropdown rect as the hit-test above, and rows sit at i × 36 × density + 2,
        // matching that index formula.
        if (baseListOpen || settingsListOpen)
        {
            var templates = baseListOpen;
            var count = templates ? bases.Length : settingsChoices.Length + 1;
            var dropdown = Place(layout.Dropdown(!templates, count));
            UiPanel(dropdown, PanelTheme.Panel, PanelTheme.Gold);
            var content = dropdown.width - scrollbarSpace;
            baseScroll = UiScroll(dropdown, baseScroll, new Rect(0, 0, content, Math.Max(dropdown.height, count * 36 * density + 4)), false, true,
                GUI.skin.horizontalScrollbar, scrollbar, GUI.skin.scrollView);
            for (var i = 0; i < count; i++)
            {
                // ElementAtOrDefault maps a missing choice to id 0, so the list never indexes past
                // settingsChoices.
                var selectedOption = templates ? bases[i].Id == baseId : (i == 0 ? 0 : settingsChoices.ElementAtOrDefault(i - 1)?.Id ?? 0) == settingsId;
                var display = templates ? bases[i].Name : SettingsName(i == 0 ? 0 : settingsChoices.ElementAtOrDefault(i - 1)?.Id ?? 0);
                PanelTheme.Fill(new Rect(1, i * 36 * density + 2, content - 2, 34 * density), selectedOption ? PanelTheme.Rgb(0x2C2418) : PanelTheme.Panel);
                // The label length assumes each character is .6 of baseSize wide, with a minimum
                // of 4 characters.
                DrawLabel(new Rect(6, i * 36 * density + 4, content - 12, 32 * density), Short(display, Math.Max(4, (int)((content - 12) / (baseSize * .6)))), label);
            }
            UiEndScroll(true);
        }
        GUI.enabled = previousEnabled;
        // Remaining mouse and scroll events over the sidebar are consumed so they do not reach the
        // game underneath. This is skipped while a generation code, map-draft context or modal is
        // active.
        var contextInput = generationCode is null && mapDraftContextCode is null && !mapDraftModalOpen
            && bounds.Contains(UiPointer.x, UiPointer.y);
        if (contextInput && click.type is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag or EventType.ScrollWheel)
            click.Use();
    }

    /// <summary>Keeps a truncated status readable by falling back to two fitting lines.</summary>
    private static string FitTwo(string value, float width, GUIStyle style)
        => TextFit.TwoLines(value, width, text => style.CalcSize(new GUIContent(text)).x);
    /// <summary>
    /// Trims the text to what fits on one line of the rect's width, measured with the given style.
    /// </summary>
    private void DrawSingleLine(Rect rect, string text, GUIStyle style)
        => UiText(rect, new GUIContent(TextFit.SingleLine(text, rect.width, value => style.CalcSize(new GUIContent(value)).x)), style);

    /// <summary>
    /// Each contact cell is an invisible hit area that opens its URL, with an icon and two text
    /// lines. Icons are cached per id, including a null after a failed load, so a bad resource is
    /// tried only once.
    /// </summary>
    private void DrawContacts(ImporterPanelLayout layout, float x, GUIStyle title, GUIStyle subtitle)
    {
        var density = (float)layout.Density;
        for (var i = 0; i < Contacts.Length; i++)
        {
            var contact = Contacts[i];
            var cell = layout.Contact(i);
            var rect = new Rect(
                x + (float)cell.X,
                (float)cell.Y,
                (float)cell.Width,
                (float)cell.Height);
            if (UiHit(rect, new GUIContent(""), linkHit))
                Application.OpenURL(contact.Url);
            if (!contactIcons.TryGetValue(contact.Id, out var icon))
            {
                try { icon = LoadTexture("social-" + contact.Id + ".png"); }
                catch (Exception error) { Plugin.Instance.Log.LogWarning($"Contact icon: {error.GetType().Name}"); }
                contactIcons[contact.Id] = icon;
            }
            // The icon is at most 44 × density or 24% of the cell width. The 54 × density text
            // block is centered vertically: a 26 px title line, then the subtitle 28 px below.
            var size = Math.Min(44 * density, rect.width * .24f);
            var textTop = rect.y + (rect.height - 54 * density) / 2;
            if (icon is not null)
                GUI.DrawTexture(new Rect(rect.x, rect.y + (rect.height - size) / 2, size, size), icon, ScaleMode.ScaleToFit, true);
            var textX = rect.x + size + 10 * density;
            var textWidth = rect.xMax - textX;
            // The caller's shared styles are left-aligned only for these draws and then restored,
            // so their other users keep their alignment.
            var titleAlignment = title.alignment;
            title.alignment = TextAnchor.MiddleLeft;
            using (PanelTheme.UseFont("Bold")) DrawSingleLine(new Rect(textX, textTop, textWidth, 26 * density), T("contact_" + contact.Id), title);
            title.alignment = titleAlignment;
            var subtitleAlignment = subtitle.alignment;
            subtitle.alignment = TextAnchor.MiddleLeft;
            DrawSingleLine(new Rect(textX, textTop + 28 * density, textWidth, 26 * density), contact.Subtitle, subtitle);
            subtitle.alignment = subtitleAlignment;
        }
    }

    /// <summary>Loads only the small brand images used by the contact row.</summary>
    private static Texture2D LoadTexture(string resource)
    {
        // A missing resource throws; DrawContacts catches it, logs a warning and caches no icon.
        using var stream = typeof(ImportWindowState).Assembly.GetManifestResourceStream(resource) ?? throw new InvalidDataException("image_missing");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // The 2×2 texture is only a placeholder that LoadImage resizes. HideAndDontSave keeps it
        // out of the scene and out of automatic unloading.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
        // The image is decoded as non-readable. On failure the texture is destroyed before the
        // throw, so a rejected image leaves no live texture behind.
        if (!ImageConversion.LoadImage(texture, new Il2CppStructArray<byte>(memory.ToArray()), true))
        {
            UnityEngine.Object.Destroy(texture);
            throw new InvalidDataException("image_invalid");
        }
        return texture;
    }

    /// <summary>
    /// Reads the embedded contact list, matching JSON property names without regard to case.
    /// </summary>
    private static ContactLink[] LoadContacts()
    {
        using var stream = typeof(ImportWindowState).Assembly.GetManifestResourceStream("contacts.json")!;
        return JsonSerializer.Deserialize<ContactLink[]>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    /// <summary>
    /// Id 0 means no settings. A known id gives its Russian or English name by the current
    /// language. An id not in the loaded choices, for example before settings arrive, shows "…".
    /// </summary>
    private string SettingsName(int id) => id == 0
        ? T("no_settings")
        : settingsChoices.FirstOrDefault(p => p.Id == id) is { } choice ? (Plugin.Language == "ru" ? choice.Name : choice.NameEn) : "…";
    /// <summary>
    /// A null sid shows the in-game choice text. The hero flag picks the hero list over factions,
    /// and an unknown sid is shown as the raw sid.
    /// </summary>
    private string DisplayName(string? sid, bool hero)
    {
        if (sid is null) return T("game_choice");
        var names = hero ? this.names.Heroes : this.names.Factions;
        return names.FirstOrDefault(n => n.Sid == sid) is { } item ? (Plugin.Language == "ru" ? item.Name : item.NameEn) : sid;
    }
}
