/*
 * Wraps scroll views, tooltips, slot images, player cards and a feedback settings dialog so that
 * each draws either with the fantasy workspace theme or with plain Unity IMGUI, depending on
 * FantasyWorkspace. The feedback methods compare the current trading or draft room state against
 * the last signature or revision they recorded. Only on a change do they pass a
 * FantasyRoomFeedback snapshot to the feedback model, which drives sound and motion cues. The
 * generation dialog is loaded in three steps: OpenGenerationModal starts a background task,
 * UpdateGenerationModal polls it each frame and copies the result into fields, and
 * CloseGenerationModal cancels it. The three share the generationLoad and generationCancellation
 * fields.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace QuavoNor.DraftBridge;

internal sealed partial class ImportWindowState
{
    /// <summary>
    /// The caller's member name and line form the themed scroll key, so each call site keeps its
    /// own scroll state. Every call must be matched by UiEndScroll while FantasyWorkspace still has
    /// the same value, or the begin and end go to different systems.
    /// </summary>
    private Vector2 UiScroll(Rect rect, Vector2 position, Rect content, bool horizontal, bool vertical, GUIStyle? h, GUIStyle? v, GUIStyle? background,
        [CallerMemberName] string source = "", [CallerLineNumber] int line = 0)
    {
        if (!FantasyWorkspace) return GUI.BeginScrollView(rect, position, content, horizontal, vertical, h, v, background);
        return fantasyTheme.BeginScroll(rect, position, content, "work-scroll:" + source + ":" + line, GUI.enabled);
    }

    private void UiEndScroll(bool interactive)
    {
        if (FantasyWorkspace) fantasyTheme.EndScroll(interactive);
        else GUI.EndScrollView(interactive);
    }

    private void UiTooltip(Rect bounds, string text, GUIStyle style, string title = "", string detail = "")
    {
        // Only the Repaint pass draws here, so layout and input events never move the fade or
        // anchor state. The signature prefix keeps a draft dialog tooltip separate from a sidebar
        // tooltip with the same text.
        if (!FantasyWorkspace || Event.current.type != EventType.Repaint) return;
        string signature = (mapDraftModalOpen || mapDraftModalClosing ? "draft:" : "sidebar:") + title + "\n" + text + "\n" + detail;
        // Empty text or blocked input resets both trackers, so the next tooltip starts its fade
        // and anchor from scratch.
        if (text.Length == 0 || !fantasyTheme.InputAllowed)
        {
            workspaceTooltip.Reset();
            tooltipAnchor.Reset();
            return;
        }
        (double x, double y) = tooltipAnchor.Observe(signature, UiPointer.x, UiPointer.y);
        // A false result skips drawing for this frame while the tracker keeps timing the same
        // signature.
        if (!workspaceTooltip.Observe(signature, Now, true)) return;
        // tooltipWidth holds the panel's horizontal size. It starts at 100 * density, grows
        // to the widest line plus both pads, and is capped at width. For example, at density 1 a
        // widest line of 300 gives 336, which leaves a content width of 300.
        float pad = 18 * workspaceDensity, width = Math.Min(420 * workspaceDensity, bounds.width - 24), tooltipWidth = 100 * workspaceDensity;
        using (fantasyTheme.Typography.Use(style))
            foreach (string line in (title + "\n" + text + "\n" + detail).Split('\n')) tooltipWidth = Math.Max(tooltipWidth, style.CalcSize(new GUIContent(line)).x + 2 * pad);
        tooltipWidth = Math.Min(width, tooltipWidth);
        float contentWidth = Math.Max(1, tooltipWidth - 2 * pad);
        float textHeight = WorkspaceParagraph(text, contentWidth, style).Height;
        float titleHeight = title.Length > 0 ? WorkspaceParagraph(title, contentWidth, style).Height + 6 * workspaceDensity : 0;
        float detailHeight = detail.Length > 0 ? WorkspaceParagraph(detail, contentWidth, style).Height + 6 * workspaceDensity : 0;
        PanelRect tooltip = FantasyOverlayLayout.Tooltip(bounds.x, bounds.y, bounds.width, bounds.height, x, y, tooltipWidth, textHeight + titleHeight + detailHeight + 36 * workspaceDensity);
        Rect panel = new((float)tooltip.X, (float)tooltip.Y, (float)tooltip.Width, (float)tooltip.Height);
        var before = GUI.color;
        float fontBefore = fantasyTheme.Typography.Opacity;
        // With motion set to Off, the tooltip model gets a flag so its alpha can skip the fade.
        float alpha = (float)workspaceTooltip.Alpha(Now, fantasyTheme.Feedback?.Options.Motion == FantasyMotionLevel.Off);
        GUI.color = new Color(1, 1, 1, alpha);
        fantasyTheme.Typography.Opacity = alpha;
        try
        {
            // The finally block restores GUI.color and the font opacity even if a draw call
            // throws, so later controls are not left faded.
            FantasyTheme.Blend(panel, new Color(.035f, .055f, .085f, alpha));
            fantasyTheme.TooltipPanel(panel);
            float textX = panel.x + pad, textY = panel.y + 18 * workspaceDensity;
            if (title.Length > 0)
            {
                // The title colour is set on the caller's shared style and must be put back right
                // after the title is drawn.
                var original = style.normal.textColor; style.normal.textColor = FantasyTheme.Heading;
                DrawLabel(new Rect(textX, textY, contentWidth, titleHeight), title, style); style.normal.textColor = original; textY += titleHeight;
            }
            // The body height is clipped to the room left above the bottom padding and the detail
            // block, and never falls below 1.
            DrawLabel(new Rect(textX, textY, contentWidth, Math.Min(textHeight, Math.Max(1, panel.yMax - textY - 18 * workspaceDensity - detailHeight))), text, style);
            textY += textHeight;
            if (detail.Length > 0) DrawLabel(new Rect(textX, textY + 6 * workspaceDensity, contentWidth, Math.Max(1, Math.Min(detailHeight, panel.yMax - textY - 18 * workspaceDensity))), detail, style);
        }
        finally { GUI.color = before; fantasyTheme.Typography.Opacity = fontBefore; }
    }

    private void UiSlot(Rect rect, string value, string kind)
    {
        if (value.Length > 0) DrawTradeImages(rect, value, kind);
        else fantasyTheme.EmptySlot(rect);
    }

    private void DrawFantasyParticipants(Rect rect, float d, TradingParticipant[] players, bool[] confirmed, string scope)
    {
        Rect R(PanelRect layout) => new(rect.x + (float)layout.X, rect.y + (float)layout.Y, (float)layout.Width, (float)layout.Height);
        // The font size of the shared heading style is changed for the cards and restored after
        // the loop. Nothing restores it if a call in between throws.
        int old = searchHeading!.fontSize;
        searchHeading.fontSize = Math.Max(9, (int)(15 * d));
        // At most two cards are drawn, with role 0 as the first card. The confirmed array must
        // have an entry for each role shown.
        for (int role = 0; role < Math.Min(2, players.Length); role++)
        {
            TradingParticipant player = players[role];
            var key = (rect.width, rect.height, role, d);
            // Layouts are cached by rect size, role and density. Once the cache holds more than 32
            // entries it is emptied, which limits its growth when windows are resized.
            if (!workspacePlayers.TryGetValue(key, out var layout)) { if (workspacePlayers.Count > 32) workspacePlayers.Clear(); workspacePlayers[key] = layout = new(rect.width, rect.height, role, d); }
            fantasyTheme.FantasyPlayerCard(R(layout.Card), role == 0);
            JsonElement bidState = TradeJson.Get(TradeJson.Get(tradeData, "room"), "bid_state");
            JsonElement[] cells = TradeJson.Items(TradeJson.Get(bidState, "slots"));
            int cursor = TradeJson.Num(bidState, "currentSlotIndex");
            // A player is marked active only while a room-scope card is bidding, the cursor lies
            // inside the slots array, and that slot's currentBidder equals the player's role.
            bool active = scope == "room:" && TradeJson.Str(TradeJson.Get(tradeData, "room"), "status") == "bidding"
                && cursor >= 0 && cursor < cells.Length && TradeJson.Str(cells[cursor], "currentBidder") == player.Role;
            DrawSingleLine(R(layout.Name), active ? T("fantasy_active_player", player.Name) : player.Name.Length > 0 ? player.Name : T("fantasy_wait_player"), searchHeading);
            // An unfilled seat in a room shows the invite control and three empty slots instead of
            // money and picks.
            if (player.Name.Length == 0 && scope == "room:")
            {
                DrawTradeInvite(new(R(layout.Card).x + 12 * d, R(layout.Card).y + 52 * d, R(layout.Card).width - 24 * d, 32 * d));
                for (int kind = 0; kind < 3; kind++) UiSlot(R(layout.Icons[kind]), "", kind == 0 ? "color" : kind == 1 ? "faction" : "hero");
            }
            else
            {
                DrawSingleLine(R(layout.BalanceCaption), T("fantasy_gold_balance"), tradeSmallStyle ?? label);
                DrawSingleLine(R(layout.DeltaCaption), T("fantasy_gold_delta"), tradeSmallStyle ?? label);
                TradeMoney(R(layout.Balance), player.Balance, scope + "balance:" + player.Role, false);
                TradeMoney(R(layout.Delta), player.Net, scope + "net:" + player.Role, true);
                string[] choices = new[] { player.Color, player.Faction, player.Hero };
                string[] kinds = new[] { "color", "faction", "hero" };
                for (int kind = 0; kind < 3; kind++)
                {
                    Rect slot = R(layout.Icons[kind]); UiSlot(slot, choices[kind], kinds[kind]);
                    // Slot hover is set first, so the whole-card hover below only fills tradeHover
                    // when no slot claimed it.
                    if (slot.Contains(UiPointer)) tradeHover = choices[kind].Length > 0 ? TradeAssetName(choices[kind], kinds[kind]) : T("fantasy_empty_slot");
                }
                Rect ready = R(layout.Ready);
                if (scope == "room:")
                {
                    fantasyTheme.Readiness(new(ready.x, ready.y, 20 * d, 20 * d), confirmed[role]);
                    DrawSingleLine(new(ready.x + 26 * d, ready.y, ready.width - 26 * d, ready.height), player.Name.Length == 0 ? T("fantasy_wait_player") : T(confirmed[role] ? "fantasy_ready" : "fantasy_wait_action"), tradeSmallStyle ?? label);
                }
                if (R(layout.Card).Contains(UiPointer) && tradeHover.Length == 0)
                    tradeHover = player.Name + "\n" + T("fantasy_gold_balance") + ": " + player.Balance + "\n" + T("detail_gold", player.Net.ToString("+#;-#;0"));
            }
        }
        searchHeading.fontSize = old;
    }

    /// <summary>
    /// The raw value passes through unchanged unless the themed panel is open and not closing, in
    /// which case the feedback model may return a changed value tracked through
    /// feedbackNumericDelta.
    /// </summary>
    private double FeedbackNumber(string key, double value) => visible && !panelClosing && FantasyWorkspace && fantasyTheme.Feedback is { } feedback
        ? feedback.Model.Number(key, value, Now, out feedbackNumericDelta) : value;

    private void FeedbackCopied(string key)
    {
        if (!FantasyWorkspace) return;
        // feedbackCopyKey marks which key was copied until 1.3 seconds from now.
        feedbackCopyKey = key; feedbackCopyUntil = Now + 1.3;
        // Adding the frame count makes each copy cue's id unique, so copying the same key again in
        // a later frame still emits.
        fantasyTheme.Feedback?.Model.Emit(FantasyCue.Activate, "copy:" + key + ":" + Time.frameCount, Now, false);
    }

    private void FeedbackTrading(TradingPhase phase)
    {
        if (!visible || panelClosing || mapDraftModalClosing || !FantasyWorkspace || fantasyTheme.Feedback is not { } feedback) return;
        // An operation counts as failed when the notice starts with the localized trade_error text
        // or equals the trade_uncertain text.
        feedback.Operation("trade-command", TradingCommandBusy, tradeNotice.StartsWith(T("trade_error"), StringComparison.Ordinal) || tradeNotice == T("trade_uncertain"));
        JsonElement room = TradeJson.Get(tradeData, "room"); string role = TradeJson.Str(tradeData, "myRole");
        if (room.ValueKind != JsonValueKind.Object) { feedback.Model.Forget("trade:" + tradeCode); feedbackTradeSignature = ""; return; }
        string status = TradeJson.Str(room, "status");
        string revision = status + ":" + phase.Index + ":" + phase.Status;
        fantasyTheme.Context = "trade:" + tradeCode + ":" + revision;
        // Room state more than 5 seconds old, or waiting for a resync, is dropped from the model.
        // This keeps cues from firing on stale data.
        if (Now - feedbackTradeReceived > 5 || tradeNeedsResync) { feedback.Model.Forget("trade:" + tradeCode); feedbackTradeSignature = ""; return; }
        // Snapshots are sent only on Repaint, and only when the state signature changed or the
        // model no longer holds this room.
        if (Event.current.type != EventType.Repaint || tradeStateSignature == feedbackTradeSignature && feedback.Model.HasRoom("trade:" + tradeCode)) return;
        // The signature is recorded before the local player is looked up. If that player is
        // missing, the lookup is not retried until the state changes.
        feedbackTradeSignature = tradeStateSignature;
        TradingParticipant? local = Array.Find(TradingParticipants.Build(tradeData, tradeAssets), p => p.Role == role);
        if (local is null || role.Length == 0) return;
        // A turn is pending only while the room is bidding and the phase offers choices or
        // commands. Pick count and pick order are passed as zero for trading rooms.
        feedback.Model.Observe(new FantasyRoomFeedback("trade:" + tradeCode, role, revision, phase.Index, status == "bidding" && (phase.Choices.Length > 0 || phase.Commands.Length > 0), local.Ready, 0, 0, local.Balance, status == "completed", false), Now);
    }

    private void FeedbackMapDraft()
    {
        if (!visible || panelClosing || mapDraftModalClosing || !FantasyWorkspace || fantasyTheme.Feedback is not { } feedback) return;
        feedback.Operation("draft-command", mapDraftWork != null, mapDraftNotice.Length > 0, mapDraftSavingSettings);
        string room = mapDraftRoomCode; int me = TradeJson.Num(mapDraftData, "mySlot");
        JsonElement[] cells = TradeJson.Items(TradeJson.Get(mapDraftData, "slots")); string status = TradeJson.Str(mapDraftData, "status"); int round = TradeJson.Num(mapDraftData, "round");
        fantasyTheme.Context = "draft:" + room + ":" + round + ":" + status;
        string revision = room + ":" + TradeJson.Num(mapDraftData, "revision") + ":" + me;
        // The model's room is dropped when the draft clock is over 5 seconds old, or when it
        // jumped more than 5 seconds since the previous call. The clearing of the revision then
        // forces a fresh snapshot.
        if (Now - mapDraftClockAt > 5 || feedbackDraftReceived > 0 && mapDraftClockAt - feedbackDraftReceived > 5) { feedback.Model.Forget("draft:" + room); feedbackDraftRevision = ""; }
        feedbackDraftReceived = mapDraftClockAt;
        if (Now - mapDraftClockAt > 5 || Event.current.type != EventType.Repaint || revision == feedbackDraftRevision && feedback.Model.HasRoom("draft:" + room)) return;
        feedbackDraftRevision = revision;
        // The revision is recorded before the slot check, so an out-of-range slot index is not
        // re-examined until the revision changes.
        if (me < 0 || me >= cells.Length) return;
        JsonElement slot = cells[me]; JsonElement[] picks = TradeJson.Items(TradeJson.Get(slot, "picks")); int order = 0;
        // The highest pick order is passed on, and it stays 0 when there are no picks.
        foreach (JsonElement pick in picks) order = Math.Max(order, TradeJson.Num(pick, "order"));
        feedback.Model.Observe(new FantasyRoomFeedback("draft:" + room, me.ToString(), status, round, status == "drafting" && !TradeJson.Yes(slot, "confirmed") && !TradeJson.Yes(slot, "ended"), TradeJson.Yes(slot, "ready"), picks.Length, order, TradeJson.Num(slot, "dust"), status == "finished", TradeJson.Yes(mapDraftData, "builder")), Now);
    }

    private string FeedbackNotice()
    {
        if (!FantasyWorkspace || fantasyTheme.Feedback is not { } feedback) return "";
        var notices = feedback.Model.Notices;
        // Only the newest notice is shown, and only until its Until time. Any cue other than
        // YourTurn or RoomComplete gives an empty string.
        if (notices.Count == 0 || notices[^1].Until <= Now) return "";
        FantasyNotice notice = notices[^1];
        return notice.Kind == FantasyCue.YourTurn ? T("feedback_your_turn") : notice.Kind == FantasyCue.RoomComplete ? T("feedback_complete") : "";
    }

    private void DrawFeedbackSettings()
    {
        if (fantasyTheme.Feedback is not { } feedback) return;
        // The scale follows screen height and is clamped to 0.65–1.5. For example, 720 pixels
        // gives about 0.67, and 2160 would give 2 but is clamped to 1.5.
        float d = Math.Clamp(Screen.height / 1080f, .65f, 1.5f);
        float w = Math.Min(Screen.width - 24, 470 * d), h = Math.Min(Screen.height - 24, 450 * d);
        Rect box = new((Screen.width - w) / 2, (Screen.height - h) / 2, w, h);
        Event e = Event.current;
        // Escape, or a click outside the box, closes the dialog and consumes the event before
        // anything is drawn.
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape || e.type == EventType.MouseDown && !box.Contains(UiPointer))
        { feedbackSettingsOpen = false; e.Use(); return; }
        // The dialog forces GUI.enabled on so its controls work even if the caller disabled the
        // GUI, and it restores the old value at the end.
        bool old = GUI.enabled; GUI.enabled = true;
        PanelTheme.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, .65f));
        fantasyTheme.Density = d; fantasyTheme.Context = "feedback-settings"; fantasyTheme.FantasyModal(box);
        GUIStyle style = fantasyText!, action = fantasyButton!;
        var options = feedback.Options;
        UiText(new(box.x + 24 * d, box.y + 22 * d, w - 80 * d, 32 * d), new(T("feedback_title")), fantasyHeading);
        if (fantasyTheme.IconButton(new(box.xMax - 52 * d, box.y + 20 * d, 30 * d, 30 * d), "icon_close", action, "settings-close")) feedbackSettingsOpen = false;
        float y = box.y + 65 * d;
        // Toggle advances the captured y by 40 * density after each row, so the rows stack in call
        // order.
        void Toggle(string key, string label, bool value)
        { if (fantasyTheme.FantasyButton(new(box.x + 24 * d, y, w - 48 * d, 32 * d), (value ? "☑ " : "☐ ") + T(label), style, key)) feedback.Settings.Set(key, 0); y += 40 * d; }
        Toggle("sounds", "feedback_sounds", options.Sounds); Toggle("hover", "feedback_hover", options.HoverSounds); Toggle("turn", "feedback_turn", options.TurnSounds); Toggle("timer", "feedback_timer", options.TimerSounds);
        UiText(new(box.x + 24 * d, y, w - 150 * d, 32 * d), new(T("feedback_volume", options.Volume)), style);
        // Each volume button asks for a change of 5 from the current value. Any range limit is
        // left to Settings.Set.
        if (fantasyTheme.FantasyButton(new(box.xMax - 118 * d, y, 42 * d, 32 * d), "−", action, "volume-less")) feedback.Settings.Set("volume", options.Volume - 5);
        if (fantasyTheme.FantasyButton(new(box.xMax - 70 * d, y, 42 * d, 32 * d), "+", action, "volume-more")) feedback.Settings.Set("volume", options.Volume + 5);
        y += 44 * d; UiText(new(box.x + 24 * d, y, w - 48 * d, 26 * d), new(T("feedback_motion")), style); y += 30 * d;
        // The tab index is copied into a local before the button check, and the selected tab is
        // the one equal to the current motion level.
        for (int i = 0; i < 3; i++) { int index = i; float tw = (w - 48 * d) / 3; if (fantasyTheme.FantasyTab(new(box.x + 24 * d + i * tw, y, tw, 36 * d), T("feedback_motion_" + i), action, "motion:" + i, (int)options.Motion == i)) feedback.Settings.Set("motion", index); }
        y += 48 * d; if (fantasyTheme.FantasyButton(new(box.x + 24 * d, y, w - 48 * d, 34 * d), T("feedback_reset"), action, "reset")) feedback.Settings.Set("reset", 0);
        // All remaining mouse, key and scroll events are consumed, so controls behind the modal do
        // not react to them.
        GUI.enabled = old; if (e.isMouse || e.type is EventType.KeyDown or EventType.KeyUp or EventType.ScrollWheel) e.Use();
    }

    private void OpenGenerationModal(string code)
    {
        // Any earlier load is cancelled first, and the current base, settings and tab are recorded
        // for the dialog.
        CloseGenerationModal(); generationCode = DraftFormat.RoomCode(code); generationBase = baseId; generationSettings = settingsId; generationFromTrading = tradingTab;
        typing = false; tradeTyping = ""; tradeContextRoom = default; baseListOpen = settingsListOpen = tradePresetsOpen = false; generationBans.Clear();
        generationError = ""; generationRoom = default;
        // Room data already held for the same code, from the trading tab or the import summary, is
        // reused instead of fetched. A default element means it must be fetched.
        JsonElement room = tradingTab && tradeCode == code ? tradeData : importSummaryCode == code ? importSummaryData : default;
        // Assets and the artifact catalog are copied into locals so the background task does not
        // read fields that the UI thread may change.
        JsonElement assets = tradeAssets; GeneratorArtifact[] catalog = generationArtifacts;
        // The token is linked to the window lifetime, so disposing the window also cancels the
        // load.
        generationCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        CancellationToken ct = generationCancellation.Token;
        generationLoad = Task.Run(async () =>
        {
            Task<JsonElement> roomTask = room.ValueKind == JsonValueKind.Object ? Task.FromResult(room) : Trader.Call(TradingClient.RoomPath(code, ""), cancel: ct);
            Task<JsonElement> assetTask = assets.ValueKind == JsonValueKind.Object ? Task.FromResult(assets) : Trader.Call("/api/bid/assets", cancel: ct);
            // The cached catalog is reused only when it holds exactly six artifacts; otherwise it
            // is fetched again.
            Task<GeneratorArtifact[]> catalogTask = catalog.Length == 6 ? Task.FromResult(catalog) : new DraftClient(http).Artifacts(ct);
            // All three requests run at the same time, and the tuple is built only after every one
            // has finished.
            await Task.WhenAll(roomTask, assetTask, catalogTask);
            return (await roomTask, await assetTask, await catalogTask);
        }, ct);
    }

    private void UpdateGenerationModal()
    {
        var load = generationLoad;
        // The task is polled from the UI thread and is taken once, by clearing the field, when it
        // completes.
        if (load is not { IsCompleted: true }) return;
        generationLoad = null;
        try
        {
            // GetResult rethrows the task's own exception rather than an AggregateException, so
            // the catches below match it directly.
            var loaded = load.GetAwaiter().GetResult();
            // A dialog closed while loading has a null code, so the late result is discarded.
            if (generationCode is null) return;
            generationRoom = loaded.Item1; tradeAssets = loaded.Item2; generationArtifacts = loaded.Item3;
            // Generation works only for completed rooms; any other status sets the unsupported
            // error.
            if (TradeJson.Str(TradeJson.Get(generationRoom, "room"), "status") != "completed") generationError = T("unsupported");
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { generationError = Error(e); }
    }

    private void CloseGenerationModal()
    {
        generationCode = null; generationCancellation?.Cancel(); generationCancellation?.Dispose(); generationCancellation = null;
        // A task still running after being dropped gets a continuation that reads its exception,
        // so a fault is never left unobserved.
        if (generationLoad != null) _ = generationLoad.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        generationLoad = null;
    }
}
