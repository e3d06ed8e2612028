/*
 * Draws the map-draft window body in one of two modes, chosen by the draft's status. When the
 * status is "finished", it shows each side's picked cards, an optional reveal vote, base-template
 * and settings dropdowns, a tempo-compensation toggle and the lobby button. Otherwise it shows the
 * live round: countdown, dust, hand, owned picks, and the confirm and finish buttons. All of this
 * is read from the mapDraftData JSON, and player actions go out through MapDraftCommand. The
 * dropdowns call OpenMapDraftPopup, which sets mapDraftPopup. DrawMapDraftPopup then lists the
 * matching options and writes the chosen one back into fields or sends it as a slot command.
 */
using System.Text.Json;
using Hex.UI;
using Il2Cpp;
using UnityEngine;

namespace QuavoNor.DraftBridge;

sealed partial class ImportWindowState
{
	void DrawMapDraftGame(Rect body)
	{
		JsonElement[] slots = TradeJson.Items(TradeJson.Get(mapDraftData, "slots"));
		var side = TradeJson.Num(mapDraftData, "mySlot");
		// Both branches index slots by side number, so nothing is drawn unless there are exactly
		// two slots.
		if (slots.Length != 2)
		{
			return;
		}
		if (TradeJson.Str(mapDraftData, "status") == "finished")
		{
			// Results stay hidden while the settings ask for hideResult and not everyone has
			// revealed; 34 px are then reserved for the reveal button.
			var hideResults = TradeJson.Yes(TradeJson.Get(mapDraftData, "settings"), "hideResult") && !TradeJson.Yes(mapDraftData, "allRevealed");
			var revealHeight = hideResults ? 34 : 0;
			// Example: body height 500 with hidden results gives (500 - 108 - 34) / 2 = 179 per
			// side row, and a card height of min(150, max(22, 147)) = 147.
			var rowHeight = (body.height - 108 - revealHeight) / 2;
			var cardHeight = Math.Min(150, Math.Max(22, rowHeight - 32));
			for (var s = 0; s < 2; s++)
			{
				var label = TradeJson.Str(slots[s], "name").Length > 0 ? TradeJson.Str(slots[s], "name") : T("map_draft_side", s + 1);
				// Cards not yet shown are the slot's pickCount minus the picks present, so this
				// number only appears in the label while something is still hidden.
				var remaining = TradeJson.Num(slots[s], "pickCount") - TradeJson.Items(TradeJson.Get(slots[s], "picks")).Length;
				if (hideResults && remaining > 0)
				{
					label += " · " + T("map_draft_hidden_cards", remaining);
				}
				DrawSingleLine(new(body.x, body.y + s * rowHeight, body.width, 21), label, mapDraftCardTitle);
				// Picks are listed newest first by their order value.
				var cards = TradeJson.Items(TradeJson.Get(slots[s], "picks")).OrderByDescending(v => TradeJson.Num(v, "order")).ToArray();
				// For the host in builder mode a placeholder entry with cardId 0 is put in front,
				// cards shrink by 34 px, and the slot index is passed; otherwise -1 is passed.
				var builderHost = TradeJson.Yes(mapDraftData, "builder") && TradeJson.Yes(mapDraftData, "host");
				if (builderHost)
				{
					cards = new[] { JsonSerializer.SerializeToElement(new { cardId = 0 }) }.Concat(cards).ToArray();
				}
				var rect = new Rect(body.x, body.y + s * rowHeight + 24, body.width, rowHeight - 24);
				// Each side keeps its own scroll position, so the two rows scroll independently.
				if (s == 0)
				{
					DrawMapDraftCards(rect, cards, ref mapDraftPicksScroll, false, Math.Max(20, cardHeight - (builderHost ? 34 : 0)), builderHost, false, builderHost ? s : -1);
				}
				else
				{
					DrawMapDraftCards(rect, cards, ref mapDraftOpponentScroll, false, Math.Max(20, cardHeight - (builderHost ? 34 : 0)), builderHost, false, builderHost ? s : -1);
				}
			}
			if (hideResults)
			{
				var enabled = GUI.enabled;
				// Only seated players (side >= 0) who have not voted can press reveal; GUI.enabled
				// is restored afterwards so later controls are unaffected.
				GUI.enabled = enabled && side >= 0 && !TradeJson.Yes(mapDraftData, "revealVoted");
				if (Click(new(body.x, body.yMax - 140, body.width, 28), T("map_draft_reveal_all", TradeJson.Num(mapDraftData, "revealVotes")), button))
				{
					MapDraftCommand(new { type = "reveal" });
				}
				GUI.enabled = enabled;
			}
			var left = new Rect(body.x, body.yMax - 79, body.width * .48f, 28);
			var right = new Rect(body.x + body.width * .52f, left.y, left.width, left.height);
			DrawSingleLine(new(left.x, left.y - 20, left.width, 18), T("base_template"), mapDraftSmall);
			DrawSingleLine(new(right.x, right.y - 20, right.width, 18), T("settings_selector"), mapDraftSmall);
			var baseName = TradeJson.Str(TradeJson.Items(TradeJson.Get(mapDraftCatalog, "templates")).FirstOrDefault(v => TradeJson.Str(v, "id") == mapDraftBase), "name");
			if (FantasyDropdown(left, baseName, button, "draft:base", mapDraftPopup == "base"))
			{
				OpenMapDraftPopup("base", left);
			}
			if (FantasyDropdown(right, SettingsName(mapDraftGenerationPreset), button, "draft:preset", mapDraftPopup == "preset"))
			{
				OpenMapDraftPopup("preset", right);
			}
			var previousEnabled = GUI.enabled;
			// Generating needs a seated player or the builder host, a running game, and either
			// preset 0 or a preset id present in the loaded settings choices.
			var enabledGenerate = previousEnabled && (side >= 0 || TradeJson.Yes(mapDraftData, "builder") && TradeJson.Yes(mapDraftData, "host")) && Plugin.Game != null && (mapDraftGenerationPreset == 0 || settingsLoaded && settingsChoices.Any(v => v.Id == mapDraftGenerationPreset));
			GUI.enabled = enabledGenerate;
			string? tempoCaption = T("map_draft_tempo_compensation");
			// Toggle width is at least 240 px or the caption width plus 42, capped at 40% of the
			// body; a body 800 px wide caps it at 320.
			var compensationWidth = Math.Min(
				body.width * .4f,
				Math.Max(240, button.CalcSize(new GUIContent(tempoCaption)).x + 42));
			var compensationRect = new Rect(
				body.xMax - compensationWidth,
				body.yMax - 40,
				compensationWidth,
				34);
			if (Click(
				compensationRect,
				(mapDraftTempoCompensation ? "☑ " : "☐ ") + tempoCaption,
				button))
			{
				mapDraftTempoCompensation = !mapDraftTempoCompensation;
			}
			if (compensationRect.Contains(UiPointer))
			{
				// Tooltip shows tempoCompensationPercent from the draft data, or 0 when that value
				// is not a number.
				var tempoPercent = TradeJson.Get(
					mapDraftData,
					"tempoCompensationPercent");
				mapDraftHover = T(
					"map_draft_tempo_tooltip",
					tempoPercent.ValueKind == JsonValueKind.Number
						? tempoPercent.GetInt64()
						: 0L);
			}
			// The generate button fills the width left of the toggle, minus a 10 px gap.
			var generateRect = new Rect(body.x, body.yMax - 40, body.width - compensationWidth - 10, 34);
			MapDraftPulse(generateRect, GUI.enabled);
			if (Click(generateRect, T("map_draft_generate_lobby"), button, true))
			{
				GenerateMapDraft();
			}
			GUI.enabled = previousEnabled;
			return;
		}
		var layout = WorkspacePlayLayout(body.width, body.height);
		var deadline = TradeJson.Get(mapDraftData, "deadline");
		var hasDeadline = deadline.ValueKind == JsonValueKind.Number;
		// Remaining seconds are the server deadline minus the server time at the last sync, minus
		// the local time elapsed since then in ms, rounded up and clamped at 0. Example: deadline
		// 100000, server time 90000 and 2.5 s elapsed give ceil(7.5) = 8.
		var seconds = hasDeadline ? (int)Math.Max(0, Math.Ceiling((deadline.GetInt64() - mapDraftServerAt - (Now - mapDraftClockAt) * 1000) / 1000)) : 0;
		// Spectators have no slot, so their slot data is a default element.
		var mine = side < 0 ? default : slots[side];
		// The fantasy workspace shows only the seconds, or nothing without a deadline. The plain
		// view adds the acting side in hotseat, the round, and either the timer or a timer-off
		// note.
		var status = FantasyWorkspace ? hasDeadline ? seconds + " " + T("map_draft_seconds") : "" :
			(TradeJson.Yes(mapDraftData, "hotseat") ? T("map_draft_acting_side", side == 0 ? T("trade_red") : T("trade_blue")) + " · " : "") +
			T("map_draft_round", TradeJson.Num(mapDraftData, "round")) + "   " +
			(hasDeadline ? seconds + " " + T("map_draft_seconds") : T("map_draft_timer_off"));
		// The feedback timer is fed only on Repaint, keyed by room, round and side so each round
		// starts fresh. It counts as active only while this player has neither confirmed nor
		// ended.
		if (visible && !mapDraftModalClosing && FantasyWorkspace && hasDeadline && Event.current.type == EventType.Repaint)
		{
			fantasyTheme.Feedback?.Model.Timer(
				"draft:" + mapDraftRoomCode + ":" + TradeJson.Num(mapDraftData, "round").ToString() + ":" + side.ToString(),
				seconds,
				Math.Max(1, TradeJson.Num(TradeJson.Get(mapDraftData, "settings"), "timer")),
				side >= 0 && !TradeJson.Yes(mine, "confirmed") && !TradeJson.Yes(mine, "ended"),
				Now);
		}
		// Dust goes through FeedbackNumber under a per-room, per-side key and is rounded for
		// display.
		var dustText = ((int)Math.Round(FeedbackNumber(
			"draft:" + mapDraftRoomCode + ":dust:" + side.ToString(),
			TradeJson.Num(mine, "dust")))).ToString();
		var clock = mapDraftClock;
		// The header row is status, gap, a 24 px icon, 6 px spacing and dust, centred as one
		// block; in the fantasy view without a deadline, status and gap collapse to zero.
		var statusWidth = FantasyWorkspace && !hasDeadline ? 0 : Math.Min(FantasyWorkspace ? body.width * .72f : body.width - 100, clock.CalcSize(new GUIContent(status)).x + 8);
		var dustWidth = Math.Min(FantasyWorkspace ? body.width * .20f : body.width, clock.CalcSize(new GUIContent(dustText)).x + 8);
		var dustGap = FantasyWorkspace && !hasDeadline ? 0 : 24;
		var totalWidth = statusWidth + dustGap + 24 + 6 + dustWidth;
		var start = body.center.x - totalWidth / 2;
		if (FantasyWorkspace && hasDeadline)
		{
			fantasyTheme.FantasyTimer(new(body.x, body.y + 29, body.width, 3), seconds, Math.Max(1, TradeJson.Num(TradeJson.Get(mapDraftData, "settings"), "timer")));
		}
		var dustColor = clock.normal.textColor;
		// The clock style is shared, so its colour is set to red for 5 seconds or less and
		// restored before the dust text is drawn.
		clock.normal.textColor = hasDeadline && seconds <= 5 ? PanelTheme.UpdateRed : PanelTheme.Cream;
		DrawSingleLine(new(start, body.y, statusWidth, 30), status, clock);
		clock.normal.textColor = dustColor;
		var dustLeft = start + statusWidth + dustGap;
		if (mapDraftDust != null)
		{
			GUI.DrawTexture(new(dustLeft, body.y + 4, 24, 24), mapDraftDust, ScaleMode.ScaleToFit, true);
		}
		DrawSingleLine(new(dustLeft + 30, body.y, dustWidth, 30), dustText, clock);
		DrawLabel(new(body.x + 8, body.y + 32, body.width - 16, 28), FantasyWorkspace ? T("map_draft_selection_step",
			T(side == 0 ? "trade_red" : "trade_blue"), TradeJson.Num(mapDraftData, "round")) : T("map_draft_setup_help"), mapDraftRoundHelp);
		// Spectators get a message and nothing below it, since the rest needs their own slot.
		if (side < 0)
		{
			DrawLabel(new(body.x, body.y + 64, body.width, 60), T("map_draft_spectator"), label);
			return;
		}
		// Sell value shown on the finish button is dust times 50.
		var soldDust = TradeJson.Num(mine, "dust") * 50;
		// A remembered sell selection is cleared once the player has ended or no pick with that
		// order remains.
		if (TradeJson.Yes(mine, "ended") || !TradeJson.Items(TradeJson.Get(mine, "picks")).Any(v => TradeJson.Num(v, "order") == mapDraftSellOrder))
		{
			mapDraftSellOrder = 0;
		}
		// In the fantasy view the picks area animates between 0 (collapsed) and 1 (expanded) at
		// the user's motion level; the plain view is always fully open.
		var animatedOwned = FantasyWorkspace ? mapDraftPicksExpansion.Value(mapDraftPicksCollapsed ? 0 : 1, Now, fantasyTheme.Feedback?.Options.Motion ?? FantasyMotionLevel.Normal) : 1;
		var owned = new MapDraftOwnedLayout(layout, animatedOwned);
		Rect ToolbarRect(PanelRect r) => new(body.x + (float)r.X, body.y + (float)r.Y, (float)r.Width, (float)r.Height);
		var handRect = ToolbarRect(owned.Hand);
		if (TradeJson.Yes(mine, "ended"))
		{
			DrawLabel(handRect, T("map_draft_wait_opponent"), label);
		}
		else if (TradeJson.Yes(mine, "confirmed"))
		{
			DrawLabel(handRect, T("map_draft_wait_turn"), label);
		}
		else
		{
			DrawMapDraftCards(handRect, TradeJson.Items(TradeJson.Get(mapDraftData, "hand")), ref mapDraftHandScroll, true, (float)layout.CardHeight);
		}
		if (FantasyWorkspace)
		{
			var captionRect = ToolbarRect(owned.Caption);
			var caption = T("map_draft_your_cards");
			var width = Math.Min(captionRect.width, searchHeading.CalcSize(new GUIContent(caption)).x + 50);
			var titleRect = new Rect(captionRect.center.x - width / 2, captionRect.y, width, captionRect.height);
			// Clicking the caption collapses or expands the owned picks.
			if (UiHit(titleRect, new(""), linkHit, "draft-owned-toggle:" + mapDraftRoomCode, FantasyCue.Select, true))
			{
				mapDraftPicksCollapsed = !mapDraftPicksCollapsed;
			}
			// searchHeading is a shared style, so alignment and colour are saved here and restored
			// after drawing.
			var oldAlignment = searchHeading.alignment;
			var oldText = searchHeading.normal.textColor;
			searchHeading.alignment = TextAnchor.MiddleCenter;
			if (Hover(titleRect))
			{
				searchHeading.normal.textColor = FantasyTheme.Text;
			}
			DrawSingleLine(new(titleRect.x, titleRect.y, titleRect.width - 22, titleRect.height), caption, searchHeading);
			var markerX = titleRect.xMax - 16;
			var markerY = titleRect.center.y - 3;
			// Five 1-px rows of width 2w+1 form a small triangle: collapsed rows widen downwards
			// (apex up), expanded rows narrow downwards (apex down).
			for (var marker = 0; marker < 5; marker++)
			{
				var markerWidth = mapDraftPicksCollapsed ? marker : 4 - marker;
				PanelTheme.Fill(new(markerX - markerWidth, markerY + marker, markerWidth * 2 + 1, 1), Hover(titleRect) ? FantasyTheme.Text : FantasyTheme.Heading);
			}
			searchHeading.alignment = oldAlignment;
			searchHeading.normal.textColor = oldText;
		}
		else
		{
			DrawSingleLine(ToolbarRect(layout.Caption), T("map_draft_your_cards"), searchHeading);
		}
		// Picks are drawn only while their area is taller than 1 px, so a collapsed area draws
		// nothing.
		if (owned.Picks.Height > 1)
		{
			DrawMapDraftCards(ToolbarRect(owned.Picks), TradeJson.Items(TradeJson.Get(mine, "picks")), ref mapDraftPicksScroll, false, (float)layout.CardHeight, true);
		}
		// Only pending entries in "pick" mode count toward the confirm cost.
		var pendingPicks = TradeJson.Items(TradeJson.Get(mapDraftData, "pending")).Where(p => TradeJson.Str(p, "mode") == "pick").ToArray();
		var hand = TradeJson.Items(TradeJson.Get(mapDraftData, "hand"));
		int CardCost(JsonElement p) => TradeJson.Num(MapDraftCard(TradeJson.Num(Array.Find(hand, h => TradeJson.Num(h, "order") == TradeJson.Num(p, "order")), "cardId")), "cost");
		var pendingCost = pendingPicks.Sum(p => CardCost(p));
		var wasEnabled = GUI.enabled;
		GUI.enabled = wasEnabled && !TradeJson.Yes(mine, "ended") && !TradeJson.Yes(mine, "confirmed");
		// With no pending picks the confirm label shows a penalty of 5; otherwise it shows the
		// summed card cost.
		if (MapDraftMoneyButton(ToolbarRect(layout.Confirm), pendingPicks.Length == 0 ? T("map_draft_confirm_penalty", 5) : T("map_draft_confirm", pendingCost), "", true))
		{
			MapDraftCommand(new { type = "confirm" });
		}
		// Finish stays available after confirming and is disabled only once the player has ended.
		GUI.enabled = wasEnabled && !TradeJson.Yes(mine, "ended");
		if (MapDraftMoneyButton(ToolbarRect(layout.Finish),
			T("map_draft_finish") + " · " + TradeJson.Num(mine, "dust"),
			" × 50 = " + soldDust,
			false))
		{
			MapDraftCommand(new { type = "finish" });
		}
		GUI.enabled = wasEnabled;
	}
	void DrawMapDraftPopup(Rect window)
	{
		// The hint is cleared every frame, so it only persists while something sets it again.
		mapDraftPopupHint = "";
		if (mapDraftPopup.Length == 0)
		{
			return;
		}
		var kind = mapDraftPopup;
		// Base uses templates and hero uses heroes; every other kind reads factions, though the
		// deck and preset kinds never use these options.
		var options = kind == "base" ? TradeJson.Items(TradeJson.Get(mapDraftCatalog, "templates")) :
			TradeJson.Items(TradeJson.Get(mapDraftCatalog, kind == "hero" ? "heroes" : "factions"));
		if (kind == "hero")
		{
			// Heroes are limited to the popup slot's faction, and banned sids are dropped using
			// ordinal comparison.
			var faction = TradeJson.Str(TradeJson.Items(TradeJson.Get(mapDraftData, "slots"))[mapDraftPopupSlot], "factionSid");
			var banned = TradeJson.Items(TradeJson.Get(mapDraftData, "heroBans")).Select(value => TradeJson.Str(value)).ToHashSet(StringComparer.Ordinal);
			options = options.Where(hero => TradeJson.Str(hero, "factionSid") == faction && !banned.Contains(TradeJson.Str(hero, "sid"))).ToArray();
		}
		var decks = TradeJson.Items(TradeJson.Get(mapDraftCatalog, "decks")).Select(v => TradeJson.Str(v)).ToArray();
		// An empty deck catalog still offers a single "Default" entry.
		if (decks.Length == 0)
		{
			decks = ["Default"];
		}
		// Row count: deck kinds use the deck list, preset adds a first row for preset 0, and hero
		// adds a first "random hero" row.
		var count = kind is "deck" or "browseDeck" ? decks.Length : kind == "preset" ? settingsChoices.Length + 1 : options.Length + (kind == "hero" ? 1 : 0);
		var width = Math.Min(window.width - 24, Math.Max(mapDraftPopupAnchor.width, kind is "hero" or "faction" ? 260 : 220));
		// Rows are 43 px plus 8 px padding, at least 46 and at most 55% of the window; 5 rows give
		// 223 px.
		var height = Math.Min(Math.Max(46, count * 43 + 8), window.height * .55f);
		var y = mapDraftPopupAnchor.yMax + 3;
		// A list that would run past the window bottom opens above its anchor instead, but never
		// higher than 44 px below the window top.
		if (y + height > window.yMax - 10)
		{
			y = Math.Max(window.y + 44, mapDraftPopupAnchor.y - height - 3);
		}
		// x is clamped so the popup keeps 8 px from both window edges.
		var rect = new Rect(Math.Clamp(mapDraftPopupAnchor.x, window.x + 8, window.xMax - width - 8), y, width, height);
		if (FantasyWorkspace)
		{
			var popup = FantasyOverlayLayout.Popup(
				new(window.x, window.y, window.width, window.height),
				new(
					mapDraftPopupAnchor.x,
					mapDraftPopupAnchor.y,
					mapDraftPopupAnchor.width,
					mapDraftPopupAnchor.height),
				count,
				kind is "hero" or "faction" ? 260 : 220);
			rect = new((float)popup.X, (float)popup.Y, (float)popup.Width, (float)popup.Height);
		}
		// The rect is final before this hit test, so a click outside the drawn popup closes it and
		// consumes the event.
		if (Event.current.type == EventType.MouseDown && !rect.Contains(UiPointer))
		{
			mapDraftPopup = "";
			Event.current.Use();
			return;
		}
		if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
		{
			mapDraftPopup = "";
			Event.current.Use();
			return;
		}
		if (FantasyWorkspace)
		{
			fantasyTheme.DropdownPanel(rect);
		}
		else
		{
			UiPanel(rect, PanelTheme.Panel, PanelTheme.Gold);
		}
		var scrollRect = new Rect(rect.x + 4, rect.y + 4, rect.width - 8, rect.height - 8);
		var contentHeight = count * 43;
		var contentWidth = scrollRect.width - 20;
		// Content is at least the view height minus 1, and only the vertical scrollbar is
		// requested.
		mapDraftPopupScroll = UiScroll(scrollRect, mapDraftPopupScroll, new(0, 0, contentWidth, Math.Max(scrollRect.height - 1, contentHeight)), false, true, GUI.skin.horizontalScrollbar, scrollbar, GUI.skin.scrollView);
		for (var i = 0; i < count; i++)
		{
			// Hero row 0 and all deck and preset rows have no catalog entry, so they use a default
			// element.
			var option = kind == "hero" ? i == 0 ? default : options[i - 1] : kind is "deck" or "browseDeck" or "preset" ? default : options[i];
			// Hero and faction names use rusName when the language is "ru", and engName otherwise.
			var name = kind is "deck" or "browseDeck" ? MapDraftDeckName(decks[i]) : kind == "preset" ? SettingsName(i == 0 ? 0 : settingsChoices[i - 1].Id) : kind == "base" ? TradeJson.Str(option, "name") : kind == "hero" && i == 0 ? T("map_draft_random_hero") : TradeJson.Str(option, Plugin.Language == "ru" ? "rusName" : "engName");
			var row = new Rect(0, i * 43, contentWidth, 40);
			var image = TradeJson.Str(option, "imageUrl");
			if (FantasyWorkspace)
			{
				FantasyDropdownRow(row, name, "popup:" + kind + ":" + name, false, mapDraftSmall, image.Length > 0 ? 44 : 8);
			}
			else
			{
				if (Hover(row))
				{
					PanelTheme.Fill(row, PanelTheme.Border);
				}
				var oldAlignment = mapDraftSmall.alignment;
				mapDraftSmall.alignment = TextAnchor.MiddleLeft;
				DrawSingleLine(new(image.Length > 0 ? 44 : 8, row.y, contentWidth - (image.Length > 0 ? 48 : 16), row.height), name, mapDraftSmall);
				mapDraftSmall.alignment = oldAlignment;
			}
			if (image.Length > 0)
			{
				DrawCachedTradeImage(new(4, row.center.y - 17, 34, 34), image);
			}
			if (UiHit(row, new(""), linkHit, "popup:" + kind + ":" + name, FantasyCue.Select, !FantasyWorkspace))
			{
				// The popup closes before the choice is applied, whatever the choice is.
				mapDraftPopup = "";
				if (kind == "base")
				{
					mapDraftBase = TradeJson.Str(option, "id");
				}
				else if (kind == "preset")
				{
					mapDraftGenerationPreset = i == 0 ? 0 : settingsChoices[i - 1].Id;
					// Choosing a preset explicitly cancels any pending default-preset choice.
					mapDraftDefaultPresetPending = false;
				}
				else if (kind == "browseDeck")
				{
					mapDraftBrowseDeck = decks[i];
					mapDraftBrowseDirty = true;
					// A new browse deck resets its scroll and marks the browse list dirty.
					mapDraftBrowseScroll = new();
				}
				else if (kind == "deck")
				{
					mapDraftDeck = decks[i];
					RefreshMapDraftSettingsDirty();
				}
				else
				{
					// Hero and faction choices go to the server as a slot command; an empty sid,
					// as in the random-hero row, is sent as null.
					MapDraftCommand(new { type = "slot", slotIndex = mapDraftPopupSlot, field = kind, value = TradeJson.Str(option, "sid").Length > 0 ? TradeJson.Str(option, "sid") : null });
				}
				// Only one choice is applied per frame.
				break;
			}
		}
		UiEndScroll(GUI.enabled);
	}
}
