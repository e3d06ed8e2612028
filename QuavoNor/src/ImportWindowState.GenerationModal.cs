/*
 * Draws the artifact-ban modal that leads into a draft import, and caches room summaries fetched
 * in the background. It also edits single-line text fields and runs the map-draft card browser and
 * builder. Drawing methods run inside IMGUI callbacks and read and write the partial class's
 * shared fields. EnsureImportSummary starts at most one fetch at a time, and UpdateImportSummary
 * collects the result on a later frame. The generation modal captures its code, bans, base and
 * settings before closing, then hands them to BeginImport. The map-draft methods share the browser
 * flags, builder slot and selection, and their open and close paths reset that state together.
 */
using Hex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;

namespace QuavoNor.DraftBridge;

internal sealed partial class ImportWindowState
{
    private void DrawGenerationModal()
    {
        // Nothing is drawn unless a generation code is set and the overlay is visible.
        if (generationCode == null || !visible)
            return;

        // The sidebar position follows the current motion value, so the modal slides with the
        // sidebar.
        SidebarBounds sidebar = SidebarBounds.At(Screen.width, Screen.height, motion.Value(Now), Plugin.FantasyUI);
        // Layout rects are relative to the sidebar, so only X is shifted by the sidebar's left
        // edge and Y stays in screen space.
        Rect R(PanelRect by) => new((float)(sidebar.X + by.X), (float)by.Y, (float)by.Width, (float)by.Height);
        GenerationModalLayout layout = new(sidebar.Width, sidebar.Height, FantasyWorkspace);
        float d = (float)layout.Density;
        Color oldColor = GUI.color;
        // A translucent black fill dims the sidebar behind the modal, and the previous GUI color
        // is restored right after.
        GUI.color = new Color(0f, 0f, 0f, 0.78f);
        GUI.DrawTexture(new Rect((float)sidebar.X, 0f, (float)sidebar.Width, (float)sidebar.Height), Texture2D.whiteTexture, ScaleMode.StretchToFill, true);
        GUI.color = oldColor;
        if (FantasyWorkspace) fantasyTheme.FantasyModal(R(layout.Window));
        else UiPanel(R(layout.Window), PanelTheme.Background, PanelTheme.Gold);
        // Styles are created once and cached, but the font size is rescaled every frame from
        // density with a floor; at density 0.4, 18 × 0.4 = 7.2 becomes 7 and is clamped to 9.
        GUIStyle title = generationTitleStyle ?? (generationTitleStyle = PanelTheme.Style(18, true));
        title.fontSize = Math.Max(9, (int)(18f * d));
        GUIStyle text = generationTextStyle ?? (generationTextStyle = PanelTheme.Style(13));
        text.fontSize = Math.Max(8, (int)(13f * d));
        GUIStyle actionStyle = generationActionStyle ?? (generationActionStyle = PanelTheme.Style(15, true, true));
        actionStyle.fontSize = Math.Max(9, (int)(15f * d));
        using IDisposable diagnosticScope = FantasyWorkspace && fantasyTheme.Typography.NeedsWorkspaceDiagnostic("generation")
            ? fantasyTheme.Typography.WorkspaceDiagnostic("generation", ("title", title), ("body", text), ("button", actionStyle))
            : null;
        DrawSingleLine(R(layout.Title), T("generation_title", generationCode), title);
        // Closing returns at once, so no other part of the modal is drawn or handled in that
        // frame.
        if (Click(R(layout.Close), "×", actionStyle))
        {
            CloseGenerationModal();
            return;
        }
        // Escape is consumed after closing so no other handler reacts to the same key press.
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) 
        {
            CloseGenerationModal();
            Event.current.Use();
            return;
        }
        // An error takes priority over the loading text, and the participants summary shows only
        // when neither applies.
        if (generationError.Length > 0)
        {
            Color normal = text.normal.textColor;
            // The error colour is swapped in only for this label and then put back, because the
            // text style is shared by the other labels.
            if (FantasyWorkspace) text.normal.textColor = FantasyTheme.Error;
            DrawLabel(R(layout.Summary), generationError, text);
            text.normal.textColor = normal;
        }
        else if (generationLoad != null)
            DrawLabel(R(layout.Summary), T("loading"), text);
        else
            DrawParticipantsSummary(
                R(layout.Summary), d,
                TradingParticipants.Build(generationRoom, tradeAssets),
                new bool[2], "generate:" + generationCode + ":");

