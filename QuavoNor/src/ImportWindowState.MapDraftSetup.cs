/*
 * Draws the map-draft parts of an IMGUI window from the shared mapDraftData JSON: each side's
 * result card, the seat action buttons, the editable settings row and the framed draft cards. Each
 * slot-based drawer reads the "slots" array and draws nothing unless exactly two entries exist.
 * Each drawer has a fantasy-workspace branch and a plain branch with its own geometry. Buttons
 * never edit slot data directly: they send commands through MapDraftCommand or
 * SaveMapDraftSettings. Settings edits live in the mapDraft* fields until saved. GUI.enabled is
 * saved and restored around every gated control, so disabling one button does not disable the rest
 * of the frame.
 */
using System;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace QuavoNor.DraftBridge;

internal sealed partial class ImportWindowState
{
    /// <summary>
    /// Draws both sides next to each other, each in half of rect, with name, gold delta, readiness
    /// where shown, and three icons for color, faction and hero.
    /// </summary>
    private void DrawMapDraftResult(Rect rect, bool setup)
    {
        // Any slot count other than two returns before anything is drawn.
        JsonElement[] slots = TradeJson.Items(TradeJson.Get(mapDraftData, "slots"));
        if (slots.Length != 2)
        {
            return;
        }
        float half = rect.width / 2f;
        for (int slot = 0; slot < 2; slot++)
        {
            JsonElement player = slots[slot];
            // Only the plain branch uses left. For example, a width of 600 gives a half of 300, so
            // slot 1 starts at rect.x + 300.
            float left = rect.x + slot * half;
            // An empty name falls back to a numbered side label, so slot 0 shows as side 1.
            string playerName = TradeJson.Str(player, "name").Length > 0 ? TradeJson.Str(player, "name") : T("map_draft_side", (slot + 1));
            if (FantasyWorkspace)
            {
                // The layout helper returns the card's offsets relative to rect, so only x is
                // shifted here and y stays at rect.y.
                PanelRect card = FantasyPolishLayout.DraftPlayerCard(rect.width, rect.height, slot, setup);
                float width = (float)card.Width;
                float x = rect.x + (float)card.X;
                Rect cardRect = new(x, rect.y, width, (float)card.Height);
                fantasyTheme.FantasyPlayerCard(cardRect, slot == 0);
                // searchHeading is a shared style, so its alignment is saved and put back;
                // otherwise later headings drawn with it would stay centred.
                TextAnchor nameAlign = searchHeading.alignment;
                searchHeading.alignment = TextAnchor.MiddleCenter;
                DrawSingleLine(new Rect(x + 10f, rect.y + 5f, width - 50f, 24f), playerName, searchHeading);
                searchHeading.alignment = nameAlign;
                TradeMoney(new Rect(x + 10f, rect.y + 30f, width - 20f, 22f), TradeJson.Num(player, "goldDelta"), "", true, false);
                fantasyTheme.Readiness(new Rect(x + width - 32f, rect.y + 7f, 20f, 20f), TradeJson.Yes(player, "ready"));
                string[] keys = { "color", "faction", "hero" };
                for (int icon = 0; icon < 3; icon++)
                {
                    // The card width minus 24 is split into three equal columns. For example, a
                    // width of 300 gives 92 per icon, at offsets 8, 100 and 192.
                    MapDraftIcon(new Rect(x + icon * (width - 24f) / 3f + 8f, rect.y + 56f, (width - 24f) / 3f, rect.height - 60f), player, slot, keys[icon], setup);
                }
                // The marker appears only in hotseat play outside setup, over the slot that equals
                // mySlot.
                if (TradeJson.Yes(mapDraftData, "hotseat") && !setup && TradeJson.Num(mapDraftData, "mySlot") == slot)
                {
                    fantasyTheme.Rule(new Rect(x + 12f, rect.y + 2f, width - 24f, 2f));
                }
            }
            else
            {
                if (TradeJson.Yes(mapDraftData, "hotseat") && !setup && TradeJson.Num(mapDraftData, "mySlot") == slot)
                {
                    UiPanel(new Rect(left, rect.y - 2f, half - 4f, 23f), PanelTheme.Rgb(0x203324), PanelTheme.CurrentGreen);
                }
                DrawSingleLine(new Rect(left + 6f, rect.y, half - 112f, 20f), playerName, searchHeading);
                DrawTradeImages(new Rect(left + half - 103f, rect.y, 19f, 19f), "gold", "gold");
                // The format shows the sign explicitly: 25 becomes "+25", -10 becomes "-10" and 0
                // becomes "0".
                DrawSingleLine(new Rect(left + half - 79f, rect.y, 73f, 20f), TradeJson.Num(player, "goldDelta").ToString("+#;-#;0"), mapDraftSmall);
                string[] keys = { "color", "faction", "hero" };
                for (int icon = 0; icon < 3; icon++)
                {
                    // The plain icons share half minus 20. For example, a half of 300 gives icons
                    // about 93.3 wide, starting 6 pixels in.
                    MapDraftIcon(new Rect(left + icon * (half - 20f) / 3f + 6f, rect.y + 23f, (half - 20f) / 3f, rect.height - 23f), player, slot, keys[icon], setup);
                }
            }
        }
    }
    /// <summary>
    /// For each seat this draws one action area. An occupied seat gets a ready toggle during setup.
    /// A solo seat gets "add player" for the host. An empty seat gets "take seat" when the local
    /// user is unseated, and invite plus play-solo otherwise. A swap button follows.
    /// </summary>
    private void DrawMapDraftSeats(Rect rect, bool setup)
    {
        // Converts a layout rectangle given relative to rect into absolute window coordinates.
        Rect R(PanelRect p) => new(rect.x + (float)p.X, rect.y + (float)p.Y, (float)p.Width, (float)p.Height);
        JsonElement[] slots = TradeJson.Items(TradeJson.Get(mapDraftData, "slots"));
        if (slots.Length != 2)
        {
            return;
        }
        // A negative mySlot means the local user holds no seat, which is what the take-seat branch
        // tests.
        int mySlot = TradeJson.Num(mapDraftData, "mySlot");
        bool configured = TradeJson.Yes(mapDraftData, "configured");
        MapDraftSetupStage stage = MapDraftGuidance.Stage(mapDraftData);
        MapDraftSeatLayout layout = new(rect.width, rect.height, false);
        for (int slot = 0; slot < 2; slot++)
        {
            JsonElement player = slots[slot];
            Rect actionRect = R(layout.Actions[slot]);
            if (FantasyWorkspace)
            {
                // In the fantasy workspace the action area is inset 8 pixels on each side.
                actionRect.x += 8f;
                actionRect.width -= 16f;
            }
            if (TradeJson.Str(player, "memberId").Length > 0)
            {
                if (setup)
                {
                    bool enabled = GUI.enabled;
                    // Unsaved setting edits make the seat read as not ready, so the button offers
                    // "ready" again.
                    bool ready = TradeJson.Yes(player, "ready") && !mapDraftSettingsDirty;
                    // Only the local player's own seat is clickable. It also needs the room
                    // configured, no pending autosave read, and every seat either occupied or
                    // solo.
                    GUI.enabled = enabled && !mapDraftAutosave.RequiresRead &&
                        slot == mySlot && configured && slots.All(s => TradeJson.Str(s, "memberId").Length > 0 || TradeJson.Yes(s, "solo"));
                    // The own seat's label names the action a click would take. The other seat
                    // shows a plain ready label, with a check mark once that player is ready.
                    string text = slot == mySlot
                        ? T(ready ? "map_draft_not_ready" : "map_draft_ready")
                        : (ready ? "✓ " : "") + T("map_draft_ready");
                    MapDraftPulse(actionRect, stage == MapDraftSetupStage.FinalReadiness && !ready);
                    if (Click(actionRect, text, button, true, source: "DrawMapDraftSeats", line: 88))
                    {
                        // The ready toggle goes through saving the settings with true. The
                        // returned result is discarded.
                        SaveMapDraftSettings(true);
                    }
                    GUI.enabled = enabled;
                }
            }
            else if (TradeJson.Yes(player, "solo"))
            {
                // Only the host, during setup, can turn a solo seat back into an open seat.
                if (setup && TradeJson.Yes(mapDraftData, "host") && Click(actionRect, FitTwo(T("map_draft_add_player"), actionRect.width - 12f, button), button, false, source: "DrawMapDraftSeats", line: 91))
                {
                    MapDraftCommand(new { type = "solo", slotIndex = slot, value = false });
                }
            }
            else if (setup && mySlot < 0)
            {
                // This branch is reached only for an empty seat while the local user has no seat.
                // Taking the seat waits until the room is configured.
                bool enabled = GUI.enabled;
                GUI.enabled = enabled && configured;
                MapDraftPulse(actionRect, stage is MapDraftSetupStage.SetupReview or MapDraftSetupStage.WaitingForOpponent);
                if (Click(actionRect, T("map_draft_take_seat"), button, true, source: "DrawMapDraftSeats", line: 92))
                {
                    MapDraftCommand(new { type = "seat", slotIndex = slot });
                }
                GUI.enabled = enabled;
            }
            else if (setup)
            {
                // The area is split into two halves with an 8-pixel gap. For example, a width of
                // 208 gives two buttons of 100, the second at x + 108.
                Rect invite = new(actionRect.x, actionRect.y, (actionRect.width - 8f) / 2f, actionRect.height);
                MapDraftPulse(invite, stage == MapDraftSetupStage.WaitingForOpponent);
                if (Click(invite, T("map_draft_invite"), button, true, source: "DrawMapDraftSeats", line: 96))
                {
                    // The invite link is the current endpoint followed by the room's invitePath.
                    GUIUtility.systemCopyBuffer = PluginEndpoint.Current + TradeJson.Str(mapDraftData, "invitePath");
                    FeedbackCopied("draft-invite:" + mapDraftRoomCode);
                    mapDraftNotice = T("map_draft_invite_copied");
                }
                bool enabled = GUI.enabled;
                // Only the host may fill the empty seat as a hotseat solo player.
                GUI.enabled = enabled && TradeJson.Yes(mapDraftData, "host");
                if (Click(new Rect(actionRect.x + (actionRect.width + 8f) / 2f, actionRect.y, (actionRect.width - 8f) / 2f, actionRect.height), T("map_draft_play_solo"), button, false, source: "DrawMapDraftSeats", line: 97))
                {
                    MapDraftCommand(new { type = "solo", slotIndex = slot, value = true, hotseat = true });
                }
                GUI.enabled = enabled;
            }
        }
        // Swapping sides is offered only during setup, and only once the room is configured.
        if (setup)
        {
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && configured;
            if (Click(R(layout.Swap), "↔", button, source: "DrawMapDraftSeats", line: 100))
            {
                MapDraftCommand(new { type = "swap" });
            }
            GUI.enabled = enabled;
        }
    }
    /// <summary>
    /// Finds the catalog deckDetails entry whose key matches, reading name_en when the language is
    /// "en" and name otherwise. A missing name falls back to the standard-deck label for "Default",
    /// or else to the raw key.
    /// </summary>
    private string MapDraftDeckName(string deck)
    {
        JsonElement[] decks = TradeJson.Items(TradeJson.Get(mapDraftCatalog, "deckDetails"));
        string name = TradeJson.Str(decks.FirstOrDefault(d => TradeJson.Str(d, "key") == deck), Plugin.Language == "en" ? "name_en" : "name");
        return name.Length > 0 ? name : deck == "Default" ? T("map_draft_standard_deck") : deck;
    }
    /// <summary>
    /// Draws the dust, choices, timer, deck and hide-result controls, a reset button, the rules
    /// area and the browse and builder buttons. The plain branch puts labels on rect.y above the
    /// rows; the fantasy branch adds centred captions after the controls.
    /// </summary>
    private void DrawMapDraftSettings(Rect rect)
    {
        Rect R(PanelRect p) => new(rect.x + (float)p.X, rect.y + (float)p.Y, (float)p.Width, (float)p.Height);
        float fullWidth = rect.width, y = rect.y;
        bool enabled = GUI.enabled;
        MapDraftSettingsLayout layout = new(fullWidth, FantasyWorkspace);
        Rect dustRow = R(layout.Dust), choiceRow = R(layout.Choices), timerRow = R(layout.Timer), deckRow = R(layout.Deck), resetRow = R(layout.Reset);
        if (!FantasyWorkspace)
        {
            DrawSingleLine(new Rect(dustRow.x + 21f, y, dustRow.width - 21f, 20f), T("map_draft_start_dust"), mapDraftSmall);
        }
        if (!FantasyWorkspace && mapDraftDust != null)
        {
            GUI.DrawTexture(new Rect(dustRow.x, y + 1f, 18f, 18f), mapDraftDust, ScaleMode.ScaleToFit, true);
        }
        if (!FantasyWorkspace)
        {
            DrawSingleLine(new Rect(choiceRow.x, y, choiceRow.width, 20f), T("map_draft_choices"), mapDraftSmall);
        }
        if (Click(R(layout.TimerToggle), (mapDraftTimerEnabled ? "☑ " : "☐ ") + (FantasyWorkspace ? "" : T("map_draft_timer_enabled")), button, source: "DrawMapDraftSettings", line: 116))
        {
            mapDraftTimerEnabled = !mapDraftTimerEnabled;
        }
        mapDraftDustText = TradeLobbyInput(dustRow, "map_dust", mapDraftDustText, 5);
        mapDraftChoicesText = TradeLobbyInput(choiceRow, "map_choices", mapDraftChoicesText, 2);
        // The timer field is disabled while the timer toggle is off. The previous enabled state
        // comes back straight after.
        GUI.enabled = enabled && mapDraftTimerEnabled;
        mapDraftTimerText = TradeLobbyInput(FantasyWorkspace ? new Rect(timerRow.x + 32f, timerRow.y, timerRow.width - 32f, timerRow.height) : timerRow, "map_timer", mapDraftTimerText, 3);
        GUI.enabled = enabled;
        if (!FantasyWorkspace)
        {
            DrawSingleLine(new Rect(deckRow.x, y, deckRow.width, 20f), T("map_draft_deck"), mapDraftSmall);
        }
        // The dropdown shows the readable deck name, not the key, and a click opens the deck popup
        // anchored to this row.
        if (FantasyDropdown(deckRow, MapDraftDeckName(mapDraftDeck), button, "draft:deck", mapDraftPopup == "deck"))
        {
            OpenMapDraftPopup("deck", deckRow);
        }
        Rect hideRow = R(layout.HideResult);
        if (Click(FantasyWorkspace ? new Rect(hideRow.center.x - 14f, hideRow.y, 28f, hideRow.height) : hideRow, (mapDraftHideResult ? "☑ " : "☐ ") + (FantasyWorkspace ? "" : T("map_draft_hide_result")), button, source: "DrawMapDraftSettings", line: 122))
        {
            mapDraftHideResult = !mapDraftHideResult;
        }
        // In the fantasy workspace the atlas button is tried first. When TryAtlasButton returns
        // false, or outside fantasy, a plain Click is used instead, with an empty label in
        // fantasy.
        if ((FantasyWorkspace && fantasyTheme.TryAtlasButton(resetRow, "atlas6_reset", button, "draft:reset", out bool reset) ? reset : Click(resetRow, FantasyWorkspace ? "" : "↻", button, source: "DrawMapDraftSettings", line: 123)))
        {
            // Reset restores dust 100, choices 4, timer 40, the Default deck and a visible result.
            // The timer is switched on unless some seat is solo.
            mapDraftDustText = "100";
            mapDraftChoicesText = "4";
            mapDraftTimerText = "40";
            mapDraftTimerEnabled = !TradeJson.Items(TradeJson.Get(mapDraftData, "slots")).Any(p => TradeJson.Yes(p, "solo"));
            mapDraftDeck = "Default";
            mapDraftHideResult = false;
        }
        if (FantasyWorkspace)
        {
            DrawResetArrow(resetRow);
            CenterSettingCaption(dustRow, T("map_draft_start_dust"), "map_draft_dust_help");
            CenterSettingCaption(choiceRow, T("map_draft_choices"), "map_draft_choices_help");
            CenterSettingCaption(timerRow, T("map_draft_timer_enabled"), "map_draft_timer_help");
            CenterSettingCaption(deckRow, T("map_draft_deck"), "map_draft_deck_help");
            CenterSettingCaption(R(layout.HideResult), T("map_draft_hidden_draft"), "map_draft_hidden_help");
        }
        if (resetRow.Contains(UiPointer))
        {
            mapDraftHover = T("map_draft_reset_settings");
        }
        // Runs after every edit in this frame, so the dirty flag reflects them all.
        RefreshMapDraftSettingsDirty();
        // The rules area starts below the settings, at offset 78 in fantasy and 66 in plain, and
        // is never shorter than 24. For example, a plain rect height of 200 gives 90.
        DrawMapDraftRules(new Rect(rect.x, y + (FantasyWorkspace ? 78 : 66), fullWidth, Math.Max(24f, rect.height - (FantasyWorkspace ? 126 : 110))));
        // Browsing and building are disabled while mapDraftWork is set.
        GUI.enabled = enabled && mapDraftWork == null;
        // Both branches place the button 36 pixels above the bottom; only the height differs, 34
        // against 30. Each button takes half the width less an 8-pixel gap.
        Rect browseRect = new(rect.x, FantasyWorkspace ? rect.yMax - 36f : rect.yMax - 36f, (fullWidth - 8f) / 2f, FantasyWorkspace ? 34 : 30);
        if (Click(browseRect, T("map_draft_view_cards"), button, source: "DrawMapDraftSettings", line: 133))
        {
            OpenMapDraftBrowser(-1);
        }
        Rect builderRect = new(browseRect.xMax + 8f, browseRect.y, browseRect.width, browseRect.height);
        bool configured = TradeJson.Yes(mapDraftData, "configured");
        // While the room is not configured, hovering over the builder button shows an explanation.
        if (!configured && Hover(builderRect, true))
        {
            mapDraftHover = T("map_draft_builder_factions");
        }
        GUI.enabled = enabled && mapDraftWork == null && configured && TradeJson.Yes(mapDraftData, "host");
        if (Click(builderRect, T("map_draft_builder"), button, source: "DrawMapDraftSettings", line: 139))
        {
            // The builder command carries two empty pick lists, one per slot.
            MapDraftCommand(new { type = "builder", picks = new[] { Array.Empty<int>(), Array.Empty<int>() } });
        }
        GUI.enabled = enabled;
    }
    /// <summary>
    /// The frame colour comes from the cost. A "pick" mode draws a green highlight, any other
    /// non-empty mode a red one, and an empty mode none.
    /// </summary>
    private void DrawMapDraftCardFrame(Rect box, string mode, int cost)
    {
        Color c = PanelTheme.Rgb((int)MapDraftCardVisual.CostColor(cost));
        if (FantasyWorkspace)
        {
            fantasyTheme.FantasyCard(box, mode == "pick" ? FantasyTheme.Success : mode.Length > 0 ? FantasyTheme.Error : c, mode.Length > 0, true, cost);
            return;
        }
        // The outer panel is filled at 10% of the cost colour. The inner panel, inset 4 pixels,
        // has a 45% border.
        Color shadow = new(c.r * .1f, c.g * .1f, c.b * .1f, 1f);
        UiPanel(box, shadow, c);
        UiPanel(new Rect(box.x + 4f, box.y + 4f, box.width - 8f, box.height - 8f), shadow, new Color(c.r * .45f, c.g * .45f, c.b * .45f, 1f));
        // These arrays give the horizontal strokes of corner brackets, each 10 pixels long; the
        // next pair of arrays adds the matching vertical strokes.
        float[] xs = { box.x + 3f, box.xMax - 13f };
        float[] ys = { box.y + 3f, box.yMax - 4f };
        foreach (float x in xs)
        {
            foreach (float y in ys)
            {
                PanelTheme.Fill(new Rect(x, y, 10f, 1f), c);
            }
        }
        float[] cxs = { box.x + 3f, box.xMax - 4f };
        float[] cys = { box.y + 3f, box.yMax - 13f };
        foreach (float x in cxs)
        {
            foreach (float y in cys)
            {
                PanelTheme.Fill(new Rect(x, y, 1f, 10f), c);
            }
        }
        float ox = box.center.x, oy = box.y + 10f;
        // Draws a small diamond near the top centre, with row widths 1, 3, 5, 3 and 1.
        for (int t = -2; t <= 2; t++)
        {
            PanelTheme.Fill(new Rect(ox - (2 - Math.Abs(t)), oy + t, 1 + 2 * (2 - Math.Abs(t)), 1f), c);
        }
        if (cost == 50)
        {
            // Cost 50 overlays a larger light diamond with rows from 1 to 7 pixels wide.
            for (int t = -3; t <= 3; t++)
            {
                PanelTheme.Fill(new Rect(box.center.x - (3 - Math.Abs(t)), box.y + 10 + t, 1 + 2 * (3 - Math.Abs(t)), 1f), PanelTheme.Rgb(0xA9F5FF));
            }
        }
        if (cost == 30)
        {
            PanelTheme.Fill(new Rect(box.x + 6f, box.y + 6f, box.width - 12f, 1f), PanelTheme.Rgb(0xE4EAF0));
        }
        // The highlight is a 2-pixel border drawn just outside the box, so it does not cover the
        // frame.
        if (mode.Length > 0)
        {
            Color border = mode == "pick" ? PanelTheme.CurrentGreen : PanelTheme.UpdateRed;
            PanelTheme.Fill(new Rect(box.x - 2f, box.y - 2f, box.width + 4f, 2f), border);
            PanelTheme.Fill(new Rect(box.x - 2f, box.yMax, box.width + 4f, 2f), border);
            PanelTheme.Fill(new Rect(box.x - 2f, box.y - 2f, 2f, box.height + 4f), border);
            PanelTheme.Fill(new Rect(box.xMax, box.y - 2f, 2f, box.height + 4f), border);
        }
    }
}
