/*
 * Draws the map-draft room modal and runs its network flow: creating or joining a room, sending
 * player actions, autosaving setup settings and generating the final map for import. Every server
 * call goes through MapDraftRun, which allows only one task in mapDraftWork at a time. That task
 * does the HTTP work and returns an Action that holds all window-state changes. Each server reply
 * passes through ApplyMapDraftData, which drops snapshots from another room or an older revision,
 * saves any new room token to an encrypted file, and refreshes the settings fields unless local
 * edits are pending. The draw methods read this state on every frame and turn off input while work
 * or a popup is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;


namespace QuavoNor.DraftBridge {
  internal sealed partial class ImportWindowState {
    /// <summary>
    /// Lays out the modal on each IMGUI pass: it restyles the fonts, draws either the browser or
    /// the room view, then draws the footer, popup and tooltip last so they sit on top.
    /// </summary>
    private void DrawMapDraftModalContent(MapDraftModalLayout geometry)
    {
      // R copies a layout rect unchanged; S treats it as relative to the content window and adds
      // the window origin, which the workspace sections need.
      Rect R(PanelRect r) => new((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);
      Rect window = R(geometry.ContentWindow);
      Rect S(PanelRect r) => new(window.x + (float)r.X, window.y + (float)r.Y, (float)r.Width, (float)r.Height);
      // Font scale follows window width: an 800-wide window gives 0.8, so the small font is max(9,
      // (int)9.6) = 9; scaling stops below 650 or above 1150 pixels.
      float scale = Math.Clamp(window.width / 1000f, 0.65f, 1.15f);
      // Styles are created once with ??=, but their sizes are set again on every frame, so a
      // resize or a FantasyWorkspace switch shows at once.
      mapDraftSmall ??= PanelTheme.Style(11, false, false);
      mapDraftSmall.fontSize =
        FantasyWorkspace ? (int)(14f * workspaceTextScale) : Math.Max(9, (int)(12f * scale));
      mapDraftCardTitle ??= PanelTheme.Style(13, true, true);
      mapDraftCardTitle.fontSize = FantasyWorkspace
        ? FantasyPolishLayout.CardFont(15, workspaceTextScale)
        : Math.Max(9, (int)(13f * scale));
      mapDraftCardTitle.normal.textColor = PanelTheme.Cream;
      mapDraftSelection ??= PanelTheme.Style(11, true, true);
      mapDraftSelection.fontSize = mapDraftSmall.fontSize;
      mapDraftSelection.normal.textColor = PanelTheme.Cream;
      mapDraftClock ??= PanelTheme.Style(17, true, true);
      mapDraftClock.fontSize =
        FantasyWorkspace ? Math.Min(24, (int)(20f * workspaceTextScale))
        : Math.Max(12, (int)(18f * scale));
      mapDraftClock.normal.textColor = PanelTheme.Cream;
      mapDraftRoundHelp ??= PanelTheme.Style(10, false, true);
      mapDraftRoundHelp.fontSize =
        FantasyWorkspace ? (int)(13f * workspaceTextScale)
        : Math.Max(8, (int)(11f * scale));
      mapDraftPrice ??= PanelTheme.Style(11, false, false);
      mapDraftPrice.fontSize = FantasyWorkspace
        ? FantasyPolishLayout.CardFont(17, workspaceTextScale)
        : mapDraftSmall.fontSize;
      mapDraftPrice.fontStyle = FantasyWorkspace ? FontStyle.Bold : FontStyle.Normal;
      mapDraftPrice.alignment = FantasyWorkspace ? TextAnchor.MiddleCenter : TextAnchor.MiddleRight;
      mapDraftTooltip ??= PanelTheme.Style(12, false, false);
      mapDraftTooltip.fontSize =
        FantasyWorkspace ? (int)(14f * workspaceTextScale) : Math.Max(10, (int)(13f * scale));
      // The view is chosen in this order: browser, builder, drafting, finished, else setup. The
      // key only selects the typography diagnostic, whose scope is disposed when the method ends.
      string mapDraftStageKey =
        mapDraftBrowseOpen ? "map-draft:collection"
        : TradeJson.Yes(mapDraftData, "builder") ? "map-draft:builder"
        : TradeJson.Str(mapDraftData, "status") == "drafting" ? "map-draft:drafting"
        : TradeJson.Str(mapDraftData, "status") == "finished" ? "map-draft:finished"
        : "map-draft:setup";
      using IDisposable? mapDraftDiagnostic = FantasyWorkspace
          && mapDraftData.ValueKind == JsonValueKind.Object
          && fantasyTheme.Typography.NeedsWorkspaceDiagnostic(mapDraftStageKey)
        ? fantasyTheme.Typography.WorkspaceDiagnostic(mapDraftStageKey,
            new("body", label), new("heading", heading), new("secondary", mapDraftSmall),
            new("card", mapDraftCardTitle), new("timer", mapDraftClock), new("tooltip", mapDraftTooltip),
            new("button", button))
        : null;
      // The flag is set before loading, so a missing or broken dust texture is tried only once and
      // mapDraftDust stays null.
      if (!mapDraftDustAttempted) {
        mapDraftDustAttempted = true;
        try {
          mapDraftDust = LoadTexture("map-draft-dust.png");
        } catch { }
      }
      // The card browser replaces the whole room view and skips the footer, popup and tooltip.
      if (mapDraftBrowseOpen) {
        DrawMapDraftBrowser(window);
        return;
      }
      bool enabled = GUI.enabled;
      // Loaded room data with no memberId means the player has no seat, as after a full or started
      // room in JoinMapDraft.
      bool spectator = mapDraftData.ValueKind == JsonValueKind.Object &&
        TradeJson.Str(mapDraftData, "memberId").Length == 0;
      // The prior GUI.enabled is saved so the footer can be drawn with it; input is off for
      // spectators, during any request, or while a popup is open.
      GUI.enabled = enabled && !spectator && mapDraftWork == null && mapDraftPopup.Length == 0;
      // Hover state is cleared before the sections draw, so a hover only lasts while some section
      // sets it again on this frame.
      mapDraftHover = "";
      mapDraftHoverCard = default;
      if (mapDraftData.ValueKind != JsonValueKind.Object) {
        DrawLabel(new Rect(window.x + 20, window.y + 60, window.width - 40, 80),
            mapDraftWork != null ? T("loading") : mapDraftNotice, label);
      } else {
        bool setup = TradeJson.Str(mapDraftData, "status") == "setup";
        FantasyDraftSections workspaceSections = WorkspaceDraftSections(
          window.width, window.height, setup);
        // The result band is 14% of the window height clamped to 70..105, so a window 600 high
        // gives 84. The seat row is 32 high in setup and 0 afterwards, and the body takes the rest
        // above a 45-pixel footer.
        Rect resultRect = new(window.x + 14, window.y + 48,
          window.width - 28, Math.Clamp(window.height * 0.14f, 70f, 105f));
        if (FantasyWorkspace) resultRect = S(workspaceSections.Players);
        DrawMapDraftResult(resultRect, setup);
        Rect seatRect = new(resultRect.x, resultRect.yMax + 3, resultRect.width, setup ? 32 : 0);
        if (FantasyWorkspace) seatRect = S(workspaceSections.Seats);
        DrawMapDraftSeats(seatRect, setup);
        Rect contentRect = new(resultRect.x, seatRect.yMax + 8, resultRect.width,
          window.yMax - seatRect.yMax - 45);
        if (FantasyWorkspace) contentRect = S(workspaceSections.Body);
        if (setup) {
          // During an autosave the setup fields stay editable so typing isn't cut off; any other
          // request still locks them.
          GUI.enabled = enabled && !spectator && (mapDraftWork == null || mapDraftSavingSettings)
              && mapDraftPopup.Length == 0;
          DrawMapDraftSettings(contentRect);
        } else
          DrawMapDraftGame(contentRect);
      }
      // Restored before the footer so the notice line is never drawn disabled.
      GUI.enabled = enabled;
      // The footer shows the first non-empty item from this list: window notice, feedback notice,
      // spectator hint, room code.
      DrawSingleLine(new Rect(window.x + (FantasyWorkspace ? 50 : 14),
          window.yMax - (FantasyWorkspace ? 62 : 30), window.width - (FantasyWorkspace ? 100 : 28), 24),
        mapDraftNotice.Length > 0 ? mapDraftNotice
        : FeedbackNotice().Length > 0 ? FeedbackNotice()
        : spectator ? T("map_draft_spectator")
        : mapDraftRoomCode.Length > 0 ? T("map_draft_room", mapDraftRoomCode) : "",
        mapDraftSmall);
      DrawMapDraftPopup(window);
      DrawMapDraftTooltip(window);
    }
    private void DrawMapDraftEye(Rect eye)
    {
      // When the atlas glyph draws, nothing more is done. Otherwise the eye is plotted by hand,
      // and only in the Repaint pass.
      if (FantasyWorkspace && fantasyTheme.AtlasGlyph(eye, "atlas6_eye_open", 1f)) return;
      if (Event.current.type != EventType.Repaint) return;
      for (int i = 0; i < 18; i++) {
        // Each lid follows a half-ellipse 18 wide and 4 high: at i = 0 the offset is 0, and at i =
        // 8 it is about 3.99, so the lids meet at both ends.
        float y = 4f * MathF.Sqrt(Math.Max(0f, 1f - MathF.Pow((i - 8.5f) / 8.5f, 2f)));
        PanelTheme.Fill(new Rect(eye.x + i, eye.y + 5 - y, 1f, 1f), PanelTheme.Gold);
        PanelTheme.Fill(new Rect(eye.x + i, eye.y + 5 + y, 1f, 1f), PanelTheme.Gold);
      }
      PanelTheme.Fill(new Rect(eye.x + 7, eye.y + 3, 4, 5), PanelTheme.Gold);
    }
    private void DrawMapDraftTooltip(Rect window)
    {
      GUIStyle? style = mapDraftTooltip;
      // Nothing is drawn until DrawMapDraftModalContent has created the style.
      if (style is null) return;
      if (FantasyWorkspace) {
        // A popup hint wins over hover text, and hover text wins over the header hint. For a card,
        // the subtitle shows priority / 10 using integer division (37 gives 3), then the cost.
        UiTooltip(window, mapDraftPopup.Length == 0
            ? mapDraftHover.Length > 0 ? mapDraftHover : mapDraftHeaderHint
            : mapDraftPopupHint,
          style, mapDraftHoverCard.ValueKind == JsonValueKind.Object
            ? MapDraftText(mapDraftHoverCard, "name") : "",
          mapDraftHoverCard.ValueKind == JsonValueKind.Object
            ? T("map_draft_priority", TradeJson.Num(mapDraftHoverCard, "priority") / 10)
              + " · " + T("fantasy_card_cost", TradeJson.Num(mapDraftHoverCard, "cost"))
            : "");
        return;
      }
      if (mapDraftHover.Length == 0 || mapDraftPopup.Length > 0) return;
      // Width is the text width plus 20 padding, kept between 100 and the smaller of 420 or the
      // window width minus 24.
      float width = Math.Clamp(style.CalcSize(new GUIContent(mapDraftHover)).x + 20f,
        100f, Math.Min(420f, window.width - 24));
      string text = WrapText(mapDraftHover, width - 20, style.fontSize, 10);
      // A hovered card adds 24 for the priority line, and the total is capped at the window height
      // minus 60.
      float height = Math.Min(window.height - 60,
        style.CalcHeight(new GUIContent(text), width - 20) + 20
        + (mapDraftHoverCard.ValueKind == JsonValueKind.Object ? 24 : 0));
      Vector2 pointer = UiPointer;
      // The box is placed 12 to the right of and 16 below the pointer, then clamped so it stays
      // inside the window and below its 40-pixel top band.
      Rect r = new(
        Math.Clamp(pointer.x + 12, window.x + 6, window.xMax - width - 6),
        Math.Clamp(pointer.y + 16, window.y + 40, window.yMax - height - 6),
        width, height);
      UiPanel(r, PanelTheme.Panel, PanelTheme.Gold);
      UiText(new Rect(r.x + 10, r.y + 10, width - 20,
          height - 20 - (mapDraftHoverCard.ValueKind == JsonValueKind.Object ? 24 : 0)),
        new GUIContent(text), style);
      if (mapDraftHoverCard.ValueKind == JsonValueKind.Object) {
        // The style is shared with the body text, so its alignment is switched for the priority
        // line and then put back.
        TextAnchor anchor = style.alignment;
        style.alignment = TextAnchor.LowerRight;
        UiText(new Rect(r.x + 10, r.yMax - 26, width - 20, 20),
          new GUIContent(T("map_draft_priority", TradeJson.Num(mapDraftHoverCard, "priority") / 10)),
          style);
        style.alignment = anchor;
      }
    }
    /// <summary>
    /// Zeroes the preset and marks the lobby default as wanted; it applies now if settings are
    /// loaded, otherwise at a later ApplyMapDraftDefaultPreset call.
    /// </summary>
    private void ResetMapDraftPreset()
    {
      mapDraftGenerationPreset = 0;
      mapDraftDefaultPresetPending = true;
      ApplyMapDraftDefaultPreset();
    }
    private void ApplyMapDraftDefaultPreset()
    {
      if (mapDraftDefaultPresetPending && settingsLoaded) {
        mapDraftGenerationPreset = MapDraftDefaults.LobbyPreset(settingsChoices);
        mapDraftDefaultPresetPending = false;
      }
    }
    /// <summary>
    /// A fingerprint of the six editable settings; the autosave tracker compares it across edits
    /// and with the key sent in a save.
    /// </summary>
    private string MapDraftSettingsKey() => string.Join("|",
      mapDraftDustText, mapDraftChoicesText, mapDraftTimerText, mapDraftTimerEnabled,
      mapDraftDeck, mapDraftHideResult);
    /// <summary>
    /// Each access builds a new client around the shared HttpClient.
    /// </summary>
    private MapDraftClient MapDraftApi => new(http);
    /// <summary>
    /// The token for the current room only; null means no seat, and commands, saves and generation
    /// then do nothing.
    /// </summary>
    private string? MapDraftToken => mapDraftTokens.TryGetValue(mapDraftRoomCode, out string? token) ? token : null;
    private string MapDraftStore => Path.Combine(Environment.GetFolderPath(
      Environment.SpecialFolder.LocalApplicationData), "QuavoNor", "map-draft.dat");
    private void LoadMapDraftTokens()
    {
      // Runs at most once. The flag is set first, so a failed read is not retried and the tokens
      // held in memory are kept.
      if (mapDraftTokensLoaded) return;
      mapDraftTokensLoaded = true;
      try { if (File.Exists(MapDraftStore)) {
          // The file is decrypted with Windows data protection and then parsed. Only entries with
          // a 6-character code and a 64-character token are kept.
          Dictionary<string, string>? stored = JsonSerializer.Deserialize<Dictionary<string, string>>(
            WindowsDataProtection.Transform(File.ReadAllBytes(MapDraftStore), false));
          if (stored is not null) foreach (KeyValuePair<string, string> item in stored)
              if (item.Key.Length == 6 && item.Value.Length == 64) mapDraftTokens[item.Key] = item.Value;
      } } catch { mapDraftNotice = T("trade_store_failed"); }
    }
    private void ApplyMapDraftData(JsonElement data)
    {
      if (TradeJson.Str(data, "roomCode").Length == 0) return;
      string code = TradeJson.Str(data, "roomCode");
      int revision = TradeJson.Num(data, "revision");
      // Snapshots are dropped if they come from another room or an older revision, or if they
      // share the revision but carry an earlier serverNow (local UTC time when absent). With
      // revision 5 held, a revision 4 reply is ignored.
      if (mapDraftRoomCode.Length > 0 && mapDraftRoomCode != code) return;
      if (revision < mapDraftSnapshots.Revision) return;
      long serverMilliseconds = TradeJson.Get(data, "serverNow").ValueKind == JsonValueKind.Number
        ? TradeJson.Get(data, "serverNow").GetInt64() : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
      if (revision == mapDraftSnapshots.Revision && serverMilliseconds < mapDraftServerAt) return;
      // Tempo compensation turns on only when entering a room from none.
      if (mapDraftRoomCode.Length == 0) mapDraftTempoCompensation = true;
      mapDraftSourceCode = TradeJson.Str(data, "sourceCode").Length > 0 ? TradeJson.Str(data, "sourceCode") : null;
      mapDraftRoomCode = TradeJson.Str(data, "roomCode");
      mapDraftClockAt = Now; mapDraftServerAt = serverMilliseconds;
      // The whole token map is encrypted and written to .tmp, then moved over the store, so a
      // failed write leaves the old file. A failure only sets a notice, and the token stays in
      // memory.
      if (TradeJson.Str(data, "token").Length == 64) {
        mapDraftTokens[mapDraftRoomCode] = TradeJson.Str(data, "token");
        try { Directory.CreateDirectory(Path.GetDirectoryName(MapDraftStore)!);
          File.WriteAllBytes(MapDraftStore + ".tmp", WindowsDataProtection.Transform(
            JsonSerializer.SerializeToUtf8Bytes(mapDraftTokens), true));
          File.Move(MapDraftStore + ".tmp", MapDraftStore, true);
        } catch { mapDraftNotice = T("trade_store_failed"); }
      }
      mapDraftNextPoll = DateTime.UtcNow.AddSeconds(1);
      if (TradeJson.Yes(data, "conflict")) mapDraftNotice = T("map_draft_conflict");
      // If mapDraftSnapshots refuses, the room code, token and times set above are kept, but the
      // view data is not replaced.
      if (!mapDraftSnapshots.Accept(code, revision, TradeJson.Str(data, "memberId"))) return;
      // If the presence of a solo slot changes, the timer switch is taken from the server even
      // when local edits are pending.
      bool timingAffected = TradeJson.Items(TradeJson.Get(data, "slots")).Any(p => TradeJson.Yes(p, "solo"))
        != TradeJson.Items(TradeJson.Get(mapDraftData, "slots")).Any(p => TradeJson.Yes(p, "solo"));
      // A new seat makes the sell order and both scroll positions invalid, so they are reset.
      if (TradeJson.Num(mapDraftData, "mySlot") != TradeJson.Num(data, "mySlot")) {
        mapDraftSellOrder = 0;
        mapDraftPicksScroll = default; mapDraftHandScroll = default;
      }
      // MinValue makes the history fetch due at once.
      mapDraftData = data; mapDraftNextHistory = DateTime.MinValue;
      if (timingAffected) mapDraftTimerEnabled = TradeJson.Yes(TradeJson.Get(data, "settings"), "timerEnabled");
      // Once the draft leaves setup, pending edits are dropped so the fields follow the server.
      if (TradeJson.Str(data, "status") != "setup") mapDraftSettingsDirty = false;
      // Definitions are rebuilt from this snapshot and keyed by id; a repeated id keeps the last
      // card.
      mapDraftDefinitions.Clear();
      foreach (JsonElement card in TradeJson.Items(TradeJson.Get(data, "cards")))
        mapDraftDefinitions[TradeJson.Num(card, "id")] = card;
      // Fields are overwritten only when no edits are pending. A missing timerEnabled counts as on
      // unless some slot is solo, and a missing deck counts as Default, matching
      // RefreshMapDraftSettingsDirty.
      if (!mapDraftSettingsDirty) {
        JsonElement settings = TradeJson.Get(data, "settings");
        mapDraftDustText = TradeJson.Num(settings, "dust").ToString();
        mapDraftChoicesText = TradeJson.Num(settings, "choices").ToString();
        mapDraftTimerText = TradeJson.Num(settings, "timer").ToString();
        mapDraftTimerEnabled = TradeJson.Get(settings, "timerEnabled").ValueKind == JsonValueKind.True
          || (TradeJson.Get(settings, "timerEnabled").ValueKind == JsonValueKind.Undefined
            && !TradeJson.Items(TradeJson.Get(data, "slots")).Any(p => TradeJson.Yes(p, "solo")));
        mapDraftHideResult = TradeJson.Yes(settings, "hideResult");
        mapDraftDeck = TradeJson.Str(settings, "deck").Length > 0 ? TradeJson.Str(settings, "deck") : "Default";
      }
      if (TradeJson.Yes(data, "conflict")) mapDraftNotice = T("map_draft_conflict");
      mapDraftNextPoll = DateTime.UtcNow.AddSeconds(1);
    }
    /// <summary>
    /// A call made while a task is pending is dropped. Cancellation follows the window lifetime,
    /// and all state changes stay in the returned Action rather than the background task.
    /// </summary>
    private void MapDraftRun(Func<Task<Action>> action)
    {
      if (mapDraftWork is not null) return;
      mapDraftWork = Task.Run(action, lifetime.Token);
    }
    private void BeginMapDraft(string source)
    {
      LoadMapDraftTokens();
      // While a request runs, the create is only queued and the current room is cleared at once.
      if (mapDraftWork is not null) {
        mapDraftCreateQueued = true; mapDraftQueuedSource = source;
        mapDraftData = default; mapDraftRoomCode = ""; mapDraftSnapshots.Reset(); return;
      }
      string name = tradeNick.Trim();
      // The name falls back from the trimmed nickname to the profile's game nickname, then its
      // name, then a localized default; the second check catches an empty profile string.
      if (name.Length == 0) name = profile?.GameNickname ?? profile?.Name ?? T("map_draft_player");
      if (name.Length == 0) name = T("map_draft_player");
      mapDraftData = default; mapDraftRoomCode = ""; mapDraftSnapshots.Reset(); mapDraftNotice = ""; mapDraftSettingsDirty = false;
      mapDraftAutosave.Reset(); ResetMapDraftPreset();
      CancellationToken ct = lifetime.Token;
      bool signed = profile is not null;
      MapDraftRun(async () => {
        string? access = signed ? await account.TradingAccess(ct) : null;
        JsonElement data = await MapDraftApi.Call("rooms", new { name, sourceCode = source }, null, ct, access);
        JsonElement catalog = await MapDraftApi.Call("catalog", null, null, ct);
        // The catalog is stored and its images prepared before the room snapshot is applied.
        return () => { mapDraftCatalog = catalog; PrepareMapDraftAssets(); ApplyMapDraftData(data); };
      });
    }
    private void JoinMapDraft()
    {
      if (mapDraftWork is not null) return;
      LoadMapDraftTokens();
      MapDraftInvitation invitation;
      try { invitation = MapDraftClient.ParseInvitation(mapDraftInvitation); }
      catch { mapDraftNotice = T("map_draft_bad_invite"); return; }
      // With a saved token for this code, the room is reloaded without joining again.
      string? saved = mapDraftTokens.TryGetValue(invitation.Code, out string? token) ? token : null;
      CancellationToken ct = lifetime.Token;
      bool signed = profile is not null;
      string name = tradeNick.Trim();
      if (name.Length == 0) name = profile?.GameNickname ?? profile?.Name ?? T("map_draft_player");
      if (name.Length == 0) name = T("map_draft_player");
      mapDraftNotice = ""; mapDraftSettingsDirty = false; mapDraftAutosave.Reset();
      mapDraftData = default; mapDraftRoomCode = ""; mapDraftSnapshots.Reset(); mapDraftModalOpen = true;
      ResetMapDraftPreset();
      SelectMapDraftTab();
      MapDraftRun(async () => {
        string? access = signed ? await account.TradingAccess(ct) : null;
        JsonElement data = saved is null ? default
          : await MapDraftApi.Call("rooms/" + invitation.Code, null, saved, ct);
        // No memberId means no seat yet. For a link without an invite, a signed-in player first
        // tries resume, and not_a_member falls through to join by name. If the join fails with
        // room_full or room_started, the room is read without a token, which leaves memberId empty
        // and shows the spectator view.
        if (TradeJson.Str(data, "memberId").Length == 0) {
          if (invitation.Invite.Length > 0)
            data = await MapDraftApi.Call("rooms/" + invitation.Code + "/join", new { name, invite = invitation.Invite }, null, ct, access);
          else {
            if (access is not null) try { data = await MapDraftApi.Call(
                "rooms/" + invitation.Code + "/resume", new { }, null, ct, access);
              } catch (InvalidOperationException error) when (error.Message == "not_a_member") { }
            if (TradeJson.Str(data, "memberId").Length == 0) try { data = await MapDraftApi.Call(
                "rooms/" + invitation.Code + "/join", new { name }, null, ct, access);
              } catch (InvalidOperationException error)
                when (error.Message is "room_full" or "room_started")
              { data = await MapDraftApi.Call("rooms/" + invitation.Code, null, null, ct); }
          }
        }
        JsonElement catalog = await MapDraftApi.Call("catalog", null, null, ct);
        return () => { mapDraftCatalog = catalog; PrepareMapDraftAssets(); ApplyMapDraftData(data); };
      });
    }
    private void MapDraftCommand(object action)
    {
      // The code and snapshot are captured now, so the action carries the revision the player saw
      // with a fresh requestId, and a reply that arrives after a room change is ignored.
      if (mapDraftWork is not null || MapDraftToken is not string token) return;
      string code = mapDraftRoomCode; JsonElement snapshot = mapDraftData;
      bool neutralFlip = FantasyWorkspace;
      CancellationToken ct = lifetime.Token; mapDraftNotice = "";
      MapDraftRun(async () => {
        JsonElement data = await MapDraftApi.Call("rooms/" + code + "/action",
          new { requestId = Guid.NewGuid(), revision = TradeJson.Num(snapshot, "revision"), action },
          token, ct, neutralFlip: neutralFlip);
        return () => { if (code == mapDraftRoomCode) ApplyMapDraftData(data); };
      });
    }
    private void PrepareMapDraftAssets() => PrepareSharedImages(mapDraftCatalog);
    private void RefreshMapDraftSettingsDirty()
    {
      // Rebuilds the server values with the same defaults as ApplyMapDraftData, so unchanged
      // fields never count as dirty. The result goes to the autosave tracker.
      JsonElement s = TradeJson.Get(mapDraftData, "settings");
      bool timerEnabled = TradeJson.Get(s, "timerEnabled").ValueKind == JsonValueKind.True
        || (TradeJson.Get(s, "timerEnabled").ValueKind == JsonValueKind.Undefined
          && !TradeJson.Items(TradeJson.Get(mapDraftData, "slots")).Any(p => TradeJson.Yes(p, "solo")));
      string deck = TradeJson.Str(s, "deck").Length > 0 ? TradeJson.Str(s, "deck") : "Default";
      mapDraftSettingsDirty = mapDraftDustText != TradeJson.Num(s, "dust").ToString()
        || mapDraftChoicesText != TradeJson.Num(s, "choices").ToString()
        || mapDraftTimerText != TradeJson.Num(s, "timer").ToString()
        || mapDraftTimerEnabled != timerEnabled
        || mapDraftDeck != deck || mapDraftHideResult != TradeJson.Yes(s, "hideResult");
      mapDraftAutosave.Observe(MapDraftSettingsKey(), mapDraftSettingsDirty, Now);
    }
    /// <summary>
    /// These ranges must match MapDraftSettings.
    /// </summary>
    private bool ValidMapDraftSettings() =>
      int.TryParse(mapDraftDustText, out int d) && d is >= 0 and <= 10000
      && int.TryParse(mapDraftChoicesText, out int c) && c is >= 1 and <= 24
      && int.TryParse(mapDraftTimerText, out int t) && t is >= 1 and <= 600;
    private void AutoSaveMapDraftSettings()
    {
      // Autosave runs only for a seated member while the modal is visible and in setup.
      if (!visible || !mapDraftModalOpen || TradeJson.Str(mapDraftData, "status") != "setup"
        || TradeJson.Str(mapDraftData, "memberId").Length == 0) return;
      RefreshMapDraftSettingsDirty();
      // Invalid fields just wait for a valid edit and set no notice here.
      if (mapDraftWork is null && mapDraftPoll is null && mapDraftPopup.Length == 0
        && ValidMapDraftSettings() && mapDraftAutosave.IsDue(Now)) SaveMapDraftSettings(false);
    }
    private object? MapDraftSettings()
    {
      // A field out of range sets a notice and returns null; otherwise the settings action is
      // built, with sandbox always false.
      if (!int.TryParse(mapDraftDustText, out int dust) || dust < 0 || dust > 10000 ||
          !int.TryParse(mapDraftChoicesText, out int choices) || choices < 1 || choices > 24 ||
          !int.TryParse(mapDraftTimerText, out int timer) || timer < 1 || timer > 600) {
        mapDraftNotice = T("map_draft_bad_settings");
        return null;
      }
      return new { type = "settings", dust, choices, timer, timerEnabled = mapDraftTimerEnabled,
        deck = mapDraftDeck, hideResult = mapDraftHideResult, sandbox = false };
    }
    private void SaveMapDraftSettings(bool ready)
    {
      object? settings = MapDraftSettings();
      if (settings is null || mapDraftWork is not null || mapDraftAutosave.RequiresRead
        || MapDraftToken is not string token) return;
      string code = mapDraftRoomCode; int revision = TradeJson.Num(mapDraftData, "revision");
      bool dirty = mapDraftSettingsDirty; JsonElement snapshot = mapDraftData;
      string sentKey = MapDraftSettingsKey();
      CancellationToken ct = lifetime.Token;
      // The saving flag is set only for autosave, so the fields stay editable; a ready request
      // locks them.
      mapDraftSavingSettings = !ready; mapDraftSettingsRequest = true; mapDraftNotice = "";
      MapDraftRun(async () => {
        JsonElement current = snapshot;
        // Settings are sent only when dirty, and ready then reuses the revision from that reply; a
        // conflict skips ready. At revision 7 the settings reply gives 8, and ready goes out with
        // 8.
        if (dirty) {
          current = await MapDraftApi.Call("rooms/" + code + "/action",
            new { requestId = Guid.NewGuid(), revision, action = settings }, token, ct);
          revision = TradeJson.Num(current, "revision");
        }
        if (ready && !TradeJson.Yes(current, "conflict"))
          current = await MapDraftApi.Call("rooms/" + code + "/action",
            new { requestId = Guid.NewGuid(), revision, action = new { type = "ready" } }, token, ct);
        // PreserveOnReply uses the sent key and the conflict flag to decide whether edits stay
        // pending, so newer typing survives ApplyMapDraftData; a conflict delays the next
        // autosave.
        return () => { if (code != mapDraftRoomCode) return; mapDraftSettingsDirty = mapDraftAutosave.PreserveOnReply(sentKey, TradeJson.Yes(current, "conflict")); ApplyMapDraftData(current);
          RefreshMapDraftSettingsDirty();
          if (TradeJson.Yes(current, "conflict")) mapDraftAutosave.Delay(Now);
          else if (!mapDraftSettingsDirty && !ready) mapDraftNotice = T("map_draft_settings_saved"); };
      });
    }
    private void GenerateMapDraft()
    {
      if (MapDraftToken is not string token) return;
      CancellationToken ct = lifetime.Token;
      // The room, base, preset and tempo flag are captured before the task, so changes made
      // meanwhile don't affect this generation.
      string code = mapDraftRoomCode; string id = mapDraftBase; int preset = mapDraftGenerationPreset;
      bool tempo = mapDraftTempoCompensation;
      MapDraftRun(async () => {
        DownloadedTemplate download = await MapDraftApi.Generate(code, id, token, ct, preset, tempo);
        return () => {
          // The import runs in the returned callback and throws when no supported game is loaded.
          if (Plugin.Game is null)
            throw new InvalidOperationException("unsupported_game_build");
          ImportFeedback feedback = Plugin.Game.Import(download);
          // The notice adds one line when the lobby was updated and another when a warning came
          // back.
          mapDraftNotice = T("success", TemplateDocument.ReadInfo(download.Json).Name)
            + (feedback.LobbyUpdated ? "\n" + T("current_updated") : "")
            + (feedback.Warning is null ? "" : "\n" + T("current_update_failed"));
        };
      });
    }
  }
}
