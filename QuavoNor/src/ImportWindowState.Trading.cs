/*
 * Runs the bidding-draft part of the overlay: a repeated update step, the lobby and room drawing,
 * and the actions that create, join, connect, clone and change rooms. Each action captures the
 * values it needs and starts an async task. The task makes the web calls and returns an Action,
 * and UpdateTrading invokes that Action once the task in tradeWork completes, so the shared trade
 * fields change only there. Seat tokens are stored per room code in tradeSeats and saved after
 * every new seat. Setting tradeNextPoll to MinValue makes the next update re-read the room.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Hex.Res;
using Hex.UI.Flow;
using HarmonyX = HarmonyLib.Harmony;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace QuavoNor.DraftBridge;

sealed partial class ImportWindowState
{
    /// <summary>
    /// Each pass resets per-account state, finishes at most one completed task, and then starts
    /// either a room poll or a list refresh. New polling work starts here only while tradeWork is
    /// null.
    /// </summary>
    void UpdateTrading()
    {
        // The profile id counts as 0 when signed out. A change of account drops the old account's
        // own-room list, context menu and consent flag, and a MinValue tradeNextList forces an
        // immediate list reload.
        if ((profile?.Id ?? 0) != tradeOwnerId)
        {
            tradeOwnerId = profile?.Id ?? 0;
            tradeMine = default;
            tradeContextRoom = default;
            tradeNeedsConsent = false;
            tradeNextList = DateTime.MinValue;
        }
        // The nick is refilled from the profile, preferring the game nickname, only while it is
        // empty and its field is not being edited, so clearing it mid-edit is not undone under the
        // cursor.
        if (profile is not null && tradeNick.Length == 0 && tradeTyping != "trade_nick")
            tradeNick = string.IsNullOrWhiteSpace(profile.GameNickname) ? profile.Name : profile.GameNickname;
        // The field is read once so that the completion check and the later use see the same task.
        Task<Action>? work = tradeWork;
        if (work?.IsCompleted == true)
        {
            // The command flag is saved before both fields are reset, and tradeWork is cleared
            // before the result runs so that the action or queued work can start a new task.
            Task<Action> completed = work;
            bool command = tradeWorkCommand;
            tradeWork = null;
            tradeWorkCommand = false;
            tradeNextPoll = DateTime.UtcNow.AddSeconds(2);
            // GetResult rethrows the task's own exception rather than an AggregateException, so
            // the type tests below see the original failure; on success the returned action
            // applies its changes here.
            try { completed.GetAwaiter().GetResult()(); }
            catch (Exception exception)
            {
                // A cancelled or failed HTTP call may still have reached the server, so it gets
                // the uncertain notice; any other error shows its base message shortened to 110
                // characters.
                tradeNotice = exception is OperationCanceledException or HttpRequestException ? T("trade_uncertain") : T("trade_error") + ": " + Short(exception.GetBaseException().Message, 110);
                // A failed command inside a room may leave the shown state stale, so a resync is
                // flagged and the room is polled on the next eligible pass.
                if (command && tradeCode.Length > 0)
                {
                    tradeNeedsResync = true;
                    tradeNextPoll = DateTime.MinValue;
                }
            }
            // Work queued while this task ran is started now, one job per completion.
            if (tradeQueued is not null)
            {
                var queued = tradeQueued;
                tradeQueued = null;
                TradeRun(queued, true);
            }
        }
        // Polling runs only while the window is visible on the trading or map-draft tab with no
        // modal open.
        if ((tradingTab || mapDraftTab) && visible && !mapDraftModalOpen && tradeWork is null)
        {
            // Inside a room on the trading tab, the room is polled whenever the two-second gap set
            // on completion has passed. Otherwise the room lists are reloaded.
            if (tradingTab && tradeCode.Length > 0 && DateTime.UtcNow >= tradeNextPoll) PollTrade();
            else if (mapDraftTab || tradeCode.Length == 0)
            {
                if (DateTime.UtcNow >= tradeNextList)
                {
                    // The next time is pushed ten seconds ahead before loading, so a slow or
                    // failing load is not restarted every pass.
                    tradeNextList = DateTime.UtcNow.AddSeconds(10);
                    LoadTradeList();
                }
            }
        }
    }

    /// <summary>
    /// Reads the current room with its seat token. The asset catalogue is fetched with the room
    /// until a JSON object has been stored, and after that it is reused.
    /// </summary>
    void PollTrade()
    {
        string code = tradeCode, token = TradeToken;
        CancellationToken ct = lifetime.Token;
        TradeRun(async () =>
        {
            JsonElement data = await Trader.Call(TradingClient.RoomPath(code), null, token, ct);
            JsonElement assets = tradeAssets.ValueKind == JsonValueKind.Object ? tradeAssets : await Trader.Call("/api/bid/assets", null, null, ct);
            // The code check discards a result for a room that was left while the request was in
            // flight.
            return () => { if (code == tradeCode) { tradeAssets = assets; ApplyTradeData(data); } };
        });
    }

    /// <summary>
    /// Sends a change to the room and then re-reads the room, because the change's own response is
    /// ignored and the follow-up GET supplies the state that is shown.
    /// </summary>
    void TradeMutation(string suffix, object body)
    {
        if (suffix == "/action")
        {
            // An "/action" body is round-tripped into a dictionary so a slot can be added. For
            // example, body {a=1} with bid_state.currentSlotIndex 3 is sent as
            // {"a":1,"slotIndex":3}, and a caller's own slotIndex is kept.
            var raw = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(body))!;
            if (!raw.ContainsKey("slotIndex")) raw["slotIndex"] = JsonSerializer.SerializeToElement(TradeJson.Num(TradeJson.Get(TradeJson.Get(tradeData, "room"), "bid_state"), "currentSlotIndex"));
            body = raw;
        }
        string code = tradeCode, token = TradeToken;
        CancellationToken ct = lifetime.Token;
        TradeRun(async () =>
        {
            await Trader.Call(TradingClient.RoomPath(code, suffix), body, token, ct);
            JsonElement data = await Trader.Call(TradingClient.RoomPath(code), null, token, ct);
            // Only a successful change clears the notice and the selection; a failure reaches the
            // catch in UpdateTrading instead.
            return () => { if (code == tradeCode) { ApplyTradeData(data); tradeNotice = ""; tradeSelected.Clear(); } };
        }, true);
    }

    /// <summary>
    /// Nothing changes if DraftFormat.RoomCode throws on the input. A valid code resets the old
    /// room's data and signature before polling, so stale state is not shown.
    /// </summary>
    void EnterTrade(string input)
    {
        try
        {
            tradeCode = DraftFormat.RoomCode(input);
            tradeData = default;
            tradeStateSignature = "";
            tradeNextPoll = DateTime.MinValue;
            PollTrade();
        }
        catch { tradeNotice = T("bad_code"); }
    }

    /// <summary>
    /// With join true, joins the room in tradeCode using tradePassword. Otherwise creates a room
    /// from the selected preset, and an out-of-range preset index yields a default element, so only
    /// playerName is sent.
    /// </summary>
    void CreateTrade(bool join)
    {
        string nick = tradeNick.Trim();
        if (nick.Length == 0) { tradeNotice = T("trade_nick_required"); return; }
        string code = tradeCode, key = tradePassword;
        JsonElement[] presets = TradeJson.Items(tradePresets);
        JsonElement preset = tradePreset >= 0 && tradePreset < presets.Length ? presets[tradePreset] : default;
        string presetName = TradePresetName(preset);
        bool signed = profile is not null;
        CancellationToken ct = lifetime.Token;
        TradeRun(async () =>
        {
            JsonElement parameters = TradeJson.Get(preset, "params");
            if (parameters.ValueKind == JsonValueKind.Object)
            {
                // The preset's params are copied into a dictionary to add presetName in the
                // current language.
                var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(parameters.GetRawText())!;
                values["presetName"] = JsonSerializer.SerializeToElement(presetName);
                parameters = JsonSerializer.SerializeToElement(values);
            }
            object body = join ? new { playerName = nick, key } : parameters.ValueKind == JsonValueKind.Object ? new { playerName = nick, settings = parameters } : new { playerName = nick };
            // A signed-in player needs a trading access token, and a null token aborts with the
            // relogin message. Signed-out players send no token.
            string? access = signed ? await account!.TradingAccess(ct) : null;
            if (signed && access is null) throw new InvalidOperationException(T("trade_relogin"));
            JsonElement data = await Trader.Call(join ? TradingClient.RoomPath(code, "/join") : "/api/bid/rooms", body, null, ct, access);
            // A created room's code comes from room.room_code in the response, while a join keeps
            // the code it asked for.
            string roomCode = join ? code : TradeJson.Str(TradeJson.Get(data, "room"), "room_code");
            string token = TradeJson.Str(data, "token");
            // A token that is not a GUID rejects the seat before any state is changed.
            if (!Guid.TryParse(token, out _)) throw new IOException("invalid_seat");
            return () =>
            {
                tradeCode = roomCode;
                tradeSeats[roomCode] = token;
                tradeNotice = "";
                SaveTradeSeats();
                tradeData = default; tradeStateSignature = ""; tradeNextPoll = DateTime.MinValue;
            };
        }, true);
    }

    /// <summary>
    /// The value may hold several parts joined by '|', each starting with an id before ':'. For
    /// example, "3:x|7" with hero 3 named A and no hero 7 gives "A / 7", because a missing name
    /// falls back to the raw part. Any colour other than red reads as blue.
    /// </summary>
    string TradeAssetName(string value, string kind)
    {
        if (kind == "color") return T(value == "red" ? "trade_red" : "trade_blue");
        return string.Join(" / ", value.Split('|').Select(part =>
        {
            string id = part.Split(':')[0];
            JsonElement asset = TradeJson.Items(TradeJson.Get(tradeAssets, kind == "faction" ? "factions" : "heroes")).FirstOrDefault(a => TradeJson.Str(a, "id") == id);
            string name = TradeJson.Str(asset, Plugin.Language == "ru" ? "rusName" : "engName");
            return name.Length == 0 ? part : name;
        }));
    }

    void DrawTrading(Rect area)
    {
        if (tradeCode.Length == 0) { DrawTradingLobby(area); return; }
        DrawTradingRoom(area);
    }

    void DrawTradeImages(Rect rect, string value, string kind)
    {
        // Only the first part's id is shown as an image, and gold and colour use fixed paths. An
        // unknown id gives an empty imageUrl, so nothing is drawn.
        string id = value.Split('|')[0].Split(':')[0];
        JsonElement asset = TradeJson.Items(TradeJson.Get(tradeAssets, kind == "faction" ? "factions" : "heroes")).FirstOrDefault(a => TradeJson.Str(a, "id") == id);
        string path = kind == "gold" ? "/system/bid/gold.png" : kind == "color" ? value == "red" ? "/system/bid/color/1red.png" : "/system/bid/color/2blue.png" : TradeJson.Str(asset, "imageUrl");
        if (path.Length == 0) return;
        DrawCachedTradeImage(rect, path);
    }

    void DrawCachedTradeImage(Rect rect, string path)
    {
        if (SharedImages.TryGet(path, out Texture2D? texture))
        {
            Color old = GUI.color;
            // A texture fades in over 0.18 of Now after the time stored in tradeImageAppeared, so
            // 0.09 later gives half alpha. A path with no entry draws fully opaque.
            float appearance = tradeImageAppeared.TryGetValue(path, out double started) ? (float)Math.Clamp((Now - started) / 0.18, 0, 1) : 1f;
            GUI.color = new Color(old.r, old.g, old.b, old.a * appearance);
            GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
            GUI.color = old;
        }
        else
        {
            // Until the image is cached it is requested again on each draw, and an ellipsis stands
            // in for it.
            SharedImages.Request(path, true, false);
            UiText(rect, new GUIContent("…"), label);
        }
    }

    void DisposeTrading()
    {
        // Reading the exception in a fault-only continuation marks a failed load as observed.
        if (sharedAssetsTask is not null) sharedAssetsTask.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        sharedImages?.Dispose();
        tradeImageAppeared.Clear();
    }

    /// <summary>
    /// Builds the tab from one-pixel fills: a base line, the body, a top accent with stepped
    /// corners, and side lines. An active tab repaints its base with the panel colour so it joins
    /// the content below. Returns whether the tab was clicked.
    /// </summary>
    bool DrawToolTab(Rect rect, string text, bool active)
    {
        using var _ = PanelTheme.UseFont("Bold");
        Color accent = active ? PanelTheme.Gold : PanelTheme.Border;
        PanelTheme.Fill(new Rect(rect.x, rect.yMax - 1, rect.width, 1), PanelTheme.Border);
        PanelTheme.Fill(new Rect(rect.x + 1, rect.y + 3, rect.width - 3, rect.height - 3), active ? PanelTheme.Panel : PanelTheme.Background);
        PanelTheme.Fill(new Rect(rect.x + 3, rect.y, rect.width - 7, 1), accent);
        PanelTheme.Fill(new Rect(rect.x + 1, rect.y + 1, 2, 1), accent);
        PanelTheme.Fill(new Rect(rect.xMax - 5, rect.y + 1, 2, 1), accent);
        PanelTheme.Fill(new Rect(rect.x, rect.y + 3, 1, rect.height - 3), accent);
        PanelTheme.Fill(new Rect(rect.xMax - 3, rect.y + 3, 1, rect.height - 3), accent);
        if (active) PanelTheme.Fill(new Rect(rect.x + 1, rect.yMax - 1, rect.width - 4, 1), PanelTheme.Panel);
        // tabHeading is shared, so its text colour is swapped only for this draw and then
        // restored.
        GUIStyle style = tabHeading; var color = style.normal.textColor;
        style.normal.textColor = active ? PanelTheme.Gold : PanelTheme.Muted;
        DrawSingleLine(new Rect(rect.x + 10, rect.y + 3, rect.width - 22, rect.height - 3), text, style);
        style.normal.textColor = color;
        return UiHit(rect, new GUIContent(""), linkHit, "", FantasyCue.ValueChanged);
    }

    void DrawTradeLink(Rect row)
    {
        tradeLinkStyle ??= PanelTheme.Style(12);
        tradeLinkStyle.fontSize = Math.Max(8, label.fontSize - 1);
        tradeLinkStyle.alignment = TextAnchor.MiddleRight;
        tradeLinkStyle.normal.textColor = PanelTheme.Gold;
        string text = T("trade_website");
        // The clickable and underlined area is only the right-aligned text's width, capped at the
        // row.
        float width = Math.Min(row.width, tradeLinkStyle.CalcSize(new GUIContent(text)).x);
        Rect hit = new(row.xMax - width, row.y, width, row.height);
        UiText(row, new GUIContent(text), tradeLinkStyle);
        PanelTheme.Fill(new Rect(hit.x, hit.yMax - 2, hit.width, 1), PanelTheme.Gold);
        if (UiHit(hit, new GUIContent(""), linkHit, "", FantasyCue.ValueChanged))
            Application.OpenURL(PluginEndpoint.Current + "/bid" + (tradeCode.Length > 0 ? "/" + tradeCode : ""));
    }

    /// <summary>
    /// Falls back to the other language's name, and gives an empty string when a preset has
    /// neither.
    /// </summary>
    static string TradePresetName(JsonElement preset)
    {
        string name = TradeJson.Str(preset, Plugin.Language == "ru" ? "nameRu" : "nameEn");
        return name.Length > 0 ? name : TradeJson.Str(preset, Plugin.Language == "ru" ? "nameEn" : "nameRu");
    }

    /// <summary>
    /// Connects by the typed key. It uses the saved seat first; if there is none and the player is
    /// signed in, it asks for the player's own seat in that room. It then reads the room and joins
    /// only if no role came back and the room is waiting, unlocked and a nick is set.
    /// </summary>
    void ConnectTrade()
    {
        string code;
        try { code = DraftFormat.RoomCode(tradeKey); }
        catch { tradeNotice = T("bad_code"); return; }
        string? saved = tradeSeats.TryGetValue(code, out string? seat) ? seat : null;
        bool signed = profile is not null;
        string nick = tradeNick.Trim();
        CancellationToken ct = lifetime.Token;
        TradeRun(async () =>
        {
            string? token = saved;
            string? access = signed ? await account!.TradingAccess(ct) : null;
            if (access is not null && token is null)
            {
                try
                {
                    JsonElement mine = await Trader.Call("/api/bid/rooms/my?code=" + code, null, null, ct, access);
                    token = TradeJson.Str(mine, "token");
                }
                catch (InvalidOperationException caught) when (caught.Message == "not_found") { }
            }
            JsonElement data = await Trader.Call(TradingClient.RoomPath(code), null, token, ct);
            if (TradeJson.Str(data, "myRole").Length == 0 && TradeJson.Str(TradeJson.Get(data, "room"), "status") == "waiting" && !TradeJson.Yes(TradeJson.Get(data, "room"), "is_locked") && nick.Length > 0)
            {
                if (signed && access is null) throw new InvalidOperationException(T("trade_relogin"));
                JsonElement joined = await Trader.Call(TradingClient.RoomPath(code, "/join"), new { playerName = nick }, null, ct, access);
                token = TradeJson.Str(joined, "token");
            }
            return () =>
            {
                tradeCode = code;
                tradeNotice = "";
                // Only a GUID token is stored, so opening a room without a seat keeps no seat
                // entry.
                if (token is not null && Guid.TryParse(token, out _)) { tradeSeats[code] = token; SaveTradeSeats(); }
                tradeData = default; tradeStateSignature = ""; tradeNextPoll = DateTime.MinValue;
                tradePresetsOpen = false;
                tradeContextRoom = default;
            };
        }, true);
    }

    /// <summary>
    /// Makes a new room from another room's id with this nick as the player, and needs a trading
    /// access token. The new seat is stored like a created room's seat.
    /// </summary>
    void CloneTrade(JsonElement source)
    {
        string nick = tradeNick.Trim();
        if (nick.Length == 0) { tradeNotice = T("trade_nick_required"); return; }
        int id = TradeJson.Num(source, "id");
        CancellationToken ct = lifetime.Token;
        TradeRun(async () =>
        {
            string? access = await account!.TradingAccess(ct);
            if (access is null) throw new InvalidOperationException(T("trade_relogin"));
            JsonElement data = await Trader.Call("/api/bid/rooms/clone", new { roomId = id, playerName = nick }, null, ct, access);
            string code = TradeJson.Str(TradeJson.Get(data, "room"), "room_code");
            string token = TradeJson.Str(data, "token");
            if (!Guid.TryParse(token, out _)) throw new IOException("invalid_seat");
            return () =>
            {
                // A returned code that RoomCode rejects throws inside the action, and
                // UpdateTrading reports it.
                tradeCode = DraftFormat.RoomCode(code);
                tradeSeats[tradeCode] = token;
                tradeNotice = "";
                SaveTradeSeats();
                tradeData = default; tradeStateSignature = ""; tradeNextPoll = DateTime.MinValue;
            };
        }, true);
    }

    /// <summary>
    /// Keeps one edit buffer per id. The caller's value replaces the buffer only while that field
    /// is not focused, so outside updates never overwrite typing.
    /// </summary>
    string TradeLobbyInput(Rect rect, string id, string value, int max, string placeholder = "", bool fantasy = false)
    {
        if (!tradeInputs.TryGetValue(id, out ReplacementInput? input))
        {
            input = new ReplacementInput();
            input.Replace(value);
            tradeInputs[id] = input;
        }
        if (tradeTyping != id && input.Value != value) input.Replace(value);
        string before = input.Value;
        if (DrawPluginInput(rect, id, input, tradeTyping == id, placeholder, fantasy)) { tradeTyping = id; typing = true; }
        Event e = Event.current;
        if (tradeTyping == id && GUI.enabled && e.type == EventType.KeyDown)
        {
            if (!ClassicEdit(input, e))
            {
                // Enter or Escape ends editing. Other printable keys are inserted unless Ctrl or
                // Command is held, after ClassicEdit has had the first chance to handle the key.
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.keyCode == KeyCode.Escape) { tradeTyping = ""; typing = false; }
                else if (!e.control && !e.command && !char.IsControl(e.character)) input.Insert(e.character);
            }
            // The length is enforced after every key, so with max 50 a 60-character paste keeps
            // the first 50.
            if (input.Value.Length > max) input.Replace(input.Value[..max]);
            e.Use();
        }
        // A changed value restarts the caret timer.
        if (before != input.Value) inputCaretAt = Now;
        return input.Value;
    }

    /// <summary>
    /// Layout rectangles are relative to the area and moved into place by Shift. GUI.enabled is
    /// switched per control group and restored at the end, so a pending task or an open popup
    /// disables the lobby behind it.
    /// </summary>
    void DrawTradingLobby(Rect area)
    {
        TradingLobbyLayout layout = new(area.width, area.height, profile is not null);
        float scale = (float)layout.Density;
        bool enabled = GUI.enabled;
        bool working = tradeWork is not null;
        Rect Shift(PanelRect value) => new((float)value.X + area.x, (float)value.Y + area.y, (float)value.Width, (float)value.Height);
        Rect presets = Shift(layout.PresetPopup(TradeJson.Items(tradePresets).Length));
        // The menu is at least 180 scaled units wide or as wide as its text plus 16, but never
        // wider than the area. Its position is clamped so it fits: in an area from 0 to 400 with
        // width 180, a click at x 300 places it at 220.
        float contextWidth = Math.Min(area.width, Math.Max(180 * scale, label.CalcSize(new GUIContent(T("trade_clone"))).x + 16));
        Rect context = new(Math.Clamp(tradeContextPoint.x, area.x, Math.Max(area.x, area.xMax - contextWidth)),
            Math.Clamp(tradeContextPoint.y, area.y, Math.Max(area.y, area.yMax - 30 * scale)), contextWidth, 30 * scale);
        bool contextOpen = tradeContextRoom.ValueKind == JsonValueKind.Object;
        Event outside = Event.current;
        // A left click outside an open popup closes both popups and consumes the event before any
        // control below can act on it. The preset button is excluded so it can toggle itself.
        if (outside.type == EventType.MouseDown && outside.button == 0 && ((tradePresetsOpen && !presets.Contains(UiPointer) && !Shift(layout.Preset).Contains(UiPointer)) || (contextOpen && !context.Contains(UiPointer))))
        {
            tradePresetsOpen = false;
            tradeContextRoom = default;
            contextOpen = false;
            outside.Use();
        }
        DrawTradeLink(Shift(layout.Link));
        GUI.enabled = enabled && !working && !tradePresetsOpen && !contextOpen;
        DrawSingleLine(Shift(layout.NickLabel), T("trade_nick"), label);
        tradeNick = TradeLobbyInput(Shift(layout.Nick), "trade_nick", tradeNick, 50);
        tradeCaptionStyle ??= PanelTheme.Style(11, true);
        tradeCaptionStyle.fontSize = Math.Max(7, (int)(layout.RecentCaption.Height * 0.72));
        if (profile is not null)
        {
            DrawSingleLine(Shift(layout.OwnCaption), T("trade_my_rooms"), tradeCaptionStyle);
            // If consent is needed, the relogin message replaces the own-room list.
            if (tradeNeedsConsent)
            {
                Rect notice = Shift(layout.OwnRooms);
                UiPanel(notice, PanelTheme.Panel, PanelTheme.Border);
                UiText(new Rect(notice.x + 5, notice.y + 3, notice.width - 10, notice.height - 6), new GUIContent(FitTwo(T("trade_relogin"), notice.width - 10, label)), label);
            }
            else DrawTradeRoomList(Shift(layout.OwnRooms), tradeMine, ref tradeMineScroll, true, (float)layout.RowHeight);
        }
        DrawSingleLine(Shift(layout.RecentCaption), T("trade_recent_rooms"), tradeCaptionStyle);
        DrawTradeRoomList(Shift(layout.RecentRooms), tradeRooms, ref tradeRecentScroll, false, (float)layout.RowHeight);
        tradeKey = TradeLobbyInput(Shift(layout.Code), "trade_room_number", tradeKey, 200, T("trade_room_number"));
        bool keyEnabled = GUI.enabled;
        // Connect stays disabled while the key is blank.
        GUI.enabled = keyEnabled && tradeKey.Trim().Length > 0;
        if (Click(Shift(layout.Join), T("trade_connect"), button, true))
        {
            tradeTyping = "";
            typing = false;
            ConnectTrade();
        }
        GUI.enabled = keyEnabled;
        Rect createCaption = Shift(layout.CreateCaption);
        // The shared caption style is centred only for this caption.
        TextAnchor oldAlignment = tradeCaptionStyle.alignment;
        tradeCaptionStyle.alignment = TextAnchor.MiddleCenter;
        UiText(createCaption, new GUIContent(T("trade_create")), tradeCaptionStyle);
        tradeCaptionStyle.alignment = oldAlignment;
        JsonElement[] presetItems = TradeJson.Items(tradePresets);
        string selectedPreset = tradePreset >= 0 && tradePreset < presetItems.Length ? TradePresetName(presetItems[tradePreset]) : T("trade_presets");
        DrawSingleLine(Shift(layout.PresetLabel), T("trade_selected_preset"), label);
        // The preset button ignores tradePresetsOpen so that it can close its own popup.
        GUI.enabled = enabled && !working && !contextOpen;
        if (Click(Shift(layout.Preset), TextFit.SingleLine(selectedPreset + " ▾", layout.Preset.Width - 16, text => label.CalcSize(new GUIContent(text)).x), button))
        {
            tradePresetsOpen = !tradePresetsOpen;
            tradeTyping = "";
            typing = false;
            tradePresetScroll = default;
        }
        // Create also needs a non-blank nick and at least one loaded preset.
        GUI.enabled = enabled && !working && !tradePresetsOpen && !contextOpen && tradeNick.Trim().Length > 0 && presetItems.Length > 0;
        if (Click(Shift(layout.Create), T("trade_create"), button, true))
        {
            tradeTyping = "";
            typing = false;
            CreateTrade(false);
        }
        GUI.enabled = enabled;
        // Loading takes priority over the offline notice, which takes priority over the last
        // notice.
        string status = working ? T("loading") : !PluginEndpoint.Available ? T("trade_offline") : tradeNotice;
        DrawTradeStatus(Shift(layout.Status), status);
        // The popups are drawn after the lobby so they appear on top. The scroll content is at
        // least as tall as the popup, and 18 pixels are left for the scrollbar.
        if (tradePresetsOpen)
        {
            GUI.enabled = enabled && !working;
            UiPanel(presets, PanelTheme.Panel, PanelTheme.Border);
            float rowHeight = (float)layout.RowHeight;
            float contentWidth = presets.width - 18;
            tradePresetScroll = UiScroll(presets, tradePresetScroll, new Rect(0, 0, contentWidth, Math.Max(presets.height, presetItems.Length * rowHeight)), false, true, GUI.skin.horizontalScrollbar, scrollbar, GUI.skin.scrollView);
            for (int i = 0; i < presetItems.Length; i++)
            {
                Rect row = new(0, i * rowHeight, contentWidth, rowHeight);
                if (i == tradePreset) PanelTheme.Fill(row, PanelTheme.Border);
                DrawSingleLine(new Rect(5, row.y, row.width - 10, row.height), TradePresetName(presetItems[i]), label);
                if (UiHit(row, new GUIContent(""), linkHit, "trade-preset:" + TradeJson.Num(presetItems[i], "id"), FantasyCue.ValueChanged))
                {
                    tradePreset = i;
                    tradePresetsOpen = false;
                }
            }
            UiEndScroll(GUI.enabled);
        }
        if (tradeContextRoom.ValueKind == JsonValueKind.Object)
        {
            GUI.enabled = enabled && !working;
            UiPanel(context, PanelTheme.Panel, PanelTheme.Gold);
            DrawSingleLine(new Rect(context.x + 6, context.y + 2, context.width - 12, context.height - 4), T("trade_clone"), label);
            if (UiHit(context, new GUIContent(""), linkHit, "", FantasyCue.ValueChanged))
            {
                // The menu is cleared before cloning, so the clone runs once per click.
                JsonElement source = tradeContextRoom;
                tradeContextRoom = default;
                CloneTrade(source);
            }
        }
        // typing is recomputed because clicks above may have cleared tradeTyping.
        typing = tradeTyping.Length > 0;
        GUI.enabled = enabled;
    }
}