        DrawSingleLine(R(layout.Caption), T("generation_ban_artifacts"), title);

        // The sorted display array is rebuilt only when the artifact array instance changes, not
        // on every frame.
        if (!ReferenceEquals(artifactDisplaySource, generationArtifacts))
        {
            artifactDisplaySource = generationArtifacts;
            // Sids missing from ArtifactDisplayOrder get index -1 and sort first, and OrderBy
            // keeps their original relative order.
            artifactDisplay = generationArtifacts
                .OrderBy(a => Array.IndexOf(ArtifactDisplayOrder, a.Sid)).ToArray();
        }

        for (int i = 0; i < generationArtifacts.Length; i++)
        {
            // Both arrays have the same length, so index i is valid in either layout; only the
            // fantasy layout uses the reordered one.
            var a = FantasyWorkspace ? artifactDisplay[i] : generationArtifacts[i];
            Rect r = R(layout.Artifact(i));
            bool banned = generationBans.Contains(a.Sid);
            UiPanel(r, banned ? PanelTheme.Rgb(0x3d1e1c) : PanelTheme.Panel, banned ? PanelTheme.UpdateRed : PanelTheme.Border);
            // A click toggles the ban: Add returns false when the sid is already banned, and then
            // it is removed.
            if (UiHit(r, new GUIContent(""), linkHit, "artifact:" + a.Sid, FantasyCue.Select) && !generationBans.Add(a.Sid))
                generationBans.Remove(a.Sid);
            // Fantasy puts a square portrait on the left, while the classic layout centres it
            // above the name using at most 55% of the card height.
            float portrait = FantasyWorkspace
                ? Math.Min(48f * d, r.height - 12f * d)
                : Math.Min(r.width - 12f * d, r.height * 0.55f);
            DrawCachedTradeImage(FantasyWorkspace
                ? new Rect(r.x + 8f * d, r.center.y - portrait / 2f, portrait, portrait)
                : new Rect(r.x + (r.width - portrait) / 2f, r.y + 4f * d, portrait, portrait), a.ImagePath);
            if (banned) UiText(new Rect(r.xMax - 24f * d, r.y + 2f * d, 22f * d, 22f * d), new GUIContent("×"), actionStyle);
            Rect nameRectangle = FantasyWorkspace
                ? new Rect(r.x + portrait + 16f * d, r.y + 6f * d, r.width - portrait - 24f * d, r.height - 12f * d)
                : new Rect(r.x + 4f * d, r.y + portrait + 6f * d, r.width - 8f * d, r.height - portrait - 8f * d);
            var old = text.alignment;
            // The alignment change applies only to the fantasy layout and is restored after the
            // label, because the style is shared.
            text.alignment = FantasyWorkspace ? TextAnchor.MiddleLeft : old;
            DrawLabel(nameRectangle, Plugin.Language == "ru" ? a.Name : a.NameEn, text);
            text.alignment = old;
        }

