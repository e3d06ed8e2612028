/*
 * Runs the trading tab. From a lobby the user lists public and own rooms, creates a room from a
 * preset, joins by code or clones an own room; inside a room the user bids for, picks, bans and
 * strikes draft items. Each network call goes through TradeRun, which lets one task run at a time
 * and hands back an Action that UpdateTrading applies on the main thread. A user command that
 * arrives while a background task runs is queued, and a failed command forces an immediate resync.
 * Seat tokens per room code are persisted in local application data, and asset images load lazily
 * into a size-capped texture cache.
 */
using BepInEx;
using System.Globalization;
using System.IO;
using System.Text.Json;
using QuavoNor.DraftBridge.Updates;
using UnityEngine;
using Screen = UnityEngine.Screen;
namespace QuavoNor.DraftBridge;
public sealed partial class ImportWindow
{
    /// <summary>
    /// While a command is running, queued or awaiting resync, RoomButton and the pool cells are
    /// disabled, so actions are not sent against stale state.
    /// </summary>
    bool TradingCommandBusy => tradeWorkCommand || tradeQueued is not null || tradeNeedsResync;
    /// <summary>
    /// The seat store lives under local application data in a QuavoNor folder.
    /// </summary>
    string TradeStore => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavoNor", "trading.dat");
    TradingClient Trader => new(http);
    /// <summary>
    /// Null when this client holds no seat for the current room, in which case requests go out
    /// without a seat token.
    /// </summary>
    string? TradeToken => tradeSeats.TryGetValue(tradeCode, out var seat) ? seat : null;
    /// <summary>
    /// The data passes through WindowsDataProtection.Transform (true when writing) and goes to a
    /// temporary file, which then replaces the store. A failed write therefore leaves the previous
    /// file in place.
    /// </summary>
    void SaveTradeSeats()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TradeStore)!);
            var temporary = TradeStore + ".tmp";
            File.WriteAllBytes(temporary, WindowsDataProtection.Transform(JsonSerializer.SerializeToUtf8Bytes(tradeSeats), true));
            // Any failure only sets a notice. The seats stay in memory for this session.
            File.Move(temporary, TradeStore, true);
        }
        catch { tradeNotice = T("trade_store_failed"); }
    }
    /// <summary>
    /// While a task runs, a new command is queued only if the running task is not a command and
    /// nothing is queued yet. Other work is dropped, and polling simply tries again later. Example:
    /// a poll is running and the user clicks Raise, so Raise is queued; a second click before it
    /// starts is dropped.
    /// </summary>
    void TradeRun(Func<Task<Action>> work, bool command = false)
    {
        if (tradeWork is not null)
        {
            if (command && !tradeWorkCommand && tradeQueued is null) tradeQueued = work;
            return;
        }
        tradeWorkCommand = command;
        tradeWork = Task.Run(work, lifetime.Token);
    }
    /// <summary>
    /// Fills the nickname from the profile if empty. Seats are loaded once per window, keeping only
    /// six-character codes whose value parses as a GUID.
    /// </summary>
    void OpenTrading()
    {
        if (tradeNick.Length == 0 && profile is not null) tradeNick = string.IsNullOrWhiteSpace(profile.GameNickname) ? profile.Name : profile.GameNickname;
        if (tradeOpened) return;
        tradeOpened = true;
        try
        {
            if (File.Exists(TradeStore) && JsonSerializer.Deserialize<Dictionary<string, string>>(WindowsDataProtection.Transform(File.ReadAllBytes(TradeStore), false)) is { } seats)
                foreach (var seat in seats) if (seat.Key.Length == 6 && Guid.TryParse(seat.Value, out _)) tradeSeats[seat.Key] = seat.Value;
        }
        catch { tradeNotice = T("trade_store_failed"); }
        LoadTradeList();
    }
    /// <summary>
    /// Fetches presets, public rooms and, for a signed-in user with trading access, that user's own
    /// rooms. The account id is captured first so own rooms are applied only if the same account is
    /// still signed in.
    /// </summary>
    void LoadTradeList()
    {
        var ct = lifetime.Token;
        var identity = profile?.Id ?? 0;
        TradeRun(async () =>
        {
            var presets = await Trader.Call("/api/bid/presets", null, null, ct);
            var list = await Trader.Call("/api/bid/rooms", null, null, ct);
            var access = identity > 0 ? await account!.TradingAccess(ct) : null;
            var mine = access is null ? default : await Trader.Call("/api/bid/rooms/my", null, null, ct, access);
            return () =>
            {
                tradePresets = presets; if (tradePreset < 0 && TradeJson.Items(tradePresets).Length > 0) tradePreset = 0;
                tradeRooms = TradeJson.Get(list, "rooms");
                // Signed in but without trading access sets tradeNeedsConsent, which shows the
                // relogin message in place of the own-room list.
                if (identity == (profile?.Id ?? 0)) { tradeMine = TradeJson.Get(mine, "rooms"); tradeNeedsConsent = identity > 0 && access is null; }
                tradeNextList = DateTime.UtcNow.AddSeconds(10);
            };
        });
    }
    /// <summary>
    /// A change of account clears own rooms and the context menu and forces an immediate list
    /// reload.
    /// </summary>
    void UpdateTrading()
    {
        if ((profile?.Id ?? 0) != tradeOwnerId)
        {
            tradeOwnerId = profile?.Id ?? 0;
            tradeMine = default; tradeContextRoom = default; tradeNeedsConsent = false; tradeNextList = DateTime.MinValue;
        }
        if (profile is not null && tradeNick.Length == 0 && tradeTyping != "trade_nick") tradeNick = string.IsNullOrWhiteSpace(profile.GameNickname) ? profile.Name : profile.GameNickname;
        if (tradeWork is { IsCompleted: true } work)
        {
            // Whatever the task was, the next room poll waits two seconds.
            var wasCommand = tradeWorkCommand; tradeWork = null; tradeWorkCommand = false; tradeNextPoll = DateTime.UtcNow.AddSeconds(2);
            try { work.GetAwaiter().GetResult()(); }
            catch (Exception exception)
            {
                // Cancellation and HTTP errors give "uncertain", because the server may or may not
                // have applied the request. Other errors show their message, cut to 110
                // characters.
                tradeNotice = exception is OperationCanceledException or HttpRequestException ? T("trade_uncertain") : T("trade_error") + ": " + Short(exception.GetBaseException().Message, 110);
                // After a failed command inside a room, the next poll runs at once and room
                // buttons stay disabled until ApplyTradeData clears the flag.
                if (wasCommand && tradeCode.Length > 0) { tradeNeedsResync = true; tradeNextPoll = DateTime.MinValue; }
            }
            // The queued command starts right after the previous task is handled, in the same
            // frame.
            if (tradeQueued is not null) { var queued = tradeQueued; tradeQueued = null; TradeRun(queued, true); }
        }
        foreach (var image in tradeImageTasks.Where(pair => pair.Value.IsCompleted).ToArray())
        {
            // Finished image downloads become textures. A failure records its time, which
            // DrawCachedTradeImage uses to wait 30 seconds before retrying.
            try
            {
                var bytes = image.Value.GetAwaiter().GetResult(); var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (ImageConversion.LoadImage(texture, bytes, true))
                {
                    texture.filterMode = FilterMode.Bilinear;
                    // At 128 textures, the first entry the dictionary enumerates is destroyed and
                    // removed before the new one is added.
                    if (tradeImages.Count >= 128) { var first = tradeImages.First(); Destroy(first.Value); tradeImages.Remove(first.Key); }
                    tradeImages[image.Key] = texture; tradeImageAppeared[image.Key] = Now;
                }
                else Destroy(texture);
            }
            catch { tradeImageErrors[image.Key] = DateTime.UtcNow; }
            tradeImageTasks.Remove(image.Key);
        }
        // Polling runs only while the trading tab is shown and idle: the room every two seconds
        // after the last task, or the lobby list every ten seconds.
        if (tradingTab && visible && tradeWork is null)
        {
            if (tradeCode.Length > 0 && DateTime.UtcNow >= tradeNextPoll) PollTrade();
            else if (tradeCode.Length == 0 && DateTime.UtcNow >= tradeNextList) { tradeNextList = DateTime.UtcNow.AddSeconds(10); LoadTradeList(); }
        }
    }
    /// <summary>
    /// Code and token are captured so a reply that arrives after the user left or changed rooms is
    /// ignored. Assets are fetched only if none are held.
    /// </summary>
    void PollTrade()
    {
        var code = tradeCode; var token = TradeToken; var ct = lifetime.Token;
        TradeRun(async () =>
        {
            var data = await Trader.Call(TradingClient.RoomPath(code), null, token, ct);
            var assets = tradeAssets.ValueKind == JsonValueKind.Object ? tradeAssets : await Trader.Call("/api/bid/assets", null, null, ct);
            return () => { if (code == tradeCode) { tradeAssets = assets; ApplyTradeData(data); } };
        });
    }
    /// <summary>
    /// Posts a room command and then refetches the room so the view reflects the result. For
    /// /action, slotIndex is filled from the room's current slot when the caller did not give one.
    /// </summary>
    void TradeMutation(string suffix, object? body)
    {
        if (suffix == "/action")
        {
            // A JSON round trip turns an anonymous object or a dictionary into a key/value map so
            // a field can be added.
            var wire = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(body))!;
            if (!wire.ContainsKey("slotIndex")) wire["slotIndex"] = JsonSerializer.SerializeToElement(TradeJson.Num(TradeJson.Get(TradeJson.Get(tradeData, "room"), "bid_state"), "currentSlotIndex"));
            body = wire;
        }
        var code = tradeCode; var token = TradeToken; var ct = lifetime.Token;
        TradeRun(async () =>
        {
            await Trader.Call(TradingClient.RoomPath(code, suffix), body, token, ct);
            var data = await Trader.Call(TradingClient.RoomPath(code), null, token, ct);
            // The pending selection is cleared only after a successful command.
            return () => { if (code == tradeCode) { ApplyTradeData(data); tradeNotice = ""; tradeSelected.Clear(); } };
        }, true);
    }
    /// <summary>
    /// An invalid code only sets a notice. A valid one clears old room data and polls at once.
    /// </summary>
    void EnterTrade(string input)
    {
        try
        {
            tradeCode = DraftFormat.RoomCode(input);
            tradeData = default; tradeStateSignature = ""; tradeNextPoll = DateTime.MinValue; PollTrade();
        }
        catch { tradeNotice = T("bad_code"); }
    }
    /// <summary>
    /// join=true posts nickname and password to the current room's /join. Otherwise a room is
    /// created with the chosen preset's params, and the preset's display name is added as
    /// presetName. A signed-in user needs trading access or gets the relogin error.
    /// </summary>
    void CreateTrade(bool join)
    {
        var nick = tradeNick.Trim();
        if (nick.Length == 0) { tradeNotice = T("trade_nick_required"); return; }
        var code = tradeCode; var password = tradePassword;
        var presets = TradeJson.Items(tradePresets);
        var preset = tradePreset >= 0 && tradePreset < presets.Length ? presets[tradePreset] : default;
        var presetName = TradePresetName(preset); var signed = profile is not null; var ct = lifetime.Token;
        TradeRun(async () =>
        {
            var parameters = TradeJson.Get(preset, "params");
            if (parameters.ValueKind == JsonValueKind.Object)
            {
                var wire = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(parameters.GetRawText())!;
                wire["presetName"] = JsonSerializer.SerializeToElement(presetName);
                parameters = JsonSerializer.SerializeToElement(wire);
            }
            // Without a preset object, creation sends only the nickname.
            object body = join
                ? new { nickname = nick, password }
                : parameters.ValueKind == JsonValueKind.Object ? new { nickname = nick, settings = parameters } : new { nickname = nick };
            var access = signed ? await account!.TradingAccess(ct) : null;
            if (signed && access is null) throw new InvalidOperationException(T("trade_relogin"));
            var data = await Trader.Call(join ? TradingClient.RoomPath(code, "/join") : "/api/bid/rooms", body, null, ct, access);
            // A new room's code comes from the reply, while a join keeps the current code.
            var roomCode = join ? code : TradeJson.Str(TradeJson.Get(data, "room"), "room_code");
            var responseToken = TradeJson.Str(data, "token");
            // A seat token that is not a GUID fails the whole task, so no seat is stored.
            if (!Guid.TryParse(responseToken, out _)) throw new IOException("invalid_seat");
            return () =>
            {
                tradeCode = roomCode; tradeSeats[roomCode] = responseToken; tradeNotice = "";
                SaveTradeSeats(); tradeData = default; tradeStateSignature = ""; tradeNextPoll = DateTime.MinValue;
            };
        }, true);
    }
    /// <summary>
    /// A value may hold several ids separated by '|'. Each id is the part before ':', and it is
    /// looked up in the assets under the language's name field. Example: "a|b" becomes "NameA /
    /// NameB", and an unknown id is shown as its raw part.
    /// </summary>
    string TradeAssetName(string value, string kind)
    {
        if (kind == "color") return T(value == "red" ? "trade_red" : "trade_blue");
        return string.Join(" / ", value.Split('|').Select(part =>
        {
            var id = part.Split(':')[0];
            var entry = TradeJson.Items(TradeJson.Get(tradeAssets, kind == "faction" ? "factions" : "heroes")).FirstOrDefault(a => TradeJson.Str(a, "id") == id);
            var name = TradeJson.Str(entry, Plugin.Language == "ru" ? "rusName" : "engName");
            return name.Length > 0 ? name : part;
        }));
    }
    void DrawTrading(Rect area)
    {
        if (tradeCode.Length == 0) { DrawTradingLobby(area); return; }
        DrawTradingRoom(area);
    }
    /// <summary>
    /// Only the first id of a compound value gets an image. Gold and colour use fixed server paths;
    /// factions and heroes use the asset's imageUrl.
    /// </summary>
    void DrawTradeImages(Rect rect, string value, string kind)
    {
        var id = value.Split('|')[0].Split(':')[0];
        var asset = TradeJson.Items(TradeJson.Get(tradeAssets, kind == "faction" ? "factions" : "heroes")).FirstOrDefault(a => TradeJson.Str(a, "id") == id);
        var path = kind == "gold" ? "/system/bid/gold.png" : kind == "color" ? value == "red" ? "/system/bid/color/1red.png" : "/system/bid/color/2blue.png" : TradeJson.Str(asset, "imageUrl");
        if (path.Length > 0) DrawCachedTradeImage(rect, path);
    }
    /// <summary>
    /// Cached textures fade from transparent to full over 0.18 s after they load. Uncached paths
    /// start a download only when fewer than two are running and no failure happened in the last 30
    /// seconds; meanwhile "…" is drawn.
    /// </summary>
    void DrawCachedTradeImage(Rect rect, string path)
    {
        if (tradeImages.TryGetValue(path, out var image))
        {
            var old = GUI.color;
            var progress = tradeImageAppeared.TryGetValue(path, out var started)
                ? (float)Math.Clamp((Now - started) / .18, 0, 1) : 1;
            GUI.color = new Color(old.r, old.g, old.b, old.a * progress);
            GUI.DrawTexture(rect, image, ScaleMode.ScaleToFit, true);
            GUI.color = old;
            return;
        }
        if (tradeImageTasks.Count < 2 && !tradeImageTasks.ContainsKey(path) && (!tradeImageErrors.TryGetValue(path, out var failed) || DateTime.UtcNow - failed > TimeSpan.FromSeconds(30)))
        {
            var ct = lifetime.Token;
            tradeImageTasks[path] = Task.Run(() => Trader.Image(path, ct), ct);
        }
        GUI.Label(rect, new GUIContent("…"), label);
    }
    /// <summary>
    /// Destroys every cached texture. Called from OnDestroy.
    /// </summary>
    void DisposeTrading()
    {
        foreach (var image in tradeImages.Values) Destroy(image);
        tradeImages.Clear();
    }
    /// <summary>
    /// Draws the tab outline from one-pixel fills. For the active tab the bottom border is painted
    /// over with the panel colour so the tab merges with the content below. Returns whether the tab
    /// was clicked.
    /// </summary>
    bool DrawToolTab(Rect rect, string text, bool active)
    {
        using var _ = PanelTheme.UseFont("Bold");
        var frame = active ? PanelTheme.Gold : PanelTheme.Border;
        PanelTheme.Fill(new(rect.x, rect.yMax - 1, rect.width, 1), PanelTheme.Border);
        PanelTheme.Fill(new(rect.x + 1, rect.y + 3, rect.width - 3, rect.height - 3), active ? PanelTheme.Panel : PanelTheme.Background);
        PanelTheme.Fill(new(rect.x + 3, rect.y, rect.width - 7, 1), frame);
        PanelTheme.Fill(new(rect.x + 1, rect.y + 1, 2, 1), frame);
        PanelTheme.Fill(new(rect.xMax - 5, rect.y + 1, 2, 1), frame);
        PanelTheme.Fill(new(rect.x, rect.y + 3, 1, rect.height - 3), frame);
        PanelTheme.Fill(new(rect.xMax - 3, rect.y + 3, 1, rect.height - 3), frame);
        if (active) PanelTheme.Fill(new(rect.x + 1, rect.yMax - 1, rect.width - 4, 1), PanelTheme.Panel);
        var oldStyle = tabHeading!; var old = oldStyle.normal.textColor;
        oldStyle.normal.textColor = active ? PanelTheme.Gold : PanelTheme.Muted;
        DrawSingleLine(new(rect.x + 10, rect.y + 3, rect.width - 22, rect.height - 3), text, oldStyle);
        oldStyle.normal.textColor = old;
        return GUI.Button(rect, new GUIContent(""), linkHit);
    }
    /// <summary>
    /// The text is right-aligned, and only its measured width is underlined and clickable. The link
    /// opens the bid page, with the room code appended when inside a room.
    /// </summary>
    void DrawTradeLink(Rect row)
    {
        tradeLinkStyle ??= PanelTheme.Style(12);
        tradeLinkStyle.fontSize = Math.Max(8, label!.fontSize - 1);
        tradeLinkStyle.alignment = TextAnchor.MiddleRight;
        tradeLinkStyle.normal.textColor = PanelTheme.Gold;
        var content = new GUIContent(T("trade_website"));
        var width = Math.Min(row.width, tradeLinkStyle.CalcSize(content).x);
        var rect = new Rect(row.xMax - width, row.y, width, row.height);
        GUI.Label(row, content, tradeLinkStyle);
        PanelTheme.Fill(new(rect.x, rect.yMax - 2, rect.width, 1), PanelTheme.Gold);
        if (GUI.Button(rect, new GUIContent(""), linkHit)) Application.OpenURL(PluginEndpoint.Current + "/bid" + (tradeCode.Length > 0 ? "/" + tradeCode : ""));
    }
    /// <summary>
    /// Uses the name in the current language, or the other language's name when that one is empty.
    /// </summary>
    static string TradePresetName(JsonElement preset)
        => TradeJson.Str(preset, Plugin.Language == "ru" ? "nameRu" : "nameEn") is { Length: > 0 } name ? name : TradeJson.Str(preset, Plugin.Language == "ru" ? "nameEn" : "nameRu");
    /// <summary>
    /// The seat token is chosen in order: a saved seat, then a lookup in the user's own rooms,
    /// where not_found is ignored. With no role, a waiting, unlocked room and a nickname, the user
    /// joins automatically; otherwise the room is watched without a seat.
    /// </summary>
    void ConnectTrade()
    {
        string code;
        try { code = DraftFormat.RoomCode(tradeKey); }
        catch { tradeNotice = T("bad_code"); return; }
        var saved = tradeSeats.TryGetValue(code, out var known) ? known : null;
        var signed = profile is not null; var nick = tradeNick.Trim(); var ct = lifetime.Token;
        TradeRun(async () =>
        {
            var token = saved; var access = signed ? await account!.TradingAccess(ct) : null;
            if (access is not null && token is null)
            {
                try { token = TradeJson.Str(await Trader.Call("/api/bid/rooms/my?code=" + code, null, null, ct, access), "token"); }
                catch (InvalidOperationException exception) when (exception.Message == "not_found") { }
            }
            var data = await Trader.Call(TradingClient.RoomPath(code), null, token, ct);
            if (TradeJson.Str(data, "myRole").Length == 0 && TradeJson.Str(TradeJson.Get(data, "room"), "status") == "waiting" && !TradeJson.Yes(TradeJson.Get(data, "room"), "is_locked") && nick.Length > 0)
            {
                if (signed && access is null) throw new InvalidOperationException(T("trade_relogin"));
                data = await Trader.Call(TradingClient.RoomPath(code, "/join"), new { nickname = nick }, null, ct, access);
                token = TradeJson.Str(data, "token");
            }
            return () =>
            {
                tradeCode = code; tradeNotice = "";
                // A token is stored only if it parses as a GUID. A spectator's view still opens
                // without one.
                if (token is not null && Guid.TryParse(token, out _)) { tradeSeats[code] = token; SaveTradeSeats(); }
                tradeData = default; tradeStateSignature = ""; tradeNextPoll = DateTime.MinValue; tradePresetsOpen = false; tradeContextRoom = default;
            };
        }, true);
    }
    /// <summary>
    /// Copies one of the user's rooms by id. It requires trading access and takes the new room's
    /// code and seat from the reply.
    /// </summary>
    void CloneTrade(JsonElement source)
    {
        var nick = tradeNick.Trim();
        if (nick.Length == 0) { tradeNotice = T("trade_nick_required"); return; }
        var id = TradeJson.Num(source, "id"); var ct = lifetime.Token;
        TradeRun(async () =>
        {
            var access = await account!.TradingAccess(ct) ?? throw new InvalidOperationException(T("trade_relogin"));
            var data = await Trader.Call("/api/bid/rooms/clone", new { id, nickname = nick }, null, ct, access);
            var code = TradeJson.Str(TradeJson.Get(data, "room"), "room_code"); var token = TradeJson.Str(data, "token");
            if (!Guid.TryParse(token, out _)) throw new IOException("invalid_seat");
            return () =>
            {
                tradeCode = DraftFormat.RoomCode(code); tradeSeats[tradeCode] = token; tradeNotice = ""; SaveTradeSeats();
                tradeData = default; tradeStateSignature = ""; tradeNextPoll = DateTime.MinValue;
            };
        }, true);
    }
    /// <summary>
    /// One editor per field id. While the field has no focus, the editor is reset to the caller's
    /// value, so outside changes show. The caller must store the returned value back.
    /// </summary>
    string TradeLobbyInput(Rect rect, string id, string value, int max, string placeholder = "")
    {
        if (!tradeInputs.TryGetValue(id, out var editor)) { editor = new(); editor.Replace(value); tradeInputs[id] = editor; }
        if (tradeTyping != id && editor.Value != value) editor.Replace(value);
        var old = field!.normal.textColor; var empty = editor.Value.Length == 0;
        field.normal.textColor = empty ? PanelTheme.Muted : PanelTheme.Cream;
        // " ▣" marks a selection that the next key will replace, and " |" marks a caret.
        if (Click(rect, empty && tradeTyping != id ? placeholder : editor.Value + (tradeTyping == id ? editor.Selected ? " ▣" : " |" : ""), field))
        { tradeTyping = id; typing = true; editor.SelectAll(); }
        field.normal.textColor = old;
        var e = Event.current;
        if (tradeTyping == id && GUI.enabled && e.type == EventType.KeyDown)
        {
            if (e.keyCode is KeyCode.Backspace or KeyCode.Delete) editor.Delete();
            else if ((e.control || e.command) && e.keyCode == KeyCode.V) editor.Replace(GUIUtility.systemCopyBuffer ?? "");
            else if ((e.control || e.command) && e.keyCode == KeyCode.A) editor.SelectAll();
            else if (e.keyCode is KeyCode.Return or KeyCode.KeypadEnter or KeyCode.Escape) { tradeTyping = ""; typing = false; }
            else if (!e.control && !e.command && !char.IsControl(e.character)) editor.Insert(e.character);
            // A paste longer than the field's maximum is cut to the maximum.
            if (editor.Value.Length > max) editor.Replace(editor.Value[..max]);
            e.Use();
        }
        return editor.Value;
    }
    /// <summary>
    /// Open popups close on any left click outside them before the lobby controls are drawn. That
    /// click is consumed, so it does nothing else.
    /// </summary>
    void DrawTradingLobby(Rect area)
    {
        var layout = new TradingLobbyLayout(area.width, area.height, profile is not null); var density = (float)layout.Density;
        Rect ToolRect(PanelRect rect) => new(area.x + (float)rect.X, area.y + (float)rect.Y, (float)rect.Width, (float)rect.Height);
        var enabled = GUI.enabled; var busy = tradeWork is not null;
        var presetMenu = ToolRect(layout.PresetPopup(TradeJson.Items(tradePresets).Length));
        var contextWidth = Math.Min(area.width, Math.Max(180f * density, label!.CalcSize(new GUIContent(T("trade_clone"))).x + 16));
        // The context menu opens at the right-click point but is clamped so it stays inside the
        // area.
        var contextMenu = new Rect(Math.Clamp(tradeContextPoint.x, area.x, Math.Max(area.x, area.xMax - contextWidth)),
            Math.Clamp(tradeContextPoint.y, area.y, Math.Max(area.y, area.yMax - 30 * density)), contextWidth, 30 * density);
        var hasContext = tradeContextRoom.ValueKind == JsonValueKind.Object;
        var closeEvent = Event.current;
        if (closeEvent.type == EventType.MouseDown && closeEvent.button == 0 && ((tradePresetsOpen && !presetMenu.Contains(closeEvent.mousePosition) && !ToolRect(layout.Preset).Contains(closeEvent.mousePosition)) ||
            (hasContext && !contextMenu.Contains(closeEvent.mousePosition)))) { tradePresetsOpen = false; tradeContextRoom = default; hasContext = false; closeEvent.Use(); }
        DrawTradeLink(ToolRect(layout.Link));
        GUI.enabled = enabled && !busy && !tradePresetsOpen && !hasContext;
        DrawSingleLine(ToolRect(layout.NickLabel), T("trade_nick"), label);
        tradeNick = TradeLobbyInput(ToolRect(layout.Nick), "trade_nick", tradeNick, 50);
        tradeCaptionStyle ??= PanelTheme.Style(11, true);
        tradeCaptionStyle.fontSize = Math.Max(7, (int)(layout.RecentCaption.Height * .72));
        if (profile is not null)
        {
            DrawSingleLine(ToolRect(layout.OwnCaption), T("trade_my_rooms"), tradeCaptionStyle);
            if (tradeNeedsConsent)
            {
                var rect = ToolRect(layout.OwnRooms);
                PanelTheme.Box(rect, PanelTheme.Panel, PanelTheme.Border);
                GUI.Label(new(rect.x + 5, rect.y + 3, rect.width - 10, rect.height - 6), new GUIContent(FitTwo(T("trade_relogin"), rect.width - 10, label)), label);
            }
            else DrawTradeRoomList(ToolRect(layout.OwnRooms), tradeMine, ref tradeMineScroll, true, (float)layout.RowHeight);
        }
        DrawSingleLine(ToolRect(layout.RecentCaption), T("trade_recent_rooms"), tradeCaptionStyle);
        DrawTradeRoomList(ToolRect(layout.RecentRooms), tradeRooms, ref tradeRecentScroll, false, (float)layout.RowHeight);
        tradeKey = TradeLobbyInput(ToolRect(layout.Code), "trade_room_number", tradeKey, 200, T("trade_room_number"));
        var joinEnabled = GUI.enabled; GUI.enabled = joinEnabled && tradeKey.Trim().Length > 0;
        if (Click(ToolRect(layout.Join), T("trade_connect"), button, true)) { tradeTyping = ""; typing = false; ConnectTrade(); }
        GUI.enabled = joinEnabled;
        var createCaption = ToolRect(layout.CreateCaption); var oldAlignment = tradeCaptionStyle.alignment;
        tradeCaptionStyle.alignment = TextAnchor.MiddleCenter; GUI.Label(createCaption, new GUIContent(T("trade_create")), tradeCaptionStyle); tradeCaptionStyle.alignment = oldAlignment;
        var presets = TradeJson.Items(tradePresets); var preset = tradePreset >= 0 && tradePreset < presets.Length ? TradePresetName(presets[tradePreset]) : T("trade_presets");
        DrawSingleLine(ToolRect(layout.PresetLabel), T("trade_selected_preset"), label);
        GUI.enabled = enabled && !busy && !hasContext;
        if (Click(ToolRect(layout.Preset), TextFit.SingleLine(preset + " ▾", ToolRect(layout.Preset).width - 16, value => button!.CalcSize(new GUIContent(value)).x), button))
        { tradePresetsOpen = !tradePresetsOpen; tradeTyping = ""; typing = false; tradePresetScroll = default; }
        // Creating needs a nickname and at least one preset, with no popup open.
        GUI.enabled = enabled && !busy && !tradePresetsOpen && !hasContext && tradeNick.Trim().Length > 0 && presets.Length > 0;
        if (Click(ToolRect(layout.Create), T("trade_create"), button, true)) { tradeTyping = ""; typing = false; CreateTrade(false); }
        GUI.enabled = enabled;
        // Status priority: loading, then offline, then the last notice.
        var status = busy ? T("loading") : !PluginEndpoint.Available ? T("trade_offline") : tradeNotice;
        DrawTradeStatus(ToolRect(layout.Status), status);
        if (tradePresetsOpen)
        {
            GUI.enabled = enabled && !busy;
            PanelTheme.Box(presetMenu, PanelTheme.Panel, PanelTheme.Border);
            var rowHeight = (float)layout.RowHeight; var listWidth = presetMenu.width - 18;
            tradePresetScroll = GUI.BeginScrollView(presetMenu, tradePresetScroll, new(0, 0, listWidth, Math.Max(presetMenu.height, presets.Length * rowHeight)), false, true, GUI.skin.horizontalScrollbar, scrollbar, GUI.skin.scrollView);
            for (var index = 0; index < presets.Length; index++)
            {
                var row = new Rect(0, index * rowHeight, listWidth, rowHeight);
                if (index == tradePreset) PanelTheme.Fill(row, PanelTheme.Border);
                DrawSingleLine(new(5, row.y, row.width - 10, row.height), TradePresetName(presets[index]), label);
                if (GUI.Button(row, new GUIContent(""), linkHit)) { tradePreset = index; tradePresetsOpen = false; }
            }
            GUI.EndScrollView(GUI.enabled);
        }
        if (tradeContextRoom.ValueKind == JsonValueKind.Object)
        {
            GUI.enabled = enabled && !busy;
            PanelTheme.Box(contextMenu, PanelTheme.Panel, PanelTheme.Gold);
            DrawSingleLine(new(contextMenu.x + 6, contextMenu.y + 2, contextMenu.width - 12, contextMenu.height - 4), T("trade_clone"), label);
            if (GUI.Button(contextMenu, new GUIContent(""), linkHit)) { var room = tradeContextRoom; tradeContextRoom = default; CloneTrade(room); }
        }
        // Mirrors lobby focus into typing so KeyboardCaptured keeps keys from the game.
        typing = tradeTyping.Length > 0; GUI.enabled = enabled;
    }
    /// <summary>
    /// Left-clicking a row puts its code in the room-number field. Right-clicking one of the user's
    /// own rooms opens the clone menu for it.
    /// </summary>
    void DrawTradeRoomList(Rect rect, JsonElement data, ref Vector2 scroll, bool own, float rowHeight)
    {
        var rooms = TradeJson.Items(data); var mouse = Event.current.mousePosition;
        if (own && GUI.enabled && mouse.x < rect.xMax - 18 && rect.Contains(mouse) && Event.current.type == EventType.MouseDown && Event.current.button == 1)
        {
            // Row index = (mouse y − list top + scroll) / row height. The check above already
            // excludes the 18 px scrollbar strip.
            var index = (int)((mouse.y - rect.y + scroll.y) / rowHeight);
            if (index >= 0 && index < rooms.Length)
            {
                tradeContextRoom = rooms[index]; tradeKey = TradeJson.Str(rooms[index], "room_code"); tradeContextPoint = mouse;
                tradePresetsOpen = false; tradeTyping = ""; typing = false; Event.current.Use();
            }
        }
        PanelTheme.Box(rect, PanelTheme.Panel, PanelTheme.Border);
        var width = rect.width - 18;
        scroll = GUI.BeginScrollView(rect, scroll, new(0, 0, width, Math.Max(rect.height, rooms.Length * rowHeight)), false, true, GUI.skin.horizontalScrollbar, scrollbar, GUI.skin.scrollView);
        // Only rows in view plus two are drawn.
        var firstRow = Math.Max(0, (int)(scroll.y / rowHeight)); var lastRow = Math.Min(rooms.Length, firstRow + (int)(rect.height / rowHeight) + 2);
        for (var index = firstRow; index < lastRow; index++)
        {
            var room = rooms[index]; var code = TradeJson.Str(room, "room_code"); var row = new Rect(0, index * rowHeight, width, rowHeight);
            if (code == tradeKey) PanelTheme.Fill(row, PanelTheme.Border);
            DrawSingleLine(new(4, row.y, width * .2f - 4, rowHeight), code, label);
            DrawSingleLine(new(width * .2f, row.y, width * .49f, rowHeight), TradeJson.Str(room, "player1_name") + " vs " + TradeJson.Str(room, "player2_name"), label);
            tradeRoomStatusStyle ??= PanelTheme.Style(11);
            tradeRoomStatusStyle.fontSize = Math.Max(7, label!.fontSize - 2);
            var status = TradeJson.Str(room, "status");
            tradeRoomStatusStyle.normal.textColor = PanelTheme.Rgb(status switch { "waiting" => 0x8A7C4C, "full" => 0xA07030, "bidding" => 0xC05050, "completed" => 0x4A6A4A, _ => 0xA89880 });
            // The status font shrinks down to 7 until the text fits its cell. It is reset from the
            // label size on the next row.
            var cell = new Rect(width * .7f, row.y, width * .3f, rowHeight); var text = T("trade_room_" + status);
            while (tradeRoomStatusStyle.fontSize > 7 && tradeRoomStatusStyle.CalcSize(new GUIContent(text)).x > cell.width) tradeRoomStatusStyle.fontSize--;
            DrawSingleLine(cell, text, tradeRoomStatusStyle);
            if (GUI.Button(row, new GUIContent(""), linkHit)) { tradeKey = code; tradeTyping = ""; typing = false; }
        }
        if (rooms.Length == 0) GUI.Label(new(5, 0, width - 10, rowHeight), new GUIContent(T("trade_rooms_empty")), label);
        GUI.EndScrollView(GUI.enabled);
    }
    /// <summary>
    /// Resets per-room view state when the room changes. Data identical to the last applied state
    /// is skipped. The pool fade restarts when the offered items change, and selections clear when
    /// the slot or its status changes.
    /// </summary>
    void ApplyTradeData(JsonElement data)
    {
        static string Raw(JsonElement value) => value.ValueKind == JsonValueKind.Undefined ? "" : value.GetRawText();
        // Fresh data ends a resync and clears an "uncertain" notice, but keeps other notices.
        if (tradeNeedsResync || tradeNotice == T("trade_uncertain")) tradeNotice = "";
        tradeNeedsResync = false;
        if (TradeJson.Str(TradeJson.Get(data, "room"), "room_code") != tradeRenderedCode)
        {
            tradeRenderedCode = TradeJson.Str(TradeJson.Get(data, "room"), "room_code"); tradeMoney.Clear();
            tradePoolScroll = tradeLogScroll = default; tradeLogCount = 0; tradeBidScope = "";
        }
        // The signature is the raw room JSON plus this client's role. A missing room gives an
        // empty signature.
        var signature = TradeJson.Get(data, "room").ValueKind == JsonValueKind.Object ? TradeJson.Get(data, "room").GetRawText() + TradeJson.Str(data, "myRole") : "";
        if (signature == tradeStateSignature) return;
        tradeStateSignature = signature; tradeData = data;
        var state = TradeJson.Get(TradeJson.Get(data, "room"), "bid_state"); var slots = TradeJson.Items(TradeJson.Get(state, "slots"));
        var slotIndex = TradeJson.Num(state, "currentSlotIndex"); var slot = slotIndex >= 0 && slotIndex < slots.Length ? slots[slotIndex] : default;
        var phase = TradingPhases.Build(data, tradeAssets);
        // The pool signature covers slot index, status, offered factions and hero pairs, and
        // choice values. A change in any of them restarts the fade-in.
        var poolSignature = slotIndex + ":" + TradeJson.Str(slot, "status") + ":" + Raw(TradeJson.Get(slot, "factions")) + Raw(TradeJson.Get(slot, "heroPairs")) + string.Join(";", phase.Choices.Select(c => c.Value));
        if (poolSignature != tradePoolSignature) { tradePoolSignature = poolSignature; tradePoolChanged = Now; }
        var scope = slotIndex + ":" + TradeJson.Str(slot, "status");
        if (scope != tradeSelectionScope) { tradeSelected.Clear(); tradePoolScroll = default; tradeSelectionScope = scope; }
        // Selections that are no longer offered are dropped, so a confirm never sends an item that
        // has gone.
        tradeSelected.RemoveWhere(value => !phase.Choices.Any(c => c.Value == value));
    }
    /// <summary>
    /// Returns the value to show for a money label. The first call shows the target as is. Later, a
    /// new target starts a 0.22 s ease-out from the value currently shown.
    /// </summary>
    double TradeAnimated(string key, double target)
    {
        if (!tradeMoney.TryGetValue(key, out var transition)) { tradeMoney[key] = (target, target, Now); return target; }
        var progress = Math.Clamp((Now - transition.Started) / .22, 0, 1);
        // Cubic ease-out. Example: from 100 to 200 at progress 0.5 gives 100 + 100 × (1 − 0.5³) =
        // 187.5.
        var current = transition.From + (transition.To - transition.From) * (1 - Math.Pow(1 - progress, 3));
        if (transition.To != target) tradeMoney[key] = (current, target, Now);
        return current;
    }
    void TradeMoney(Rect rect, double value, string key = "", bool signed = false, bool right = false)
    {
        var shown = (long)Math.Round(key.Length > 0 ? TradeAnimated(key, value) : value);
        var text = signed ? shown.ToString("+#;-#;0", CultureInfo.InvariantCulture) : shown.ToString(CultureInfo.InvariantCulture);
        var oldStyle = label!; var oldSize = oldStyle.fontSize;
        oldStyle.fontSize = Math.Max(7, Math.Min(oldSize, (int)(rect.height * .72f)));
        var old = oldStyle.normal.textColor;
        // Signed values are red below zero and green above. All others are gold, and everything is
        // muted when disabled.
        oldStyle.normal.textColor = !GUI.enabled ? PanelTheme.Muted : signed && shown < 0 ? new(.85f, .3f, .3f) : signed && shown > 0 ? PanelTheme.CurrentGreen : PanelTheme.Gold;
        // The gold icon is at most 18 px at 1080 lines, scaled with screen height.
        var icon = Math.Min(rect.height * 0.85f, 18f * (Screen.height / 1080f));
        var textWidth = Math.Min(Math.Max(0, rect.width - icon - 3), oldStyle.CalcSize(new GUIContent(text)).x);
        // right=true aligns text and icon to the right edge; otherwise both are centred together.
        var x = right ? rect.xMax - textWidth - icon - 3 : rect.x + (rect.width - textWidth - icon - 3) / 2;
        GUI.Label(new(x, rect.y, textWidth, rect.height), new GUIContent(text), oldStyle);
        DrawTradeImages(new(x + textWidth + 3, rect.y + (rect.height - icon) / 2, icon, icon), "gold", "gold");
        oldStyle.normal.textColor = old; oldStyle.fontSize = oldSize;
    }
    /// <summary>
    /// Disabled while a trading command is busy. The font first shrinks to 9 to fit one line; if it
    /// still does not fit, the text wraps to two lines and shrinks to 7 to fit the height. Clicking
    /// drops text focus.
    /// </summary>
    bool RoomButton(Rect rect, string text, bool enabled = true, bool primary = false)
    {
        var oldEnabled = GUI.enabled; GUI.enabled = oldEnabled && enabled && !TradingCommandBusy;
        var oldSize = button!.fontSize; var shown = text;
        while (button.fontSize > 9 && button.CalcSize(new GUIContent(text)).x > rect.width - 10) button.fontSize--;
        if (button.CalcSize(new GUIContent(text)).x > rect.width - 10)
        {
            shown = TextFit.TwoLines(text, Math.Max(1, rect.width - 10),
                value => button.CalcSize(new GUIContent(value)).x);
            while (button.fontSize > 7 && button.CalcHeight(new GUIContent(shown), rect.width - 10) > rect.height - 3) button.fontSize--;
        }
        var result = Click(rect, shown, button, primary);
        button.fontSize = oldSize; GUI.enabled = oldEnabled;
        if (result) { tradeTyping = ""; typing = false; }
        return result;
    }
    /// <summary>
    /// The first offered choice that is selected is sent as action plus its field set to the choice
    /// value.
    /// </summary>
    void ConfirmTradeChoice(Rect rect, TradingPhase phase)
    {
        var selected = phase.Choices.FirstOrDefault(c => tradeSelected.Contains(c.Value));
        if (RoomButton(rect, T("trade_confirm"), selected is not null, true) && selected is not null)
            TradeMutation("/action", new Dictionary<string, object?> { ["action"] = selected.Action, [selected.Field] = selected.Value, ["slotIndex"] = phase.Index });
    }
    /// <summary>
    /// Centres the text and a gold icon together on a plain button.
    /// </summary>
    bool RoomMoneyButton(Rect rect, string text, bool enabled)
    {
        var oldEnabled = GUI.enabled; GUI.enabled = oldEnabled && enabled && !TradingCommandBusy;
        var clicked = Click(rect, "", button!);
        var icon = Math.Min(rect.height * .7f, 16f * (Screen.height / 1080f));
        var measured = label!.CalcSize(new GUIContent(text)).x;
        var totalWidth = measured + icon + 2;
        var left = rect.x + (rect.width - totalWidth) / 2;
        GUI.Label(new(left, rect.y, measured, rect.height), new GUIContent(text), label);
        DrawTradeImages(new(left + measured + 2, rect.y + (rect.height - icon) / 2, icon, icon), "gold", "gold");
        GUI.enabled = oldEnabled;
        return clicked;
    }
    /// <summary>
    /// Draws the header, player summary, slot pool, action row, log and footer from the polled room
    /// JSON. What the action row offers depends on room status, slot status and whether this client
    /// holds a seat. In a completed room the row shows the same Apply button as the import tab.
    /// </summary>
    void DrawTradingRoom(Rect area)
    {
        var layout = new TradingRoomLayout(area.width, area.height); var density = (float)layout.Density;
        Rect ToolRect(PanelRect rect) => new(area.x + (float)rect.X, area.y + (float)rect.Y, (float)rect.Width, (float)rect.Height);
        var gap = 5 * density;
        var room = TradeJson.Get(tradeData, "room"); var role = TradeJson.Str(tradeData, "myRole");
        var state = TradeJson.Get(room, "bid_state"); var settings = TradeJson.Get(room, "settings"); var status = TradeJson.Str(room, "status");
        var slots = TradeJson.Items(TradeJson.Get(state, "slots")); var index = TradeJson.Num(state, "currentSlotIndex");
        var slot = index >= 0 && index < slots.Length ? slots[index] : default;
        // TradingPhases.Build turns the room and assets into the current phase's choices, commands
        // and limits, which the pool and actions below share.
        var phase = TradingPhases.Build(tradeData, tradeAssets);
        var type = TradeJson.Str(slot, "type"); var slotStatus = TradeJson.Str(slot, "status"); tradeHover = "";
        tradeSmallStyle ??= PanelTheme.Style(10);
        tradeSmallStyle.fontSize = Math.Max(7, label!.fontSize - 3);
        DrawTradeLink(ToolRect(layout.Link));
        DrawSingleLine(ToolRect(layout.Name), tradeCode + " · " + TradeJson.Str(room, "player1_name") + " vs " + TradeJson.Str(room, "player2_name"), heading!);
        // Leaving a room clears its state and reloads the lobby list. The early return skips
        // drawing the rest of this frame.
        if (RoomButton(ToolRect(layout.Back), T("trade_back"), true))
        {
            tradeCode = ""; tradeData = default; tradeStateSignature = ""; tradeNotice = ""; tradeSelected.Clear(); LoadTradeList(); return;
        }
        DrawTradeSummary(ToolRect(layout.Summary), layout, room, state, slot, status);
        var skipVotes = TradeJson.Items(TradeJson.Get(slot, "skipVotes"));
        // A seat can skip only if none of the slot's skip votes reads as its own role.
        var canSkip = !skipVotes.Any(v => TradeJson.Str(v, "") == role);
        DrawSingleLine(ToolRect(layout.Phase), status == "bidding" ? T("trade_phase_" + type) + " · " + T("trade_status_" + slotStatus) : status == "completed" ? T("trade_completed") : T("trade_room_" + status), label);
        if (status == "bidding" && role.Length > 0 &&
            RoomButton(ToolRect(layout.Skip), T("trade_skip") + " " + TradeJson.Items(TradeJson.Get(slot, "skipVotes")).Length + "/2", canSkip))
            TradeMutation("/action", new { action = "skip_slot", slotIndex = index });
        if (status == "bidding" && role.Length > 0 && ToolRect(layout.Skip).Contains(Event.current.mousePosition)) tradeHover = T("trade_skip_help");

        DrawRoomPool(ToolRect(layout.Pool), phase, slot, room, status, role, density);

        var info = ToolRect(layout.Info);
        var adjust = ToolRect(layout.Adjust);
        var actions = ToolRect(layout.Actions);
        Rect SplitAction(Rect r, bool second) => new(r.x + (second ? (r.width + gap) / 2 : 0), r.y, (r.width - gap) / 2, r.height);
        if (status == "bidding")
        {
            // Money controls appear only for the seat whose turn it is to bid.
            var bidding = TradeJson.Str(slot, "currentBidder") == role && role.Length > 0;
            if (slotStatus is "bidding" or "choosing")
            {
                DrawSingleLine(new(info.x, info.y, info.width * .28f, info.height), T("trade_bid"), tradeSmallStyle);
                TradeMoney(new(info.x + info.width * .28f, info.y, info.width * .22f, info.height), TradeJson.Num(slot, "currentBid"), "bid:" + index, false, false);
                if (slotStatus == "bidding" && bidding)
                {
                    // The step is the room's bidStep, at least 1.
                    var step = Math.Max(1, TradeJson.Num(settings, "bidStep"));
                    // The minimum increment is 0 for an opening bid (no bid yet and no lastRaiser)
                    // and one step otherwise.
                    var min = TradeJson.Num(slot, "currentBid") == 0 && TradeJson.Get(slot, "lastRaiser").ValueKind != JsonValueKind.String ? 0 : step;
                    // The increment resets to the minimum whenever the slot index or slot type
                    // changes.
                    if (tradeBidScope != index + ":" + type) { tradeBidScope = index + ":" + type; tradeIncrement = min; }
                    tradeIncrement = Math.Max(min, tradeIncrement);
                    var other = role == "player1" ? "player2" : "player1"; var totals = TradeJson.Get(state, "totals");
                    // Available gold = totalLimit + the other seat's spent total − own total.
                    // Example: limit 1000, other 300, own 100 gives 1200; with a current bid of 50
                    // and increment 20, "after" shows 1130.
                    var available = (long)TradeJson.Num(settings, "totalLimit") + TradeJson.Num(totals, other) - TradeJson.Num(totals, role);
                    var after = available - TradeJson.Num(slot, "currentBid") - tradeIncrement;
                    DrawSingleLine(new(info.x + info.width * .52f, info.y, info.width * .28f, info.height), T("trade_after"), tradeSmallStyle);
                    TradeMoney(new(info.x + info.width * .8f, info.y, info.width * .2f, info.height), after);
                    var ratios = new[] { .16f, .16f, .36f, .16f, .16f }; var offsets = new[] { 0f, .16f, .32f, .68f, .84f };
                    // An increment is allowed if it is at least the minimum, fits an int, and
                    // keeps current bid plus increment within available gold.
                    bool Enabled(long value) => value >= min && value <= int.MaxValue && TradeJson.Num(slot, "currentBid") + value <= available;
                    Rect Button(int n) => new(adjust.x + adjust.width * offsets[n], adjust.y, adjust.width * ratios[n] - 2, adjust.height);
                    // The buttons step by 5 steps or 1 step. Each is disabled when the result
                    // would break the limits.
                    if (RoomMoneyButton(Button(0), "−" + (step * 5L), Enabled(tradeIncrement - step * 5L))) tradeIncrement -= step * 5;
                    if (RoomMoneyButton(Button(1), "−" + step, Enabled((long)tradeIncrement - step))) tradeIncrement -= step;
                    TradeMoney(Button(2), (long)TradeJson.Num(slot, "currentBid") + tradeIncrement);
                    if (RoomMoneyButton(Button(3), "+" + step, Enabled((long)tradeIncrement + step))) tradeIncrement += step;
                    if (RoomMoneyButton(Button(4), "+" + (step * 5L), Enabled(tradeIncrement + step * 5L))) tradeIncrement += step * 5;
                    if (RoomButton(SplitAction(actions, false), T("trade_pass"))) TradeMutation("/action", new { action = "pass", slotIndex = index });
                    // The raise sends the chosen increment, which then resets to one step.
                    if (RoomButton(SplitAction(actions, true), T("trade_raise"), Enabled(tradeIncrement), true)) { var amount = tradeIncrement; tradeIncrement = step; TradeMutation("/action", new { action = "raise", amount, slotIndex = index }); }
                }
                else
                {
                    // Seats whose turn it is not see a wait message, or a confirm button when the
                    // slot is choosing and items are offered.
                    DrawSingleLine(adjust, slotStatus == "choosing" ? T("trade_choose_item") : T("trade_wait"), label);
                    if (slotStatus == "choosing" && phase.Choices.Length > 0) ConfirmTradeChoice(actions, phase);
                }
            }
            else
            {
                // For other slot statuses the info line shows the selection count for multi-pick
                // phases, a prompt when choices exist, or a wait message.
                var message = phase.Multi > 0 ? T("trade_select_count") + " " + tradeSelected.Count + "/" + phase.Multi : phase.Choices.Length > 0 ? T("trade_choose_item") : T("trade_wait");
                DrawSingleLine(info, message, label);
                // A refresh command shows its cost, either as free uses left or as a gold price.
                var refresh = phase.Commands.FirstOrDefault(c => c.Key == "trade_refresh");
                if (refresh is not null)
                {
                    if (phase.Free > 0) DrawSingleLine(adjust, T("trade_free") + " " + phase.Free, label);
                    else { DrawSingleLine(new(adjust.x, adjust.y, adjust.width * .6f, adjust.height), T("trade_refresh_price"), tradeSmallStyle); TradeMoney(new(adjust.x + adjust.width * .6f, adjust.y, adjust.width * .4f, adjust.height), phase.Price); }
                }
                // Multi-pick confirm is enabled only with exactly Multi items selected. All of
                // them go in one action under the first choice's field.
                if (phase.Multi > 0 && phase.Choices.Length > 0)
                {
                    if (RoomButton(actions, T("trade_confirm"), tradeSelected.Count == phase.Multi, true))
                    {
                        var choice = phase.Choices[0];
                        TradeMutation("/action", new Dictionary<string, object?> { ["action"] = choice.Action, [choice.Field] = tradeSelected.ToArray(), ["slotIndex"] = index });
                    }
                }
                else if (phase.Choices.Length > 0)
                {
                    if (refresh is not null && RoomButton(SplitAction(actions, false), T(refresh.Key), true)) TradeMutation("/action", refresh.Body);
                    ConfirmTradeChoice(refresh is null ? actions : SplitAction(actions, true), phase);
                }
                else
                {
                    // Raise and pass are left out here. A single remaining command fills the row;
                    // otherwise the first takes the left half and the rest the right half.
                    var commands = phase.Commands.Where(c => c.Key != "trade_raise" && c.Key != "trade_pass").ToArray();
                    for (var n = 0; n < commands.Length; n++)
                    {
                        var command = commands[n]; var rect = commands.Length == 1 ? actions : SplitAction(actions, n > 0);
                        if (RoomButton(rect, T(command.Key), true, command.Key is "trade_confirm" or "trade_accept" or "trade_done"))
                            TradeMutation("/action", command.Body);
                    }
                }
            }
        }
        else if ((status == "waiting" || status == "full"))
        {
            // In waiting and full rooms, seated players can mark ready. A spectator in a waiting
            // room can join with the nickname typed in the pool area.
            DrawSingleLine(info, T("trade_readiness") + " " + (TradeJson.Yes(room, "player1_ready") ? "✓" : "—") + " / " + (TradeJson.Yes(room, "player2_ready") ? "✓" : "—"), label);
            if (role.Length > 0)
            {
                if (RoomButton(actions, T("trade_ready"), true)) TradeMutation("/ready", new { });
            }
            else if (status == "waiting" && RoomButton(actions, T("trade_join"), tradeNick.Trim().Length > 0, true)) CreateTrade(true);
        }
        else if (status == "completed") DrawApplyRoomButton(actions, tradeCode);
        DrawSingleLine(ToolRect(layout.LogCaption), T("trade_log"), tradeSmallStyle);
        DrawTradeLog(ToolRect(layout.Log), state, room, density);
        // Footer priority: offline, busy, last notice, then hover help.
        var footer = !PluginEndpoint.Available ? T("trade_offline") : TradingCommandBusy ? T("loading") : tradeNotice.Length > 0 ? tradeNotice : tradeHover;
        DrawTradeStatus(ToolRect(layout.Status), footer);
        // Mirrors room focus into typing so KeyboardCaptured keeps keys from the game.
        typing = tradeTyping.Length > 0;
    }
    void DrawTradeSummary(Rect rect, TradingRoomLayout layout, JsonElement room, JsonElement state, JsonElement slot, string status)
    {
        var players = TradingParticipants.Build(tradeData, tradeAssets);
        // A ✓ per player: before bidding it shows the ready flag. During bidding it is any done
        // flag for that role in the slot's random, hero-draft, faction-hero-draft or refresh
        // state, using BansDone while banning and PickDone otherwise.
        var confirmed = players.Select(p => status is "waiting" or "full" ? p.Ready : TradeJson.Yes(TradeJson.Get(slot, "randomState"), p.Role + "Done") || TradeJson.Yes(TradeJson.Get(slot, "heroesDraft"), p.Role + (TradeJson.Str(slot, "status") == "banning" ? "BansDone" : "PickDone")) || TradeJson.Yes(TradeJson.Get(slot, "draftFactionHeroState"), p.Role + (TradeJson.Str(slot, "status") == "banning" ? "BansDone" : "PickDone")) || TradeJson.Yes(TradeJson.Get(slot, "refreshState"), p.Role + "Accepted")).ToArray();
        DrawParticipantsSummary(rect, (float)layout.Density, players, confirmed, "room:");
    }
    /// <summary>
    /// Draws one column per player, two to a row. confirmed is read by column index, so callers
    /// pass one flag per player. scope prefixes the money animation keys so summaries in different
    /// places animate separately.
    /// </summary>
    void DrawParticipantsSummary(Rect rect, float density, TradingParticipant[] players, bool[] confirmed, string scope)
    {
        PanelTheme.Box(rect, PanelTheme.Panel, PanelTheme.Border);
        tradeSmallStyle ??= PanelTheme.Style(10);
        tradeSmallStyle.fontSize = Math.Max(7, label!.fontSize - 3);
        for (var column = 0; column < players.Length; column++)
        {
            var player = players[column];
            var x = rect.x + 6 + rect.width / 2 * column; var width = rect.width / 2 - 12; var y = rect.y + 3 * density;
            DrawSingleLine(new(x, y, width * .65f, 17 * density), (confirmed[column] ? "✓ " : "") + player.Name, tradeSmallStyle);
            TradeMoney(new(x + width * .65f, y, width * .35f, 17 * density), player.Net, scope + "net:" + player.Role, true, true);
            DrawSingleLine(new(x, y + 18 * density, width * .32f, 18 * density), T("trade_available"), tradeSmallStyle);
            TradeMoney(new(x + width * .32f, y + 18 * density, width * .68f, 18 * density), player.Balance, scope + "balance:" + player.Role, false, true);
            // The icons show colour, faction and hero. An empty value shows a "?" box instead.
            var values = new[] { player.Color, player.Faction, player.Hero }; var kinds = new[] { "color", "faction", "hero" };
            var icon = Math.Min(38 * density, width / 3 - 4);
            for (var n = 0; n < 3; n++)
            {
                var iconRect = new Rect(x + n * width / 3 + (width / 3 - icon) / 2, y + 38 * density, icon, icon);
                if (values[n].Length > 0)
                {
                    DrawTradeImages(iconRect, values[n], kinds[n]);
                    if (iconRect.Contains(Event.current.mousePosition)) tradeHover = TradeAssetName(values[n], kinds[n]);
                }
                else { PanelTheme.Box(iconRect, PanelTheme.Background, PanelTheme.Border); GUI.Label(iconRect, new GUIContent("?"), button); }
            }
        }
    }
    /// <summary>
    /// Fills the pool area according to room status: preset and join fields or a slot list before
    /// bidding, a message once completed, otherwise the offered items as selectable cells.
    /// </summary>
    void DrawRoomPool(Rect rect, TradingPhase phase, JsonElement slot, JsonElement room, string status, string role, float d)
    {
        PanelTheme.Box(rect, PanelTheme.Panel, PanelTheme.Border);
        var type = TradeJson.Str(slot, "type");
        var choices = phase.Choices;
        if (status is "waiting" or "full")
        {
            var settings = TradeJson.Get(room, "settings"); DrawSingleLine(new(rect.x + 6, rect.y + 4, rect.width - 12, 20 * d), TradeJson.Str(settings, "presetName"), heading!);
            // A spectator in a waiting room gets nickname and, for a locked room, password fields.
            // The Join button in the action row uses them.
            if (role.Length == 0 && status == "waiting")
            {
                var oldEnabled = GUI.enabled; GUI.enabled = oldEnabled && !TradingCommandBusy; var labelWidth = Math.Min(90f * d, rect.width * .3f); var inputHeight = 26 * d;
                DrawSingleLine(new(rect.x + 5, rect.y + 26 * d, labelWidth, inputHeight), T("trade_nick"), tradeSmallStyle!);
                tradeNick = TradeLobbyInput(new(rect.x + labelWidth + 8, rect.y + 26 * d, rect.width - labelWidth - 14, inputHeight), "trade_nick", tradeNick, 50);
                if (TradeJson.Yes(room, "is_locked"))
                {
                    DrawSingleLine(new(rect.x + 5, rect.y + 55 * d, labelWidth, inputHeight), T("trade_password"), tradeSmallStyle!);
                    tradePassword = TradeLobbyInput(new(rect.x + labelWidth + 8, rect.y + 55 * d, rect.width - labelWidth - 14, inputHeight), "trade_password", tradePassword, 10);
                }
                GUI.enabled = oldEnabled;
                return;
            }
            // Otherwise up to five slot types are listed, stopping early when the next line would
            // leave the box.
            var names = TradeJson.Items(TradeJson.Get(settings, "slots")).Select(s => T("trade_phase_" + TradeJson.Str(s, "type"))).ToArray();
            var y = rect.y + 28 * d;
            foreach (var name in names.Take(5)) { DrawSingleLine(new(rect.x + 6, y, rect.width - 12, 18 * d), name, tradeSmallStyle!); y += 18 * d; if (y + 18 * d > rect.yMax) break; }
            return;
        }
        if (status == "completed")
        {
            var old = heading!.alignment; heading.alignment = TextAnchor.MiddleCenter;
            DrawSingleLine(new(rect.x + 6, rect.y + (rect.height - 26 * d) / 2, rect.width - 12, 26 * d), T("trade_completed"), heading);
            heading.alignment = old; return;
        }
        var slotStatus = TradeJson.Str(slot, "status");
        // While bidding or refreshing, the offered items come from the slot JSON with empty
        // actions. Those cells are display-only, because an empty action disables the cell button.
        var active = slotStatus is "bidding" or "refreshing";
        if (active)
        {
            if (type == "color") choices = [new("red", "color", "", ""), new("blue", "color", "", "")];
            else if (type is "factions" or "strike_factions") choices = [.. TradeJson.Items(TradeJson.Get(slot, "factions")).Select(v => new TradeChoice(TradeJson.Str(v, ""), "faction", "", ""))];
            else choices = [.. TradeJson.Items(TradeJson.Get(slot, "heroPairs")).Select(v => new TradeChoice(TradeJson.Str(TradeJson.Items(v).FirstOrDefault(), ""), "hero", "", ""))];
        }
        // With no choices yet, the pool is taken from the strike pool, the faction-draft pool, or
        // this seat's random result, in that order.
        if (choices.Length == 0)
        {
            if (TradeJson.Str(slot, "status") == "striking") choices = [.. TradeJson.Items(TradeJson.Get(TradeJson.Get(slot, "strikeState"), "pool")).Select(v => new TradeChoice(TradeJson.Str(v, ""), type == "strike_factions" ? "faction" : "hero", "", ""))];
            else if (type == "draft_factions") choices = [.. TradeJson.Items(TradeJson.Get(TradeJson.Get(slot, "factionsDraft"), "pool")).Select(v => new TradeChoice(TradeJson.Str(v, ""), "faction", "", ""))];
            else if (type.StartsWith("random_", StringComparison.Ordinal) && role.Length > 0)
            {
                var id = TradeJson.Str(TradeJson.Get(slot, "randomState"), role + "Value");
                if (id.Length > 0) choices = [new(id, type == "random_faction" ? "faction" : "hero", "", "")];
            }
        }
        if (choices.Length == 0) { DrawSingleLine(new(rect.x + 8, rect.y + 8, rect.width - 16, 24 * d), T("trade_wait"), label!); return; }
        // Up to two items in an active or choosing slot are shown large in one row. Otherwise a
        // grid of 2–4 columns of about 82×density px is used. Example: width 380 at density 1
        // gives (380−20)/82 = 4 columns.
        var visible = choices.Length <= 2 && (active || TradeJson.Str(slot, "status") == "choosing");
        var columns = visible ? choices.Length : Math.Clamp((int)((rect.width - 20) / Math.Max(64f, 82 * d)), 2, 4);
        var rowHeight = visible ? rect.height - 4 : 68 * d; var contentWidth = rect.width - 18;
        tradePoolScroll = GUI.BeginScrollView(rect, tradePoolScroll,
            new(0, 0, contentWidth, (float)Math.Max(rect.height, Math.Ceiling((double)choices.Length / columns) * rowHeight)), false, !visible,
            GUI.skin.horizontalScrollbar, scrollbar, GUI.skin.scrollView);
        var previous = GUI.color;
        // After a pool change the cells fade in from 20% opacity over 0.18 s.
        var poolProgress = (float)Math.Clamp((Now - tradePoolChanged) / .18, .2, 1);
        GUI.color = new Color(previous.r, previous.g, previous.b, previous.a * poolProgress);
        for (var index = 0; index < choices.Length; index++)
        {
            var choice = choices[index];
            var cell = new Rect((index % columns) * contentWidth / columns, index / columns * rowHeight, contentWidth / columns - 3, rowHeight - 3);
            // Cells outside the scrolled view are skipped.
            if (cell.yMax < tradePoolScroll.y || cell.y > tradePoolScroll.y + rect.height) continue;
            var selected = tradeSelected.Contains(choice.Value);
            // Ban and strike actions mark a selection with a red ×; other actions mark it with a
            // green ✓.
            var remove = choice.Action.Contains("ban", StringComparison.Ordinal) || choice.Action == "strike";
            var color = remove ? PanelTheme.UpdateRed : PanelTheme.CurrentGreen;
            var iconSize = Math.Max(18, Math.Min(cell.width - 10, visible ? Math.Min(90 * d, cell.height - 22 * d) : cell.height - 18 * d));
            var icon = new Rect(cell.x + (cell.width - iconSize) / 2, cell.y + (visible ? (cell.height - iconSize - 17 * d) / 2 : 3), iconSize, iconSize);
            DrawTradeImages(icon, choice.Value, choice.Kind);
            var name = TradeAssetName(choice.Value, choice.Kind);
            var oldAlignment = tradeSmallStyle!.alignment; var oldColor = tradeSmallStyle.normal.textColor;
            tradeSmallStyle.alignment = TextAnchor.MiddleCenter;
            if (selected) tradeSmallStyle.normal.textColor = color;
            DrawSingleLine(new(cell.x + 3, icon.yMax + 1, cell.width - 6, 16 * d), name, tradeSmallStyle);
            tradeSmallStyle.alignment = oldAlignment; tradeSmallStyle.normal.textColor = oldColor;
            if (selected)
            {
                PanelTheme.Fill(new(icon.x, icon.yMax, icon.width, 2), color);
                var oldText = label!.normal.textColor; label.normal.textColor = color;
                GUI.Label(new(cell.x + 2, cell.y, 14 * d, 16 * d), new GUIContent(remove ? "×" : "✓"), label);
                label.normal.textColor = oldText;
            }
            var oldEnabled = GUI.enabled; GUI.enabled = oldEnabled && !TradingCommandBusy && choice.Action.Length > 0;
            if (GUI.Button(cell, new GUIContent(""), linkHit))
            {
                tradeTyping = ""; typing = false;
                // Multi-pick toggles items up to the limit. Single-pick replaces the selection,
                // and clicking the selected item clears it.
                if (phase.Multi > 0) { if (!tradeSelected.Remove(choice.Value) && tradeSelected.Count < phase.Multi) tradeSelected.Add(choice.Value); }
                else { var wasSelected = tradeSelected.Contains(choice.Value); tradeSelected.Clear(); if (!wasSelected) tradeSelected.Add(choice.Value); }
            }
            GUI.enabled = oldEnabled;
            if (cell.Contains(Event.current.mousePosition)) tradeHover = name;
        }
        GUI.color = previous;
        GUI.EndScrollView(GUI.enabled);
    }
    /// <summary>
    /// Status text gets one line when the rect is under 18 px tall and two lines otherwise.
    /// </summary>
    void DrawTradeStatus(Rect rect, string text)
    {
        tradeStatusStyle ??= PanelTheme.Style(10);
        tradeStatusStyle.fontSize = Math.Max(7, Math.Min(label!.fontSize, (int)(rect.height * .4f)));
        var value = rect.height < 18 ? TextFit.SingleLine(text, rect.width,
            item => tradeStatusStyle.CalcSize(new(item)).x) : TextFit.TwoLines(text, rect.width,
            item => tradeStatusStyle.CalcSize(new(item)).x);
        GUI.Label(rect, new GUIContent(value), tradeStatusStyle);
    }
    void DrawTradeLog(Rect rect, JsonElement state, JsonElement room, float d)
    {
        PanelTheme.Box(rect, PanelTheme.Panel, PanelTheme.Border);
        var log = TradeJson.Items(TradeJson.Get(state, "log"));
        var rowHeight = 24 * d; var width = rect.width - 18;
        // When entries arrive and the view was at or within one row of the bottom, it scrolls to
        // the new end. Otherwise the user's scroll position is kept.
        if (log.Length != tradeLogCount)
        {
            if (tradeLogScroll.y >= Math.Max(0, tradeLogCount * rowHeight - rect.height - rowHeight))
                tradeLogScroll.y = Math.Max(0, log.Length * rowHeight - rect.height);
            tradeLogCount = log.Length;
        }
        tradeLogScroll = GUI.BeginScrollView(rect, tradeLogScroll, new(0, 0, width, Math.Max(rect.height, log.Length * rowHeight)),
            false, true, GUI.skin.horizontalScrollbar, scrollbar, GUI.skin.scrollView);
        var firstRow = Math.Max(0, (int)(tradeLogScroll.y / rowHeight)); var lastRow = Math.Min(log.Length, firstRow + (int)(rect.height / rowHeight) + 2);
        for (var index = firstRow; index < lastRow; index++)
        {
            var entry = log[index]; var player = TradeJson.Str(entry, "player"); var action = TradeJson.Str(entry, "action");
            var original = action == "skip_slot" ? T("trade_log_skip_slot") : (player == "player1" ? TradeJson.Str(room, "player1_name") : TradeJson.Str(room, "player2_name")) + ": " + T("trade_log_" + action);
            // The entry value's kind is inferred: "red" or "blue" is a colour, a single character
            // is a faction, anything else is a hero.
            if (TradeJson.Str(entry, "value").Length > 0) original += " · " + TradeAssetName(TradeJson.Str(entry, "value"), TradeJson.Str(entry, "value") is "red" or "blue" ? "color" : TradeJson.Str(entry, "value").Length == 1 ? "faction" : "hero");
            if (TradeJson.Str(entry, "heroId").Length > 0) original += " · " + TradeAssetName(TradeJson.Str(entry, "heroId"), "hero");
            // Entries with a numeric amount reserve a right column for it, up to 75×density px or
            // 30% of the width.
            var hasAmount = TradeJson.Get(entry, "amount").ValueKind == JsonValueKind.Number;
            var amountWidth = hasAmount ? Math.Min(75f * d, width * .3f) : 0;
            DrawSingleLine(new(4, index * rowHeight, width - amountWidth - 6, rowHeight), original, tradeSmallStyle!);
            if (hasAmount) TradeMoney(new(width - amountWidth, index * rowHeight, amountWidth, rowHeight), TradeJson.Num(entry, "amount"));
        }
        GUI.EndScrollView(GUI.enabled);
    }
}