        bool wasEnabled = GUI.enabled;
        // Generate is enabled only when loading has finished without error, exactly six artifacts
        // are present, the room is a JSON object, no import is running and a game instance exists.
        GUI.enabled = wasEnabled && generationLoad is null && generationError.Length == 0 &&
            generationArtifacts.Length == 6 && generationRoom.ValueKind == JsonValueKind.Object &&
            importing is null && Plugin.Game is not null;
        if (Click(R(layout.Generate), T("generation_generate"), actionStyle, primary: true))
        {
            // The values are copied into locals first, so BeginImport gets them as they were
            // before CloseGenerationModal runs.
            string code = generationCode;
            // Bans are sorted ordinally, so the same set always produces the same order no matter
            // the order of the clicks.
            string[] bans = generationBans.OrderBy(sid => sid, StringComparer.Ordinal).ToArray();
            string roomBase = generationBase;
            int roomSettings = generationSettings;
            // When the modal came from the trading tab, the search query becomes this room code
            // and the view leaves trading before the import starts.
            if (generationFromTrading)
            {
                query.Replace(code);
                tradingTab = false;
            }
            CloseGenerationModal();

            BeginImport(code, bans, roomBase, roomSettings);
        }
        GUI.enabled = wasEnabled;
    }

    private void EnsureImportSummary(SearchItem item)
    {
        // A missing item or an item without a draft clears the visible summary and starts no
        // request.
        if (item?.Draft is null) { importSummaryCode = ""; importSummaryData = default; return; }
        // The cache key includes UpdatedAt, so an updated room is fetched again instead of reusing
        // the stale summary.
        string key = item.RoomCode + ":" + item.UpdatedAt;
        importSummaryCode = item.RoomCode;
        importSummaryKey = key;
        if (importSummaries.TryGetValue(key, out JsonElement detail)) { importSummaryData = detail; return; }
        importSummaryData = default;
        // Only one fetch runs at a time, and a key that failed less than 30 seconds ago is not
        // retried until that window passes.
        if (importSummaryTask is not null ||
            importSummaryErrors.TryGetValue(key, out DateTime failed)
            && DateTime.UtcNow - failed < TimeSpan.FromSeconds(30))
            return;
        string code = item.RoomCode;
        // The assets and token are captured now, so the background task never reads fields that
        // the UI thread may change.
        var assets = tradeAssets;
        var ct = lifetime.Token;
        importSummaryTask = Task.Run(async () =>
        {
            try
            {
                using HttpResponseMessage response = await http.GetAsync(
                    PluginEndpoint.Current + "/api/draft/rooms/" + DraftFormat.RoomCode(code), HttpCompletionOption.ResponseHeadersRead, ct);
                byte[] body = await NetworkBytes.Read(response.Content, 2097152, ct);
                // A non-success status returns a default element whose ValueKind is Undefined, which
                // UpdateImportSummary records as a failure.
                if (!response.IsSuccessStatusCode)
                    return (key, code, default(JsonElement), default(JsonElement));
                // The root and assets are cloned because the document is disposed when the task ends
                // and its elements would otherwise become unusable.
                using var document = JsonDocument.Parse(body);
                JsonElement successfulAssets = default;
                if (document.RootElement.TryGetProperty("assets", out JsonElement advertised) &&
                    advertised.ValueKind == JsonValueKind.Object)
                    successfulAssets = advertised.Clone();
                return (key, code, document.RootElement.Clone(), successfulAssets);
            }
            // A network error or a malformed body is returned as a failure too, so it gets the same
            // backoff; only the panel's own cancellation ends the task.
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                return (key, code, default(JsonElement), default(JsonElement));
            }
        }, ct);
    }

    private void UpdateImportSummary()
    {
        // It collects the task only after it has completed, so GetResult below never blocks the UI
        // thread.
        if (importSummaryTask is not { IsCompleted: true }) return;
        var task = importSummaryTask;
        // The field is cleared before the result is read, so EnsureImportSummary can start the
        // next fetch even if this one failed.
        importSummaryTask = null;
        try
        {
            var result = task.GetAwaiter().GetResult();
            if (result.Room.ValueKind != JsonValueKind.Object) {
                // The failure time drives the 30-second retry backoff in EnsureImportSummary.
                importSummaryErrors[result.Key] = DateTime.UtcNow;
                return;
            }
            // Browsing an incoming list must not grow an unbounded room cache.
            if (importSummaries.Count >= 16) {
                // The cache is capped at 16 entries by evicting whichever key the dictionary
                // enumerates first.
                importSummaries.Remove(importSummaries.Keys.First());
            }
            importSummaries[result.Key] = result.Room;
            // Assets that the server sends with the room replace the shared trade assets that
            // later summaries use.
            if (result.Assets.ValueKind == JsonValueKind.Object)
                tradeAssets = result.Assets;
            // Only a current request may render below; a completed older room
            // remains cached without replacing the visible incoming-room results.
            if (importSummaryKey == result.Key) importSummaryData = result.Room;
        }
        catch (OperationCanceledException) { }
    }

    private bool ClassicEdit(ReplacementInput input, Event e)
    {
        // Command is treated like Control, so the same shortcuts work with either modifier.
        bool control = e.control || e.command;
        if (e.keyCode == KeyCode.Backspace) input.Delete();
        else if (e.keyCode == KeyCode.Delete) input.DeleteForward();
        else if (e.keyCode == KeyCode.LeftArrow) input.Move(-1, e.shift, control);
        else if (e.keyCode == KeyCode.RightArrow) input.Move(1, e.shift, control);
        else if (e.keyCode == KeyCode.Home) input.SetCaret(0, e.shift);
        else if (e.keyCode == KeyCode.End) input.SetCaret(input.Value.Length, e.shift);
        else if (control && e.keyCode == KeyCode.A) input.SelectAll();
        else if (control && e.keyCode == KeyCode.V) input.Paste(GUIUtility.systemCopyBuffer ?? "");
        else if (control && e.keyCode is KeyCode.C or KeyCode.X)
        {
            // Copy and cut do nothing without a selection; cut clears the selection by pasting an
            // empty string over it.
            if (input.Selected)
            {
                GUIUtility.systemCopyBuffer = input.Value.Substring(input.SelectionStart, input.SelectionLength);
                if (e.keyCode == KeyCode.X) input.Paste("");
            }
        }
        else return false;
        // Every handled key restarts the caret blink, so the caret stays visible while editing.
        inputCaretAt = Now;
        return true;
    }

    private bool DrawPluginInput(Rect rect, string id, ReplacementInput input, bool active, string placeholder = "", bool fantasy = false)
    {
        fantasy = fantasy || FantasyWorkspace;
        bool selecting = active, press = Event.current.type == EventType.MouseDown && Event.current.button == 0, drag = Event.current.type == EventType.MouseDrag;
        bool wasEnabled = GUI.enabled;
        // While the field is active, key events are drawn with GUI disabled, so the underlying
        // clickable control does not react to typing.
        if (selecting && Event.current.type == EventType.KeyDown) GUI.enabled = false;
        bool clicked = fantasy
            ? fantasyTheme.FantasyInput(rect, field, id, selecting)
            : Click(rect, "", field);
        GUI.enabled = wasEnabled;
        // A new input receives the full-word selection on its first press.
        if (clicked && !selecting) { input.SelectAll(); inputCaretId = id; inputCaretAt = Now; active = true; }
        if (active && inputCaretId != id) { inputCaretId = id; inputCaretAt = Now; }
        GUIStyle style = field;
        float Width(string text) => style.CalcSize(new GUIContent(text)).x;
        double FitWidth(string text) => Width(text);
        Color oldText = style.normal.textColor;
        TextAnchor oldAnchor = style.alignment;
        style.alignment = TextAnchor.MiddleLeft;
        using var __ = fantasy ? fantasyTheme.Typography.Use(style) : null;
        // The text area is inset by 7 px horizontally and 3 px vertically, with a minimum size of
        // 1 px.
        Rect inner = new(rect.x + 7f, rect.y + 3f, Math.Max(1f, rect.width - 14f), Math.Max(1f, rect.height - 6f));
        // Each field id keeps its own horizontal scroll offset between frames; a missing entry
        // starts at 0.
        if (!inputOffsets.TryGetValue(id, out float offset)) offset = 0f;
        Event e = Event.current;
        // The result is the character boundary whose text width lies closest to the mouse x in
        // scrolled text coordinates; with widths 0, 8 and 16 and x = 10, index 1 wins.
        int Index()
        {
            float x = e.mousePosition.x - inner.x + offset;
            return Enumerable.Range(0, input.Value.Length + 1)
                .OrderBy(i => Math.Abs(Width(input.Value[..i]) - x)).First();
        }
        // A left press inside an active field places the caret, extends the selection with Shift,
        // and starts a drag for this id.
        if (selecting && GUI.enabled && Hover(rect) && press)
        {
            input.SetCaret(Index(), e.shift);
            inputDragId = id; inputCaretAt = Now;
        }
        // Dragging always extends the selection from the anchor, and the event is used so other
        // controls ignore it.
        if (selecting && GUI.enabled && inputDragId == id && drag)
        { input.SetCaret(Index(), true); inputCaretAt = Now; e.Use(); }
        // The drag ends as soon as the left mouse button is no longer held, even if the release
        // happened outside the field.
        if (inputDragId == id && !Input.GetMouseButton(0)) inputDragId = "";
        float caret = Width(input.Value[..input.Caret]);
        if (active)
        {
            // The view scrolls to keep the caret 3 px inside the right edge; with inner width 100,
            // caret 120 and offset 0, the offset becomes 23.
            if (caret - offset > inner.width - 3f) offset = caret - inner.width + 3f;
            if (caret < offset) offset = caret;
            offset = Math.Max(0f, offset);
        }
        else offset = 0f;
        // Once more than 64 ids are stored, all offsets are dropped at once rather than one at a
        // time.
        if (inputOffsets.Count > 64) inputOffsets.Clear();
        inputOffsets[id] = offset;
        // The selection highlight is clipped to the visible span by clamping its left edge to 0
        // and its right edge to the inner width.
        float selected = Width(input.Value[..input.SelectionStart]) - offset;
        float length = Width(input.Value.Substring(input.SelectionStart, input.SelectionLength));
        float left = Math.Max(0f, selected), right = Math.Min(inner.width, selected + length);
        if (active && input.Selected && right > left)
            PanelTheme.Fill(new Rect(inner.x + left, inner.y + 1f, right - left, Math.Max(1f, inner.height - 2f)), PanelTheme.Rgb(0x283d4a));
        style.normal.textColor = input.Value.Length == 0 && !active
            ? (fantasy ? FantasyTheme.Muted : PanelTheme.Muted)
            : (fantasy ? FantasyTheme.Text : PanelTheme.Cream);
        // The placeholder appears only when the field is empty and inactive, and inactive text is
        // shortened to fit on one line.
        string shown = input.Value.Length == 0 && !active ? placeholder : input.Value;
        if (!active) shown = TextFit.SingleLine(shown, inner.width, FitWidth);
        if (active)
        {
            // Active text is drawn inside a clip group shifted left by the offset, so scrolled-off
            // characters are hidden.
            if (fantasy) fantasyTheme.BeginGroupClip(inner);
            GUI.BeginGroup(inner, GUIContent.none, linkHit);
            try { Rect drawRect = new(-offset, 0f, Math.Max(inner.width + offset, Width(shown) + 2f), inner.height); if (fantasy) fantasyTheme.Typography.Draw(drawRect, shown, style); else UiText(drawRect, new GUIContent(shown), style); }
            finally { GUI.EndGroup(); if (fantasy) fantasyTheme.EndGroupClip(); }
        }
        else if (fantasy) fantasyTheme.Typography.Draw(inner, shown, style);
        else UiText(inner, new GUIContent(shown), style);
        // The caret blinks, showing during the first half of each whole unit of Now measured since
        // the last edit or click.
        if (active && GUI.enabled && (Now - inputCaretAt) % 1 < .5)
            PanelTheme.Fill(new Rect(Math.Clamp(inner.x + caret - offset, inner.x, inner.xMax - 1f), inner.y + 2f, 1f, Math.Max(2f, inner.height - 4f)), PanelTheme.Cream);
        // The shared field style is restored so that other controls using it keep their colour and
        // alignment.
        style.normal.textColor = oldText; style.alignment = oldAnchor;
        return clicked;
    }

    private MapDraftFlipFrame MapDraftFlipFrame(string key, int face)
    {
        // Each key gets its own flip animation, created lazily; at 1024 entries the whole table is
        // cleared.
        if (!mapDraftFlips.TryGetValue(key, out MapDraftCardFlip flip))
        {
            if (mapDraftFlips.Count >= 1024) mapDraftFlips.Clear();
            mapDraftFlips[key] = flip = new(0.44);
        }
        MapDraftFlipFrame logical = flip.Frame(face, Now);
        // Scene pixels remain identical. Fantasy's reduced-motion user preference may
        // snap only its own presentation; the shared service and every command stay intact.
        if (!FantasyWorkspace || fantasyTheme.Feedback?.Options.Motion != FantasyMotionPreference.Reduced) return logical;
        if (!mapDraftVisualFlips.TryGetValue(key, out MapDraftCardFlip visual))
        {
            if (mapDraftVisualFlips.Count >= 1024) mapDraftVisualFlips.Clear();
            // The reduced-motion flip is a separate animation per key with its own argument, so it
            // never changes the logical flip state.
            mapDraftVisualFlips[key] = visual = new(0.22);
        }
        MapDraftFlipFrame projected = visual.Frame(face, Now);
        // Active is copied from the logical frame, so anything that depends on it follows the
        // shared timing, not the shortened visual one.
        projected = projected with { Active = logical.Active };
        return projected;
    }

    private void OpenMapDraftBrowser(int slot)
    {
        mapDraftBuilderSlot = slot;
        // Opening clears earlier selections, marks the entries for rebuild, resets scroll and
        // closes any popup, so every visit starts fresh.
        mapDraftBuilderSelected.Clear();
        mapDraftBrowseOpen = true;
        mapDraftBrowseDeck = mapDraftDeck;
        mapDraftBrowseDirty = true;
        mapDraftBrowseScroll = default(Vector2);
        mapDraftPopup = "";
    }

    private bool BuilderOwnsGroup(int group)
    {
        // It is true when the open builder slot already holds a pick from the group, where a
        // card's group is its draw_group when positive, otherwise its own id; a card with
        // draw_group 0 and id 7 belongs to group 7.
        return mapDraftBuilderSlot >= 0 && TradeJson.Items(TradeJson.Get(
            TradeJson.Items(TradeJson.Get(mapDraftData, "slots"))[mapDraftBuilderSlot], "picks")
        ).Any(p =>
        {
            JsonElement c = MapDraftCard(TradeJson.Num(p, "cardId"));
            return (TradeJson.Num(c, "draw_group") > 0 ? TradeJson.Num(c, "draw_group") : TradeJson.Num(c, "id")) == group;
        });
    }

    private void SaveMapDraftBuilder(int slot, int[] cards)
    {
        // The pick ids of every slot are rebuilt from the current draft data, because the command
        // sends the full picks array, not just the changed slot.
        int[][] picks = TradeJson.Items(TradeJson.Get(mapDraftData, "slots"))
            .Select(p => TradeJson.Items(TradeJson.Get(p, "picks")).Select(c => TradeJson.Num(c, "cardId")).ToArray())
            .ToArray();
        picks[slot] = cards;
        MapDraftCommand(new { type = "builder", picks });
    }

    private void FlipMapDraftBrowse(JsonElement entry)
    {
        int[] sides = TradeJson.Items(TradeJson.Get(entry, "sides")).Select(v => TradeJson.Num(v, "")).ToArray();
        // Only two-sided groups can flip; any other side count is ignored.
        if (sides.Length != 2) return;
        int group = TradeJson.Num(entry, "group");
        // The new face is the side that differs from the card currently shown.
        int face = sides.First(id => id != TradeJson.Num(entry, "cardId"));
        // The chosen face is remembered for the group, its selection is dropped because the
        // selected card changed, and the entries are rebuilt.
        mapDraftBrowseFaces[group] = face; mapDraftBuilderSelected.Remove(group); mapDraftBrowseDirty = true;
    }

    private void DrawMapDraftBrowser(Rect window)
    {
        // Hover state is cleared each frame and set again only by whatever the cards draw under
        // the mouse.
        mapDraftHover = ""; mapDraftHoverCard = default;
        bool wasEnabled = GUI.enabled;
        // Browser controls are disabled while a popup is open or map-draft work is pending.
        GUI.enabled = wasEnabled && mapDraftPopup.Length == 0 && mapDraftWork is null;
        Rect deckRect = new(window.x + 105f, window.y + (FantasyWorkspace ? 78 : 49), window.width * .42f, 34f);
        DrawSingleLine(new Rect(window.x + 16f, deckRect.y, 85f, 29f), T("map_draft_deck"), mapDraftSmall);
        if (FantasyDropdown(deckRect, MapDraftDeckName(mapDraftBrowseDeck), button, "draft:catalog-deck", mapDraftPopup == "browseDeck"))
            OpenMapDraftPopup("browseDeck", deckRect, 0);
        if (Click(new Rect(window.xMax - 150f, deckRect.y, 134f, 29f), T("map_draft_catalog_back"), button))
        { mapDraftBrowseOpen = false; mapDraftBuilderSlot = -1; mapDraftBuilderSelected.Clear(); mapDraftPopup = ""; GUI.enabled = wasEnabled; return; }
        if (mapDraftBrowseDirty)
        {
            // Entries are rebuilt only when marked dirty, grouping the deck's cards by draw_group
            // or, when that is not positive, by id.
            mapDraftBrowseEntries = MapDraftCatalogOrder.Groups(mapDraftDefinitions.Values
                    .Where(c => TradeJson.Str(c, "group_name") == mapDraftBrowseDeck)
                    .Select(c => new MapDraftCatalogFace(TradeJson.Num(c, "id"), TradeJson.Num(c, "draw_group") > 0 ? TradeJson.Num(c, "draw_group") : TradeJson.Num(c, "id"), TradeJson.Num(c, "cost"))))
                .Select(g =>
                {
                    // Sides are ordered by cost descending, then id; the shown card is the
                    // remembered face if it is still a side, otherwise the most expensive side.
                    int[] sides = g.OrderByDescending(c => c.Cost).ThenBy(c => c.Id).Select(c => c.Id).ToArray();
                    return JsonSerializer.SerializeToElement(new
                    {
                        cardId = mapDraftBrowseFaces.TryGetValue(g.Key, out int f) && sides.Contains(f) ? f : sides[0],
                        sides = sides, group = g.Key
                    });
                }).ToArray();
            mapDraftBrowseDirty = false;
        }
        // The card area is shorter when a builder slot is open, leaving room for the add button
        // below it.
        DrawMapDraftCards(new Rect(window.x + (FantasyWorkspace ? 26 : 14), window.y + (FantasyWorkspace ? 122 : 90), window.width - (FantasyWorkspace ? 52 : 28), window.height - (FantasyWorkspace ? (mapDraftBuilderSlot >= 0 ? 216 : 162) : (mapDraftBuilderSlot >= 0 ? 152 : 106))), mapDraftBrowseEntries,
            ref mapDraftBrowseScroll, false, 145f, false, true);
        if (mapDraftBuilderSlot >= 0)
        {
            // Adding is enabled only while at least one card is selected.
            GUI.enabled = GUI.enabled && mapDraftBuilderSelected.Count > 0;
            if (Click(new Rect(window.x + (FantasyWorkspace ? 50f : 14f), window.yMax - (FantasyWorkspace ? 82f : 53f), window.width - (FantasyWorkspace ? 100f : 28f), FantasyWorkspace ? 40f : 34f), T("map_draft_builder_add", mapDraftBuilderSelected.Count), button, primary: true))
            {
                int slot = mapDraftBuilderSlot;
                // The selected cards are appended after the slot's existing picks, and the whole
                // slot is saved.
                int[] cards = TradeJson.Items(TradeJson.Get(TradeJson.Items(TradeJson.Get(mapDraftData, "slots"))[slot], "picks")).Select(p => TradeJson.Num(p, "cardId")).Concat(mapDraftBuilderSelected.Values).ToArray();
                SaveMapDraftBuilder(slot, cards);
                mapDraftBrowseOpen = false; mapDraftBuilderSlot = -1; mapDraftBuilderSelected.Clear(); mapDraftPopup = "";
            }
        }
        // The popup and tooltip are drawn after GUI.enabled is restored, so they stay interactive
        // and appear above the cards.
        GUI.enabled = wasEnabled;
        DrawMapDraftPopup(window);
        DrawMapDraftTooltip(window);
        // Escape is handled after drawing and is consumed, so it closes only the browser and not
        // the window behind it.
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
        { mapDraftBrowseOpen = false; mapDraftBuilderSlot = -1; mapDraftBuilderSelected.Clear(); mapDraftPopup = ""; Event.current.Use(); }
    }

    internal string? MapDraftSourceRoomCode => mapDraftSourceCode;

    private void SelectMapDraftTab()
    {
        // Switching to map draft leaves trading, stops any typing and closes the base, settings
        // and preset lists.
        mapDraftTab = true; tradingTab = false; typing = false; tradeTyping = ""; baseListOpen = settingsListOpen = tradePresetsOpen = false;
        tradeContextRoom = default;
        LoadMapDraftTokens();
        // Setting the history and lobby times to DateTime.MinValue puts them before any current
        // time.
        mapDraftNextHistory = mapDraftNextLobby = DateTime.MinValue;
        // The bid search is seeded only once, from the trade nickname, then the profile game
        // nickname, then the profile name; a search runs only when one of them is non-empty.
        if (!mapDraftSearchInitialized)
        {
            mapDraftSearchInitialized = true;
            mapDraftBidQuery = tradeNick.Trim();
            if (mapDraftBidQuery.Length == 0) mapDraftBidQuery = profile?.GameNickname ?? profile?.Name ?? "";
            if (mapDraftBidQuery.Length > 0) SearchMapDraftBids();
        }
        OpenTrading(); tradeNextList = DateTime.MinValue;
    }

    private void OpenMapDraft(string? roomCode)
    {
        CloseGenerationModal();
        CloseMapDraftContext();
        // A null code stays null, and any other code is normalized by DraftFormat.RoomCode before
        // it is stored.
        mapDraftSourceCode = roomCode == null ? null : DraftFormat.RoomCode(roomCode);
        SelectMapDraftTab();
        mapDraftModalOpen = true;
        BeginMapDraft(roomCode);
    }

    private void CloseMapDraftContext()
    {
        // Clears the context room code together with its clone room, so a reopened context never
        // shows a stale clone.
        mapDraftContextCode = null; mapDraftCloneRoom = default;
    }

    private void OpenMapDraftContext(string roomCode, Vector2 point, JsonElement cloneRoom = default)
    {
        // The code is normalized so it matches codes stored elsewhere in the same format.
        mapDraftContextCode = DraftFormat.RoomCode(roomCode);
        mapDraftContextPoint = point; mapDraftCloneRoom = cloneRoom;
        // Typing is stopped and every dropdown is closed, so the context menu is the only open
        // overlay.
        typing = false;
        tradeTyping = "";
        baseListOpen = settingsListOpen = tradePresetsOpen = false;
        tradeContextRoom = default;
    }
}
