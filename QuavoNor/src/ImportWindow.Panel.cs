/*
 * Draws a slide-in sidebar where the user searches draft rooms by player name, reads a room's
 * players and bans, and imports a generated template into the game. It also covers sign-in,
 * avatar, update check and contact links, and hosts the trading tab. GUI handlers only start
 * background tasks and store them in nullable fields. Update, once per frame, picks up finished
 * tasks on the main thread, copies their results into fields and sets the field back to null, so a
 * non-null field means "in flight". OnGUI draws the panel and then, on top, the generation modal
 * that comes before every import.
 */
using BepInEx;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuavoNor.DraftBridge.Updates;
using UnityEngine;
using Screen = UnityEngine.Screen;
namespace QuavoNor.DraftBridge;
public sealed partial class ImportWindow : MonoBehaviour
{
    /// <summary>
    /// One client serves every request in the window: draft, update, trading, account and endpoint
    /// calls. Redirects are off and each call times out after 12 seconds. OnDestroy disposes it
    /// last, after the lifetime token is cancelled.
    /// </summary>
    readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(12)
    };
    PluginAccount? account;
    AccountProfile? profile;
    Task<AccountProfile?>? accountTask;
    Task? logoutTask;
    Task<byte[]>? avatarTask;
    Texture2D? avatar;
    CancellationTokenSource? loginCancellation;
    /// <summary>
    /// The login task writes the browser URL with Interlocked.Exchange from a worker thread. Update
    /// takes it the same way and opens it, so Application.OpenURL only runs on the main thread and
    /// each URL is consumed once.
    /// </summary>
    string? browserUrl;
    bool signingIn;
    DateTime lastAccountRefresh;
    bool visible;
    /// <summary>
    /// Static so that KeyboardCaptured and BlocksGameInput can be asked without a reference. Update
    /// sets it every frame and OnDestroy clears it only if it still points at this instance.
    /// </summary>
    static ImportWindow? current;
    readonly SidebarMotion motion = new();
    readonly SidebarPointerCapture pointerCapture = new();
    Vector2 descriptionScroll;
    GUIStyle? scrollbar, searchHeading, updateLabel, contactHeading, linkHit, accountHeading;
    readonly Dictionary<string, Texture2D> contactIcons = [];
    GUIStyle? tabHeading;
    bool startupHandled;
    DateTime nextMenuProbe;
    /// <summary>
    /// Default base id. The first Update replaces it with Plugin.LastBase. If the loaded catalog
    /// lacks the id, the first catalog entry takes its place.
    /// </summary>
    string baseId = "Jebus Cross.rmg.json";
    BaseTemplate[] bases = [];
    Task<BaseTemplate[]>? catalogRequest;
    bool baseListOpen;
    Vector2 baseScroll;
    /// <summary>
    /// Zero means "no settings preset". Any other value must match a SettingsChoice.Id once the
    /// settings catalog has loaded, or the Apply button stays disabled.
    /// </summary>
    int settingsId = 1;
    SettingsChoice[] settingsChoices = [];
    Task<SettingsChoice[]>? settingsRequest;
    bool settingsLoaded;
    bool settingsListOpen;
    /// <summary>
    /// Empty name tables until namesRequest completes. Until then DisplayName shows raw sids.
    /// </summary>
    GameDisplayNames names = new(1, [], []);
    Task<GameDisplayNames>? namesRequest;
    bool restoredPreferences;
    bool preferencesDirty;
    DateTime savePreferencesAfter;
    readonly ReplacementInput query = new();
    string status = "";
    SearchItem[] results = [];
    int selected = -1;
    Vector2 scroll;
    Task<SearchItem[]>? request;
    CancellationTokenSource? cancellation;
    Task<DownloadedTemplate>? importing;
    GUIStyle? label, button, field, heading;
    Texture2D? logo;
    bool logoAttempted;
    bool disposed;
    bool typing;
    /// <summary>
    /// Localised strings keyed first by language code, then by string key, read once from the
    /// embedded strings.json.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> Text = LoadText();
    static readonly ContactLink[] Contacts = LoadContacts();
    /// <summary>
    /// Cancelled and disposed in OnDestroy. Every background task gets this token, directly or
    /// through a linked source, so all of them stop with the window.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    Task<UpdateOffer?>? updateCheck;
    Task? updateDownload;
    UpdateOffer? updateOffer;
    string updateStatus = "update_latest";
    bool restartRequired;
    /// <summary>
    /// MinValue lets the first CheckUpdate pass the five-minute throttle at once.
    /// </summary>
    DateTime lastUpdateCheck = DateTime.MinValue;
    GUIStyle? generationTitleStyle, generationTextStyle, generationActionStyle;
    string? generationCode;
    string generationBase = "";
    int generationSettings;
    bool generationFromTrading;
    readonly HashSet<string> generationBans = new(StringComparer.Ordinal);
    GeneratorArtifact[] generationArtifacts = [];
    JsonElement generationRoom;
    string generationError = "";
    /// <summary>
    /// Loads room, assets and artifacts for the modal in parallel. UpdateGenerationModal consumes
    /// it, and CloseGenerationModal cancels it.
    /// </summary>
    Task<(JsonElement Room, JsonElement Assets, GeneratorArtifact[] Artifacts)>? generationLoad;
    CancellationTokenSource? generationCancellation;
    /// <summary>
    /// Room data for the import tab's summary, keyed by "roomCode:updatedAt" so a room that changed
    /// is fetched again. UpdateImportSummary keeps at most 16 entries.
    /// </summary>
    readonly Dictionary<string, JsonElement> importSummaries = [];
    /// <summary>
    /// Time of the last failed fetch per key. EnsureImportSummary waits 30 seconds before retrying
    /// that key.
    /// </summary>
    readonly Dictionary<string, DateTime> importSummaryErrors = [];
    Task<(string Key, string Code, JsonElement Room, JsonElement Assets)>? importSummaryTask;
    string importSummaryCode = "";
    string importSummaryKey = "";
    JsonElement importSummaryData;
    bool tradingTab;
    bool tradeOpened;
    bool tradePresetsOpen;
    string tradeCode = "";
    string tradeNick = "";
    string tradeKey = "";
    string tradeNotice = "";
    string tradePassword = "";
    JsonElement tradeData;
    JsonElement tradeAssets;
    JsonElement tradePresets;
    JsonElement tradeRooms;
    /// <summary>
    /// At most one trading request runs at a time. Its result is an Action that UpdateTrading
    /// invokes on the main thread, so all trading fields are written only there.
    /// </summary>
    Task<Action>? tradeWork;
    bool tradeWorkCommand;
    bool tradeNeedsResync;
    /// <summary>
    /// Holds at most one user command that arrived while a non-command task was running.
    /// UpdateTrading starts it as soon as that task finishes.
    /// </summary>
    Func<Task<Action>>? tradeQueued;
    string tradeStateSignature = "";
    DateTime tradeNextPoll;
    readonly HashSet<string> tradeSelected = [];
    string tradeSelectionScope = "";
    string tradeTyping = "";
    readonly Dictionary<string, ReplacementInput> tradeInputs = [];
    int tradePreset = -1;
    /// <summary>
    /// Maps a six-character room code to the seat token (a GUID string) that identifies this
    /// player's seat. It is persisted to the trading store file.
    /// </summary>
    readonly Dictionary<string, string> tradeSeats = new(StringComparer.Ordinal);
    readonly Dictionary<string, Texture2D> tradeImages = [];
    readonly Dictionary<string, Task<byte[]>> tradeImageTasks = [];
    readonly Dictionary<string, DateTime> tradeImageErrors = [];
    JsonElement tradeMine;
    DateTime tradeNextList;
    int tradeOwnerId;
    bool tradeNeedsConsent;
    Vector2 tradeMineScroll, tradeRecentScroll, tradePresetScroll;
    JsonElement tradeContextRoom;
    Vector2 tradeContextPoint;
    GUIStyle? tradeLinkStyle;
    GUIStyle? tradeCaptionStyle;
    GUIStyle? tradeRoomStatusStyle;
    /// <summary>
    /// Time each cached image finished loading. DrawCachedTradeImage uses it to fade the image in
    /// over 0.18 s.
    /// </summary>
    readonly Dictionary<string, double> tradeImageAppeared = [];
    /// <summary>
    /// Animation state per money label: start value, target value and start time, read by
    /// TradeAnimated.
    /// </summary>
    readonly Dictionary<string, (double From, double To, double Started)> tradeMoney = [];
    Vector2 tradePoolScroll;
    Vector2 tradeLogScroll;
    string tradePoolSignature = "";
    string tradeBidScope = "";
    string tradeHover = "";
    string tradeRenderedCode = "";
    double tradePoolChanged;
    int tradeIncrement;
    int tradeLogCount;
    GUIStyle? tradeSmallStyle;
    GUIStyle? tradeStatusStyle;
    public ImportWindow(IntPtr pointer) : base(pointer) { }
    /// <summary>
    /// Monotonic seconds from Stopwatch. It drives slide motion, fades and money tweens, so none of
    /// them react to changes of the wall clock.
    /// </summary>
    static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    /// <summary>
    /// True whenever the generation modal is open and visible. Otherwise true only while a text
    /// field has focus.
    /// </summary>
    internal static bool KeyboardCaptured
    {
        get
        {
            var instance = current;
            if (instance is not null && !instance.disposed && instance.visible && instance.generationCode is not null) return true;
            if (instance is null || instance.disposed || !instance.visible || !instance.typing) return false;
            // A mouse press outside the sidebar ends typing as a side effect of reading this
            // property. Screen.height minus y turns Input's bottom-up y into the top-down y that
            // SidebarBounds uses.
            var mouse = Input.mousePosition; if ((Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) && !SidebarBounds.At(Screen.width, Screen.height, instance.motion.Value(Now)).Contains(mouse.x, Screen.height - mouse.y)) { instance.typing = false; instance.tradeTyping = ""; }
            return instance.typing;
        }
    }
    /// <summary>
    /// The pointer counts as over the panel only while the slide offset is above 0.001 and the
    /// mouse is inside the sidebar. pointerCapture combines that with the button state and frame
    /// count, and keyboard capture also blocks game input.
    /// </summary>
    internal static bool BlocksGameInput()
    {
        var instance = current;
        if (instance is null || instance.disposed) return false;
        var mouse = Input.mousePosition;
        var pointer = instance.motion.Value(Now) > 0.001 && SidebarBounds.At(Screen.width, Screen.height, instance.motion.Value(Now)).Contains(mouse.x, Screen.height - mouse.y);
        var pressed = Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2);
        return instance.pointerCapture.Blocks(pointer, pressed, Time.frameCount) || KeyboardCaptured;
    }
    /// <summary>
    /// Closes the modal first so its load is cancelled, and drops focus and dropdowns. It then
    /// starts the slide-out and saves preferences at once rather than waiting for the 500 ms
    /// debounce.
    /// </summary>
    void ClosePanel()
    {
        CloseGenerationModal();
        tradeTyping = "";
        visible = false;
        typing = false;
        baseListOpen = settingsListOpen = false;
        motion.SetOpen(false, Now);
        SavePreferences();
    }
    /// <summary>
    /// Per-frame driver. Each pending task below follows the same steps: check IsCompleted, read it
    /// with GetAwaiter().GetResult() so the original exception is rethrown rather than an
    /// AggregateException, update status, then null the field so it can be started again.
    /// </summary>
    public void Update()
    {
        if (disposed) return;
        current = this;
        PluginEndpoint.Start(http, lifetime.Token);
        CheckUpdate();
        UpdateTrading();
        UpdateGenerationModal();
        UpdateImportSummary();
        // Created on the first frame. OpenPanel and the account buttons dereference account with
        // "!", and they can only run after this line.
        account ??= new PluginAccount(http, new WindowsAccountStore());
        // The URL is dropped, not opened, if the login was cancelled or has already finished.
        var opened = Interlocked.Exchange(ref browserUrl, null);
        if (opened is not null && signingIn && loginCancellation?.IsCancellationRequested == false) Application.OpenURL(opened);
        if (accountTask?.IsCompleted == true)
        {
            try
            {
                profile = accountTask.GetAwaiter().GetResult();
                if (profile is not null)
                {
                    if (signingIn) status = T("account_signed_in");
                    // An empty search box is filled with the game nickname, or the account name
                    // when the nickname is blank, and marked for saving.
                    if (string.IsNullOrWhiteSpace(query.Value)) { query.Replace(string.IsNullOrWhiteSpace(profile.GameNickname) ? profile.Name : profile.GameNickname); RememberPreferences(); }
                    var avatarUrl = profile.AvatarImageUrl ?? profile.AvatarUrl; var token = lifetime.Token;
                    avatarTask = Task.Run(() => account.Avatar(avatarUrl, token), token);
                }
                else ClearAvatar();
            }
            catch (OperationCanceledException) { if (signingIn) status = T("account_cancelled"); }
            catch { status = T("account_failed"); }
            // Runs after success, cancellation and failure alike, so the login button returns to
            // its normal state and the linked source is disposed.
            accountTask = null; signingIn = false; loginCancellation?.Dispose(); loginCancellation = null;
        }
        if (logoutTask?.IsCompleted == true)
        {
            try { logoutTask.GetAwaiter().GetResult(); status = T("account_signed_out"); }
            catch { status = T("account_logout_failed"); }
            // The profile and avatar are cleared even when logout throws.
            profile = null; ClearAvatar(); logoutTask = null;
        }
        if (avatarTask?.IsCompleted == true)
        {
            try
            {
                // The old avatar is destroyed before the new bytes are checked. The new texture is
                // built only if a profile is still signed in and AvatarImage.Safe accepts the
                // bytes; otherwise no avatar is shown.
                var bytes = avatarTask.GetAwaiter().GetResult(); ClearAvatar();
                if (profile is not null && bytes is not null && AvatarImage.Safe(bytes))
                {
                    // A 2×2 placeholder that LoadImage resizes to the decoded image. The last
                    // argument makes the texture non-readable after upload.
                    var image = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    image.filterMode = FilterMode.Bilinear;
                    if (ImageConversion.LoadImage(image, bytes, true)) avatar = image;
                    else Destroy(image);
                }
            }
            catch (Exception exception) { Plugin.Instance.Log.LogWarning("Avatar loading failed: " + exception.GetType().Name); }
            avatarTask = null;
        }
        // Saved preferences are restored on the first frame. SavePreferences checks
        // restoredPreferences, so nothing can overwrite the saved values before they have been
        // read back.
        if (!restoredPreferences)
        {
            query.Replace(Plugin.LastQuery);
            settingsId = Plugin.LastSettingsPreset; baseId = Plugin.LastBase;
            restoredPreferences = true;
        }
        // Debounced save: it runs once 500 ms have passed since the last RememberPreferences call.
        if (preferencesDirty && DateTime.UtcNow >= savePreferencesAfter) SavePreferences();
        // F8 toggles the panel. It also marks startup as handled, so the automatic open below can
        // no longer fire.
        if (Input.GetKeyDown(KeyCode.F8)) { startupHandled = true; if (visible) ClosePanel(); else OpenPanel(); }
        // Automatic opening at startup asks Plugin.Game.MainMenuReady at most every 250 ms and
        // stops after the first positive answer.
        if (!startupHandled && Plugin.ShowAtStartup && Plugin.Game is not null && DateTime.UtcNow >= nextMenuProbe)
        {
            nextMenuProbe = DateTime.UtcNow.AddMilliseconds(250);
            if (Plugin.Game.MainMenuReady()) { startupHandled = true; OpenPanel(); }
        }
        if (catalogRequest?.IsCompleted == true)
        {
            try
            {
                bases = catalogRequest.GetAwaiter().GetResult();
                // When the remembered base is not in the catalog, the first entry replaces it and
                // is persisted. An empty catalog leaves baseId unchanged, and since no base then
                // matches, Apply stays disabled.
                if (!bases.Any(b => b.Id == baseId) && bases.Length > 0) { baseId = bases[0].Id; Plugin.SetBase(baseId); }
            }
            catch (Exception exception) { status = T("catalog_error"); Plugin.Instance.Log.LogWarning("Template catalog: " + exception.GetType().Name); }
            catalogRequest = null;
        }
        if (settingsRequest?.IsCompleted == true)
        {
            try
            {
                settingsChoices = settingsRequest.GetAwaiter().GetResult();
                settingsLoaded = true;
                // A remembered preset that the server no longer offers falls back to 0 and is
                // saved. settingsLoaded is set only on success, so after a failed load any
                // non-zero preset keeps import disabled.
                if (settingsId != 0 && !settingsChoices.Any(p => p.Id == settingsId))
                {
                    settingsId = 0;
                    RememberPreferences();
                    status = T("preset_missing");
                }
            }
            catch (Exception exception) { status = T("settings_catalog_error"); Plugin.Instance.Log.LogWarning("Settings catalog: " + exception.GetType().Name); }
            settingsRequest = null;
        }
        if (namesRequest?.IsCompleted == true)
        {
            try { names = namesRequest.GetAwaiter().GetResult(); }
            catch (Exception exception) { Plugin.Instance.Log.LogWarning("Names catalog: " + exception.GetType().Name); }
            namesRequest = null;
        }
        if (updateCheck?.IsCompleted == true)
        {
            try
            {
                updateOffer = updateCheck.GetAwaiter().GetResult();
                updateStatus = updateOffer is null ? "update_latest" : "update_available";
                // The update is downloaded only when the updater patcher is installed. Without it
                // the panel shows update_bootstrap_missing and keeps the offer.
                if (updateOffer is not null && BootstrapPresent)
                {
                    var offer = updateOffer; var token = lifetime.Token;
                    updateDownload = Task.Run(() => new UpdateClient(http).Stage(offer, Paths.BepInExRootPath, token), token);
                }
            }
            catch { updateStatus = "update_check_failed"; }
            updateCheck = null;
        }
        if (updateDownload?.IsCompleted == true)
        {
            // restartRequired makes CheckUpdate return early from then on.
            try { updateDownload.GetAwaiter().GetResult(); restartRequired = true; updateStatus = "update_restart"; }
            catch (Exception exception) { updateStatus = "update_failed"; Plugin.Instance.Log.LogWarning("Update download failed: " + exception.GetBaseException().Message); }
            updateDownload = null;
        }
        if (request?.IsCompleted == true)
        {
            try
            {
                // Results are reordered by SearchResults.LatestFirst and the first row is
                // preselected, or -1 when the list is empty.
                results = SearchResults.LatestFirst(request.GetAwaiter().GetResult()); selected = results.Length > 0 ? 0 : -1;
                status = results.Length == 0 ? T("no_results") : T("found", results.Length);
            }
            catch (OperationCanceledException) { status = T("idle"); }
            catch (Exception exception) { status = Error(exception); }
            // Search and import share one cancellation source. The search button is disabled while
            // either is busy and Apply is disabled while either runs, so both are never in flight
            // together.
            request = null; cancellation?.Dispose(); cancellation = null;
        }
        if (importing?.IsCompleted == true)
        {
            try
            {
                var template = importing.GetAwaiter().GetResult();
                // Without a supported game build this throws "unsupported_game_build", which Error
                // maps to the "disabled" text.
                if (Plugin.Game is null) throw new InvalidOperationException("unsupported_game_build");
                var feedback = Plugin.Game.Import(template);
                var settings = TournamentSettings.FromTemplate(template.Json);
                status = T("success", TemplateDocument.ReadInfo(template.Json).Name);
                if (feedback.LobbyUpdated) status += "\n" + T("current_updated");
                if (feedback.Warning is not null) status += "\n" + T("current_update_failed");
                // A null result means the template carried no tournament settings. A settings
                // object with empty game and timer sections adds its own note.
                if (settings is not null && settings.Game.Count == 0 && settings.Timers.Count == 0) status += "\n" + T("settings_empty");
            }
            catch (OperationCanceledException) { status = T("idle"); }
            catch (Exception exception) { status = Error(exception); Plugin.Instance.Log.LogWarning("Import failed: " + exception.GetBaseException().Message); }
            importing = null; cancellation?.Dispose(); cancellation = null;
        }
    }
    /// <summary>
    /// While the modal is open, the panel is drawn with GUI.enabled off and the modal is drawn
    /// afterwards so it paints on top. The finally block restores GUI.enabled even if drawing
    /// throws.
    /// </summary>
    public void OnGUI()
    {
        if (disposed) return;
        var enabled = GUI.enabled;
        var modal = generationCode is not null && visible;
        var panel = Event.current; var panelInput = panel.type is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag or EventType.KeyDown or EventType.KeyUp or EventType.ScrollWheel;
        using (PanelTheme.UseFont("Regular"))
        {
            try { GUI.enabled = enabled && !modal; DrawPanelContent(); }
            finally { GUI.enabled = enabled; }
            if (generationCode is not null) DrawGenerationModal();
            // Any input event the modal left unused is consumed, so nothing under the sidebar
            // reacts while the modal is open.
            if (modal && panelInput && panel.type != EventType.Used) panel.Use();
        }
    }
    /// <summary>
    /// Still draws while sliding out (visible false, offset above 0.001) so the panel animates
    /// away, but the controls are disabled. Every rect comes from ImporterPanelLayout and is
    /// shifted by the sidebar's x through the local Rect function.
    /// </summary>
    void DrawPanelContent()
    {
        if (disposed) return;
        var offset = motion.Value(Now);
        if (!visible && offset < 0.001) return;
        using var regular = PanelTheme.UseFont("Regular"); Plugin.RefreshLanguage();
        var sidebar = SidebarBounds.At(Screen.width, Screen.height, offset); var x = (float)sidebar.X; var width = (float)sidebar.Width; var height = (float)sidebar.Height;
        Rect Rect(PanelRect panelRect) => new(x + (float)panelRect.X, (float)panelRect.Y, (float)panelRect.Width, (float)panelRect.Height);
        var layout = new ImporterPanelLayout(width, height, Math.Max(12, GUI.skin.verticalScrollbar.fixedWidth));
        var density = (float)layout.Density; var scrollSpace = (float)layout.ScrollbarSpace;
        // Base font size: width/38 clamped to 12–17, scaled by density, at least 9. Example: width
        // 532 gives 14; with density 0.8 that becomes (int)11.2 = 11.
        var text = Math.Max(9, (int)(Math.Clamp(width / 38f, 12f, 17f) * density));
        // Styles are created once, and their sizes are reassigned every frame because width and
        // density change with the slide and the screen.
        label ??= PanelTheme.Style(15); button ??= PanelTheme.Style(14, false, true);
        field ??= PanelTheme.Style(15, false, false); heading ??= PanelTheme.Style(18, true);
        searchHeading ??= PanelTheme.Style(12, true); updateLabel ??= PanelTheme.Style(15);
        contactHeading ??= PanelTheme.Style(18, true); linkHit ??= new GUIStyle();
        accountHeading ??= PanelTheme.Style(18, true); tabHeading ??= PanelTheme.Style(18, true);
        scrollbar ??= GUI.skin.verticalScrollbar;
        // The title font is text+2, capped at 80% of the title row height and at least 7.
        label.fontSize = button.fontSize = text; field.fontSize = text + 1; heading.fontSize = Math.Max(7, Math.Min(text + 2, (int)(layout.Title.Height * 0.8)));
        searchHeading.fontSize = Math.Max(7, Math.Min(text - 2, (int)(layout.SearchCaption.Height * 0.8)));
        updateLabel.fontSize = text; contactHeading.fontSize = text + 2; accountHeading.fontSize = Math.Min(text + 4, Math.Max(7, (int)(layout.Account.Height * 0.55)));
        tabHeading!.fontSize = Math.Min(text + 3, Math.Max(7, (int)(layout.Tab.Height * 0.65)));
        var wasEnabled = GUI.enabled; GUI.enabled = wasEnabled && visible;
        PanelTheme.Box(new Rect(x, 0, width, height), PanelTheme.Background, PanelTheme.Border);
        PanelTheme.Fill(new Rect(x, 0, 3, height), PanelTheme.Gold);
        DrawLogo(Rect(layout.Logo)); DrawLabel(Rect(layout.Title), T("title", "0.5.8"), heading);
        if (Click(new(x + width - 78, 8 * density, 30, 26 * density), Plugin.Language == "ru" ? "EN" : "RU", button))
            Plugin.SetLanguage(Plugin.Language == "ru" ? "en" : "ru");
        if (Click(new(x + width - 42, 8 * density, 30, 26 * density), "×", button)) ClosePanel();
        // Label priority: a running download, then an offer without the updater patcher, then the
        // stored updateStatus key.
        var updateKey = updateDownload is not null ? "update_downloading" : updateOffer is not null && !BootstrapPresent ? "update_bootstrap_missing" : updateStatus;
        // Red when a restart is pending or an offer exists, green when up to date, muted for
        // failures.
        var updateRect = Rect(layout.Update); updateLabel.normal.textColor = restartRequired || updateOffer is not null ? PanelTheme.UpdateRed : updateStatus == "update_latest" ? PanelTheme.CurrentGreen : PanelTheme.Muted;
        DrawSingleLine(updateRect, T(updateKey, updateOffer?.Release.Version ?? ""), updateLabel);
        GUI.enabled = wasEnabled && visible;
        var startupRect = Rect(layout.Startup);
        var startupMark = Plugin.ShowAtStartup ? "☑ " : "☐ "; var startupMessage = T("show_startup");
        if (Click(startupRect, startupMark + WrapText(startupMessage, (float)layout.Startup.Width - 28, text), label))
        {
            Plugin.SetShowAtStartup(!Plugin.ShowAtStartup);
            status = T("startup_saved");
        }
        var accountRect = Rect(layout.Account);
        if (profile is not null)
        {
            var avatarSize = accountRect.height - 4;
            if (avatar is not null) GUI.DrawTexture(new Rect(accountRect.x, accountRect.y + 2, avatarSize, avatarSize), avatar, ScaleMode.ScaleToFit);
            else DrawLabel(new Rect(accountRect.x + 8, accountRect.y + 6, avatarSize, avatarSize), profile.Name.Length > 0 ? profile.Name[..1] : "?", heading);
            var nameWidth = accountRect.width - avatarSize - 100;
            // The visible name length is estimated as width / (font size × 0.65) characters, at
            // least 4, and the rest is cut by Short.
            DrawLabel(new Rect(accountRect.x + avatarSize + 10, accountRect.y + 8 * density, nameWidth, accountRect.height - 8 * density), Short(profile.Name, Math.Max(4, (int)(nameWidth / (accountHeading.fontSize * 0.65f)))), accountHeading);
            // Logout stays disabled while a restore or logout is pending, so only one account task
            // runs.
            GUI.enabled = wasEnabled && visible && accountTask is null && logoutTask is null;
            if (Click(new(accountRect.xMax - 82, accountRect.y + 4 * density, 82, 32 * density), T("account_logout"), button))
            {
                avatarTask = null;
                var token = lifetime.Token; logoutTask = Task.Run(() => account!.Logout(token), token);
            }
        }
        else
        {
            // While signing in the same button cancels, so it stays enabled even though
            // accountTask is set.
            GUI.enabled = wasEnabled && visible && (accountTask is null || signingIn) && logoutTask is null;
            if (Click(new(accountRect.x, accountRect.y + 4 * density, accountRect.width, 36 * density), T(signingIn ? "account_cancel_login" : accountTask is null ? "account_login" : "account_restoring"), button))
            {
                if (signingIn) loginCancellation?.Cancel();
                else
                {
                    // Linked to the lifetime token, so destroying the window also cancels an open
                    // browser login.
                    signingIn = true; loginCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    var token = loginCancellation.Token; var language = Plugin.Language;
                    accountTask = Task.Run(async () => await account!.Login(language, value => Interlocked.Exchange(ref browserUrl, value), token), token);
                    status = T("account_browser");
                }
            }
        }
        GUI.enabled = wasEnabled && visible;
        var tabs = Rect(layout.Tab);
        // The tabs split the width 58/42. Switching tabs drops keyboard focus in both tabs.
        if (DrawToolTab(new(tabs.x, tabs.y, tabs.width * .58f, tabs.height), T("import_tab"), !tradingTab)) { tradingTab = false; tradeTyping = ""; typing = false; }
        if (DrawToolTab(new(tabs.x + tabs.width * .58f, tabs.y, tabs.width * .42f, tabs.height), T("trade_tab"), tradingTab)) { tradingTab = true; tradeTyping = ""; typing = false; baseListOpen = settingsListOpen = false; OpenTrading(); }
        // The trading tab replaces everything between the tabs and the contact links, and returns
        // before any import-tab control is drawn.
        if (tradingTab)
        {
            var tradeArea = new Rect(x + 12, tabs.yMax + 6, width - 24, (float)layout.Advertisement.Y - tabs.yMax - 12);
            DrawTrading(tradeArea);
            GUI.enabled = wasEnabled && visible;
            DrawContacts(layout, x, contactHeading, label);
            GUI.enabled = wasEnabled;
            return;
        }
        DrawLabel(Rect(layout.BaseCaption), T("base_template"), label); DrawLabel(Rect(layout.SettingsCaption), T("settings_selector"), label);
        GUI.enabled = wasEnabled && visible && importing is null;
        var baseRect = Rect(layout.BaseButton);
        var baseName = WrapText((bases.FirstOrDefault(b => b.Id == baseId)?.Name ?? "…") + " ▾", (float)layout.BaseButton.Width - 14, text);
        if (Click(baseRect, baseName, button)) { baseListOpen = !baseListOpen; settingsListOpen = false; baseScroll = default; }
        var settingsRect = Rect(layout.SettingsButton);
        if (Click(settingsRect, WrapText(SettingsName(settingsId) + " ▾", (float)layout.SettingsButton.Width - 14, text), button)) { settingsListOpen = !settingsListOpen; baseListOpen = false; baseScroll = default; }
        var dropdownOpen = baseListOpen || settingsListOpen; var busy = request is not null || importing is not null;
        // The settings list has one extra row at index 0 for "no settings". The base list has
        // exactly one row per base.
        var listCount = baseListOpen ? bases.Length : settingsChoices.Length + 1; var dropdown = Rect(layout.Dropdown(settingsListOpen, listCount));
        var e = Event.current; var mouse = e.mousePosition;
        // Dropdown clicks are handled before the controls underneath are drawn, because the list
        // itself is painted last. A click on an option selects it; a click outside the list and
        // outside both selector buttons closes it. In both cases the event is consumed so nothing
        // below also reacts.
        if (dropdownOpen && e.type == EventType.MouseDown && e.button == 0)
        {
            if (dropdown.Contains(mouse))
            {
                // Row index = (mouse y − list top + scroll − 2 px padding) / (36 × density).
                // Example: density 1, no scroll, mouse 80 px below the list top gives (80−2)/36 =
                // 2, the third row. Clicks over the scrollbar strip are ignored.
                var option = (int)((mouse.y - dropdown.y + baseScroll.y - 2) / (36 * density));
                if (mouse.x < dropdown.xMax - scrollSpace && option >= 0 && option < listCount)
                {
                    if (baseListOpen) { baseId = bases[option].Id; Plugin.SetBase(baseId); status = T("selected_base", bases[option].Name); }
                    else { settingsId = option == 0 ? 0 : settingsChoices[option - 1].Id; RememberPreferences(); status = T("selected_settings", SettingsName(settingsId)); }
                    settingsListOpen = baseListOpen = false; e.Use();
                }
            }
            else if (!Rect(layout.BaseButton).Contains(mouse) && !Rect(layout.SettingsButton).Contains(mouse))
            { settingsListOpen = baseListOpen = false; e.Use(); }
        }
        // The search field and button are disabled while a search or import runs or a dropdown is
        // open.
        GUI.enabled = wasEnabled && visible && !busy && !dropdownOpen;
        DrawLabel(Rect(layout.SearchCaption), T("search_section"), searchHeading);
        var searchBox = Rect(layout.SearchField);
        // Clicking the field starts typing and selects all, so the next typed key replaces the
        // text. The " |" caret is shown only when nothing is selected.
        if (Click(searchBox, query.Value.Length == 0 ? T("hint") : query.Value + (typing && !query.Selected ? " |" : ""), field)) { typing = true; query.SelectAll(); }
        if (typing && query.Selected && query.Value.Length > 0)
        {
            PanelTheme.Fill(new(searchBox.x + 3, searchBox.y + 3, searchBox.width - 6, searchBox.height - 6), new Color(0.18f, 0.25f, 0.3f));
            DrawLabel(new(searchBox.x + 7, searchBox.y + 4, searchBox.width - 14, searchBox.height - 4), query.Value, field);
        }
        ReadKeyboard(busy || dropdownOpen || !visible || generationCode is not null);
        var searchButton = Rect(layout.SearchButton);
        if (Click(searchButton, "", button) && Plugin.Game is not null) BeginSearch();
        PanelTheme.Magnifier(searchButton, GUI.enabled ? PanelTheme.Gold : PanelTheme.Muted);
        GUI.enabled = wasEnabled && visible && !dropdownOpen;
        var header = Rect(layout.TableHeader); var columns = layout.Columns; var roomWidth = (float)columns.RoomIdWidth; var dateWidth = (float)columns.DateWidth; var splitRoom = roomWidth + dateWidth; var tableWidth = (float)layout.TableContentWidth;
        PanelTheme.Box(header, PanelTheme.Panel, PanelTheme.Border);
        DrawLabel(new(header.x + 5, header.y + 3, roomWidth - 8, header.height - 3), T("room_id"), label);
        DrawLabel(new(header.x + roomWidth + 4, header.y + 3, dateWidth - 8, header.height - 3), T("room_date"), label);
        DrawLabel(new(header.x + splitRoom + 4, header.y + 3, tableWidth - splitRoom - 8, header.height - 3), T("room_name"), label);
        PanelTheme.Fill(new(header.x + roomWidth, header.y, 1, header.height), PanelTheme.Border);
        PanelTheme.Fill(new(header.x + splitRoom, header.y, 1, header.height), PanelTheme.Border);
        var rows = Rect(layout.Results); var rowHeight = (float)layout.RowHeight;
        scroll = GUI.BeginScrollView(rows, scroll, new(0, 0, tableWidth, Math.Max(rows.height, results.Length * rowHeight)),
            false, true, GUI.skin.horizontalScrollbar, scrollbar, GUI.skin.scrollView);
        // Only rows in view plus two are drawn. Example: row height 30, scroll 95, view 200 gives
        // rows 3 up to min(count, 3+6+2) = 11.
        var firstRow = Math.Max(0, (int)(scroll.y / rowHeight)); var lastRow = Math.Min(results.Length, firstRow + (int)(rows.height / rowHeight) + 2);
        for (var index = firstRow; index < lastRow; index++)
        {
            var item = results[index];
            var date = DateTimeOffset.TryParse(item.UpdatedAt, out var parsed) ? parsed.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) : "";
            if (Click(new(0, index * rowHeight, tableWidth, rowHeight - 3), (index == selected ? "✓ " : ""), button)) { selected = index; descriptionScroll = default; status = T("selected_room", item.RoomCode); }
            DrawSingleLine(new(5, index * rowHeight + 3 * density, roomWidth - 8, rowHeight - 4 * density), item.RoomCode, label);
            DrawSingleLine(new(roomWidth + 4, index * rowHeight + 3 * density, dateWidth - 8, rowHeight - 4 * density), date, label);
            DrawSingleLine(new(splitRoom + 4, index * rowHeight + 3 * density, tableWidth - splitRoom - 8, rowHeight - 4 * density), item.Player1 + " vs " + item.Player2, label);
            PanelTheme.Fill(new(roomWidth, index * rowHeight, 1, rowHeight - 3), PanelTheme.Border);
            PanelTheme.Fill(new(splitRoom, index * rowHeight, 1, rowHeight - 3), PanelTheme.Border);
        }
        // The wheel is not handled while a dropdown or the modal is open, so it cannot scroll the
        // table underneath them.
        GUI.EndScrollView(!dropdownOpen && generationCode is null);
        var selectedResult = selected >= 0 && selected < results.Length ? results[selected] : null;
        var description = Description(selectedResult); var descriptionRect = Rect(layout.Description); var descriptionWidth = descriptionRect.width - scrollSpace;
        EnsureImportSummary(selectedResult);
        // Space for the participants summary is reserved only when the selected result has a
        // draft. Otherwise the description text starts at the top.
        var summaryHeight = selectedResult?.Draft is null ? 0 : 82 * density + 8;
        var summaryHeightText = TextHeight(description, descriptionWidth - 12, text) + 12;
        PanelTheme.Box(descriptionRect, PanelTheme.Panel, PanelTheme.Border);
        descriptionScroll = GUI.BeginScrollView(descriptionRect, descriptionScroll, new(0, 0, descriptionWidth, Math.Max(descriptionRect.height, summaryHeight + summaryHeightText)),
            false, true, GUI.skin.horizontalScrollbar, scrollbar, GUI.skin.scrollView);
        if (summaryHeight > 0)
        {
            var summaryRect = new Rect(3, 3, descriptionWidth - 6, 82 * density);
            if (importSummaryCode == selectedResult!.RoomCode && importSummaryData.ValueKind == JsonValueKind.Object)
                DrawParticipantsSummary(summaryRect, density, TradingParticipants.Build(importSummaryData, tradeAssets), [false, false], "import:" + selectedResult.RoomCode + ":");
            else DrawSingleLine(summaryRect, T(importSummaryErrors.ContainsKey(importSummaryKey) ? "trade_error" : "loading"), label);
        }
        DrawLabel(new(6, 6 + summaryHeight, descriptionWidth - 12, summaryHeightText), description, label);
        GUI.EndScrollView(!dropdownOpen && generationCode is null);
        var apply = Rect(layout.Apply);
        // Apply requires a draft, a supported game, a known base, and either no preset or a loaded
        // preset that is in the list. DrawApplyRoomButton adds its own checks on top of this.
        if (wasEnabled && visible && !busy && !dropdownOpen) GUI.enabled = selectedResult?.Draft is not null && Plugin.Game is not null && bases.Any(b => b.Id == baseId) && (settingsId == 0 || settingsLoaded && settingsChoices.Any(p => p.Id == settingsId));
        else GUI.enabled = false;
        DrawApplyRoomButton(apply, selectedResult?.RoomCode);
        GUI.enabled = wasEnabled && visible && !dropdownOpen;
        var statusRect = Rect(layout.Status); var shownStatus = Plugin.Game is null ? T("disabled") : status;
        // While busy, a "×" at the right of the status line cancels the running search or import,
        // and the status text narrows to make room.
        if (busy)
        {
            var stop = new Rect(statusRect.xMax - 26 * density, statusRect.y + 3 * density, 22 * density, statusRect.height - 6 * density);
            if (GUI.Button(stop, new GUIContent(""), linkHit)) cancellation?.Cancel();
            GUI.Label(stop, new GUIContent("×"), label);
            statusRect.width -= 28 * density;
        }
        var statusText = new Rect(statusRect.x + 5, statusRect.y + 2 * density, statusRect.width - 10, statusRect.height - 4 * density);
        GUI.Label(statusText, new GUIContent(FitTwo(shownStatus, statusText.width, label)), label);
        GUI.enabled = wasEnabled && visible;
        DrawContacts(layout, x, contactHeading, label);
        GUI.enabled = wasEnabled && visible;
        // Drawn last so the open list paints over the table and description. Clicks on it were
        // already handled above.
        if (dropdownOpen)
        {
            var settingsDropdown = settingsListOpen; var count = settingsDropdown ? settingsChoices.Length + 1 : bases.Length; var listRect = Rect(layout.Dropdown(settingsDropdown, count));
            PanelTheme.Box(listRect, PanelTheme.Panel, PanelTheme.Gold);
            var listWidth = listRect.width - scrollSpace;
            baseScroll = GUI.BeginScrollView(listRect, baseScroll, new(0, 0, listWidth, Math.Max(listRect.height, count * 36 * density + 4)),
                false, true, GUI.skin.horizontalScrollbar, scrollbar, GUI.skin.scrollView);
            for (var option = 0; option < count; option++)
            {
                var optionId = settingsDropdown ? option == 0 ? 0 : settingsChoices[option - 1].Id : 0;
                var selected = settingsDropdown ? optionId == settingsId : bases[option].Id == baseId;
                var optionText = settingsDropdown ? SettingsName(optionId) : bases[option].Name;
                PanelTheme.Fill(new(1, option * 36 * density + 2, listWidth - 2, 34 * density), selected ? PanelTheme.Rgb(0x2C2418) : PanelTheme.Panel);
                DrawLabel(new(6, option * 36 * density + 4, listWidth - 12, 32 * density), Short(optionText, Math.Max(4, (int)((listWidth - 12) / (text * .6)))), label);
            }
            GUI.EndScrollView(true);
        }
        GUI.enabled = wasEnabled;
        // Pointer events inside the sidebar are consumed after drawing, so the game's own GUI
        // under the panel does not receive them. While the modal is open, OnGUI consumes events
        // instead.
        var pointer = generationCode is null && sidebar.Contains(mouse.x, mouse.y) &&
                      e.type is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag or EventType.ScrollWheel;
        if (pointer) e.Use();
    }
    static string FitTwo(string value, float width, GUIStyle style) => TextFit.TwoLines(value, width, text => style.CalcSize(new GUIContent(text)).x);
    static void DrawSingleLine(Rect rect, string text, GUIStyle style)
        => GUI.Label(rect, new GUIContent(TextFit.SingleLine(text, rect.width, value => style.CalcSize(new GUIContent(value)).x)), style);
    /// <summary>
    /// Each contact is one invisible button that opens its URL, with an icon and two single-line
    /// texts. Icons come from embedded resources and are cached, including a null after a failed
    /// load, so a failure is not retried every frame. The shared styles' alignments are restored
    /// after use.
    /// </summary>
    void DrawContacts(ImporterPanelLayout layout, float x, GUIStyle title, GUIStyle subtitle)
    {
        var density = (float)layout.Density;
        for (var index = 0; index < Contacts.Length; index++)
        {
            var contact = Contacts[index];
            var contactRect = layout.Contact(index);
            var rect = new Rect(x + (float)contactRect.X, (float)contactRect.Y, (float)contactRect.Width, (float)contactRect.Height);
            if (GUI.Button(rect, new GUIContent(""), linkHit)) Application.OpenURL(contact.Url);
            if (!contactIcons.TryGetValue(contact.Id, out var image))
            {
                try { image = LoadTexture("social-" + contact.Id + ".png"); }
                catch (Exception exception) { Plugin.Instance.Log.LogWarning("Contact icon: " + exception.GetType().Name); }
                contactIcons[contact.Id] = image;
            }
            // The icon is at most 44×density or 24% of the row width. The 54×density
            // title-plus-subtitle block is centred vertically.
            var iconSize = Math.Min(44 * density, rect.width * .24f); var top = rect.y + (rect.height - 54 * density) / 2;
            if (image is not null) GUI.DrawTexture(new Rect(rect.x, rect.y + (rect.height - iconSize) / 2, iconSize, iconSize), image, ScaleMode.ScaleToFit);
            var textX = rect.x + iconSize + 10 * density; var textWidth = rect.xMax - textX;
            var oldAlignment = title.alignment; title.alignment = TextAnchor.MiddleLeft;
            using (PanelTheme.UseFont("Bold")) DrawSingleLine(new(textX, top, textWidth, 26 * density), T("contact_" + contact.Id), title);
            title.alignment = oldAlignment;
            var oldSubtitleAlignment = subtitle.alignment; subtitle.alignment = TextAnchor.MiddleLeft;
            DrawSingleLine(new(textX, top + 28 * density, textWidth, 26 * density), contact.Subtitle, subtitle);
            subtitle.alignment = oldSubtitleAlignment;
        }
    }
    /// <summary>
    /// Throws when the resource is missing or cannot be decoded, destroying the texture in the
    /// second case.
    /// </summary>
    static Texture2D LoadTexture(string resource)
    {
        using var resourceStream = typeof(ImportWindow).Assembly.GetManifestResourceStream(resource) ?? throw new InvalidDataException("image_missing");
        using var memory = new MemoryStream(); resourceStream.CopyTo(memory);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Bilinear;
        if (!ImageConversion.LoadImage(texture, memory.ToArray(), true)) { Destroy(texture); throw new InvalidDataException("image_invalid"); }
        return texture;
    }
    /// <summary>
    /// Runs once in the static initializer. Property names match without regard to case.
    /// </summary>
    static ContactLink[] LoadContacts()
    {
        using var stream = typeof(ImportWindow).Assembly.GetManifestResourceStream("contacts.json")!;
        return JsonSerializer.Deserialize<ContactLink[]>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }
    /// <summary>
    /// Shows "…" for a preset id that is not in the loaded list, which is also the case before the
    /// catalog arrives.
    /// </summary>
    string SettingsName(int id)
    {
        if (id == 0) return T("no_settings");
        var choice = settingsChoices.FirstOrDefault(p => p.Id == id);
        return choice is null ? "…" : Plugin.Language == "ru" ? choice.Name : choice.NameEn;
    }
    /// <summary>
    /// A null sid shows the game_choice text. An unknown sid is shown as is.
    /// </summary>
    string DisplayName(string? sid, bool hero)
    {
        if (sid is null) return T("game_choice");
        var entry = (hero ? names.Heroes : names.Factions).FirstOrDefault(n => n.Sid == sid);
        return entry is null ? sid : Plugin.Language == "ru" ? entry.Name : entry.NameEn;
    }
    /// <summary>
    /// One block per player in Owner order, with owner 1 shown as red and any other owner as blue.
    /// The gold format "+#;-#;0" prints 500 as "+500", −200 as "-200" and 0 as "0".
    /// </summary>
    string Description(SearchItem? item)
    {
        if (item is null) return "";
        var draft = item.Draft; if (draft is null) return T("not_importable", item.Error ?? "invalid_result");
        var date = DateTimeOffset.TryParse(item.UpdatedAt, out var parsed) ? parsed.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) : "";
        var lines = new List<string> { T("detail_room", draft.RoomCode, date) };
        foreach (var player in draft.Players.OrderBy(p => p.Owner))
        {
            // The empty string adds a blank line between player blocks.
            lines.AddRange(["", T("detail_player", player.Owner, player.Name), T("detail_color", T(player.Owner == 1 ? "color_red" : "color_blue")),
                T("detail_faction", DisplayName(player.FactionSid, false)), T("detail_hero", DisplayName(player.HeroSid, true)),
                T("detail_gold", player.GoldDelta.ToString("+#;-#;0", CultureInfo.CurrentCulture))]);
        }
        lines.Add("");
        lines.Add(T("detail_bans", draft.HeroBans.Length, draft.HeroBans.Length == 0 ? T("none") : string.Join(", ", draft.HeroBans.Select(s => DisplayName(s, true)))));
        return string.Join("\n", lines);
    }
    static bool BootstrapPresent => File.Exists(Path.Combine(Paths.BepInExRootPath, "patchers", "QuavoNorUpdater", "QuavoNor.Updater.dll"));
    /// <summary>
    /// Characters per line = max(minimum, width / (size × 0.58)). Example: width 116 and size 10
    /// give 20. Each paragraph is split at the last space at or before the limit.
    /// </summary>
    static string WrapText(string text, float width, int size, int minimumCharacters = 10)
    {
        var limit = Math.Max(minimumCharacters, (int)(width / (size * 0.58f)));
        var lines = new List<string>();
        foreach (var paragraph in text.Split('\n'))
        {
            var rest = paragraph;
            while (rest.Length > limit)
            {
                // If no space is found (−1) or the space is before index 3, the line is cut hard
                // at the limit instead.
                var cut = rest.LastIndexOf(' ', limit);
                if (cut < 3) cut = limit;
                lines.Add(rest[..cut]); rest = rest[cut..].TrimStart();
            }
            lines.Add(rest);
        }
        return string.Join("\n", lines);
    }
    /// <summary>
    /// Height = wrapped line count × (size + 5), at least size + 6.
    /// </summary>
    static float TextHeight(string text, float width, int size) => Math.Max(size + 6, WrapText(text, width, size).Split('\n').Length * (size + 5));
    /// <summary>
    /// The embedded logo is loaded at most once. On failure the texture is destroyed, a warning is
    /// logged, and no logo is drawn.
    /// </summary>
    void DrawLogo(Rect rect)
    {
        if (!logoAttempted)
        {
            logoAttempted = true;
            Texture2D? image = null;
            try
            {
                using var stream = typeof(ImportWindow).Assembly.GetManifestResourceStream("quavonor-logo.png") ?? throw new InvalidDataException("logo_missing");
                using var memory = new MemoryStream(); stream.CopyTo(memory);
                image = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                image.filterMode = FilterMode.Bilinear;
                if (!ImageConversion.LoadImage(image, memory.ToArray(), true)) throw new InvalidDataException("logo_invalid");
                logo = image;
            }
            catch (Exception exception)
            {
                if (image is not null) Destroy(image);
                Plugin.Instance.Log.LogWarning("Could not load embedded QuavoNor logo: " + exception.GetType().Name);
            }
        }
        if (logo is not null) GUI.DrawTexture(rect, logo, ScaleMode.ScaleToFit, true);
    }
    /// <summary>
    /// Bold styles switch to the bold font for the duration of the call. For other styles the using
    /// statement receives null, which C# accepts.
    /// </summary>
    static void DrawLabel(Rect rect, string text, GUIStyle style)
    {
        using (style.fontStyle == FontStyle.Bold ? PanelTheme.UseFont("Bold") : null)
            GUI.Label(rect, new GUIContent(WrapText(text, rect.width, style.fontSize)), style);
    }
    static bool Click(Rect rect, string text, GUIStyle style, bool primary = false, bool danger = false) => PanelTheme.Button(rect, text, style, primary, danger);
    /// <summary>
    /// Handles one KeyDown for the search field. The value is captured first so a real change can
    /// be saved. The event is consumed only when typing was active and the key was handled.
    /// </summary>
    void ReadKeyboard(bool busy)
    {
        var before = query.Value; var e = Event.current;
        if (!typing || busy || e.type != EventType.KeyDown) return;
        if (e.keyCode is KeyCode.Backspace or KeyCode.Delete) query.Delete();
        else if ((e.control || e.command) && e.keyCode == KeyCode.V) query.Replace(GUIUtility.systemCopyBuffer ?? "");
        else if ((e.control || e.command) && e.keyCode == KeyCode.A) query.SelectAll();
        else if (e.keyCode is KeyCode.Return or KeyCode.KeypadEnter) { typing = false; if (Plugin.Game is not null) BeginSearch(); }
        else if (e.keyCode == KeyCode.Escape) typing = false;
        else if (!e.control && !e.command && !char.IsControl(e.character)) query.Insert(e.character);
        // Only changes mark preferences for saving. Select-all and Escape do not.
        if (before != query.Value) RememberPreferences();
        e.Use();
    }
    /// <summary>
    /// Reopening re-sorts any old results. The account is restored at most once per minute. Each
    /// catalog request starts only if none is pending, and a non-empty query starts a new search.
    /// </summary>
    void OpenPanel()
    {
        visible = true; motion.SetOpen(true, Now); typing = false; baseListOpen = settingsListOpen = false;
        results = SearchResults.LatestFirst(results); selected = results.Length > 0 ? 0 : -1;
        if (accountTask is null && logoutTask is null && DateTime.UtcNow - lastAccountRefresh > TimeSpan.FromMinutes(1))
        {
            lastAccountRefresh = DateTime.UtcNow; var ct = lifetime.Token;
            accountTask = Task.Run(() => account!.Restore(ct), ct);
        }
        CheckUpdate();
        var token = lifetime.Token;
        catalogRequest ??= Task.Run(() => new DraftClient(http).Bases(token), token);
        settingsRequest ??= Task.Run(() => new DraftClient(http).SettingsChoices(token), token);
        namesRequest ??= Task.Run(() => new DraftClient(http).Names(token), token);
        if (!string.IsNullOrWhiteSpace(query.Value) && request is null && importing is null) BeginSearch();
    }
    /// <summary>
    /// Called every frame but throttled to once per five minutes, and skipped while a check or
    /// download runs or a restart is pending.
    /// </summary>
    void CheckUpdate()
    {
        if (restartRequired || updateCheck is not null || updateDownload is not null || DateTime.UtcNow - lastUpdateCheck < TimeSpan.FromMinutes(5)) return;
        lastUpdateCheck = DateTime.UtcNow;
        // A "pending" folder in the updater storage means an update is already staged, so the
        // panel asks for a restart instead of checking again.
        if (Directory.Exists(Path.Combine(UpdateInstaller.Storage(Paths.BepInExRootPath), "pending"))) { restartRequired = true; updateStatus = "update_restart"; return; }
        updateStatus = "update_latest";
        var token = lifetime.Token;
        updateCheck = Task.Run(() => new UpdateClient(http).Check("0.5.8", token), token);
    }
    /// <summary>
    /// Each call pushes the deadline 500 ms later, so typing saves once after a pause.
    /// </summary>
    void RememberPreferences()
    {
        preferencesDirty = true;
        savePreferencesAfter = DateTime.UtcNow.AddMilliseconds(500);
    }
    /// <summary>
    /// Persists only the query and preset id; the base is saved at once through Plugin.SetBase.
    /// After a failure another attempt is made in five seconds.
    /// </summary>
    void SavePreferences()
    {
        if (!restoredPreferences || !preferencesDirty) return;
        try { Plugin.RememberSearch(query.Value, settingsId); preferencesDirty = false; }
        catch (Exception exception)
        {
            Plugin.Instance.Log.LogWarning("Could not save search preferences: " + exception.GetType().Name);
            savePreferencesAfter = DateTime.UtcNow.AddSeconds(5);
        }
    }
    /// <summary>
    /// Used by the import tab and by completed trading rooms. It opens the generation modal rather
    /// than importing directly.
    /// </summary>
    void DrawApplyRoomButton(Rect rect, string? code)
    {
        var enabled = GUI.enabled;
        GUI.enabled = enabled && visible && Plugin.Game is not null && importing is null && request is null && code is not null && bases.Any(b => b.Id == baseId) &&
            (settingsId == 0 || settingsLoaded && settingsChoices.Any(p => p.Id == settingsId));
        // The font shrinks one point at a time, down to 7, until the two-line label fits the
        // button height minus 6. The original size is restored afterwards because the style is
        // shared.
        var size = button!.fontSize;
        while (button.fontSize > 7 && button.CalcHeight(new GUIContent(FitTwo(T("import"), rect.width - 14, button)), rect.width - 14) > rect.height - 6) button.fontSize--;
        if (Click(rect, FitTwo(T("import"), rect.width - 14, button), button, true)) OpenGenerationModal(code!);
        button.fontSize = size; GUI.enabled = enabled;
    }
    /// <summary>
    /// The bans, base and settings come from the modal's snapshot when given. Otherwise the current
    /// selection is used. The settings flag is sent as true only for a non-zero preset.
    /// </summary>
    void BeginImport(string code, string[]? artifactBans = null, string? selectedBase = null, int? selectedSettings = null)
    {
        typing = false; cancellation = new CancellationTokenSource(); status = T("generating");
        var settings = selectedSettings ?? settingsId;
        importing = new DraftClient(http).Template(code, cancellation.Token, settings != 0, selectedBase ?? baseId, settings, artifactBans);
    }
    /// <summary>
    /// Old results are cleared at once so the table empties while loading. Update reads the result.
    /// </summary>
    void BeginSearch()
    {
        cancellation = new CancellationTokenSource(); var token = cancellation.Token;
        var client = new DraftClient(http); var value = query.Value;
        status = T("loading"); results = []; selected = -1; scroll = descriptionScroll = default;
        request = Task.Run(async () => await client.Search(value, token).ConfigureAwait(false), token);
    }
    void ClearAvatar()
    {
        if (avatar is not null) Destroy(avatar);
        avatar = null;
    }
    /// <summary>
    /// Cleanup order: the modal load is cancelled, textures are destroyed, and preferences are
    /// flushed before disposed is set. Then the lifetime token is cancelled and the HttpClient is
    /// disposed last.
    /// </summary>
    public void OnDestroy()
    {
        CloseGenerationModal(); DisposeTrading();
        foreach (var icon in contactIcons.Values) if (icon is not null) Destroy(icon);
        ClearAvatar(); loginCancellation?.Cancel(); SavePreferences(); disposed = true;
        if (ReferenceEquals(current, this)) current = null;
        if (logo is not null) Destroy(logo);
        lifetime.Cancel(); lifetime.Dispose();
        cancellation?.Cancel(); cancellation?.Dispose();
        http.Dispose();
    }
    /// <summary>
    /// Example: "abcdefghij" with limit 8 becomes "abcde...".
    /// </summary>
    static string Short(string value, int limit = 22) => value.Length > limit ? value[..(limit - 3)] + "..." : value;
    /// <summary>
    /// Known server codes map to localised texts. Any other message is shown only if it has at most
    /// 80 characters made of lowercase letters and underscores; otherwise the exception's type name
    /// is shown.
    /// </summary>
    static string Error(Exception exception)
    {
        var message = exception.GetBaseException().Message;
        return message switch
        {
            "settings_revision_changed" => T("settings_changed"),
            "invalid_search_query" => T("bad_search"),
            "invalid_code" => T("bad_code"),
            "servers_unavailable" => T("network"),
            "unsupported_result" => T("unsupported"),
            "unsupported_game_build" => T("disabled"),
            _ => T("failed", message.Length <= 80 && Regex.IsMatch(message, "^[a-z_]+$") ? message : exception.GetBaseException().GetType().Name)
        };
    }
    /// <summary>
    /// A key missing from the current language falls back to that language's trade_wait text, still
    /// formatted with the arguments. An unknown language code throws.
    /// </summary>
    static string T(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Text[Plugin.Language].TryGetValue(key, out var value) ? value : Text[Plugin.Language]["trade_wait"], args);
    /// <summary>
    /// Exactly one embedded resource name must end with strings.json, or Single throws during
    /// static initialisation.
    /// </summary>
    static Dictionary<string, Dictionary<string, string>> LoadText()
    {
        var assembly = typeof(ImportWindow).Assembly;
        using var stream = assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n => n.EndsWith("strings.json", StringComparison.Ordinal)))!;
        return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!;
    }
    /// <summary>
    /// Snapshots base, preset and source tab so a later change in the panel does not alter what
    /// this modal imports. Room data already loaded for the same code is reused, the cached assets
    /// are reused, and cached artifacts are reused when exactly six are held. Anything missing is
    /// fetched in parallel.
    /// </summary>
    void OpenGenerationModal(string code)
    {
        CloseGenerationModal();
        generationCode = DraftFormat.RoomCode(code);
        generationBase = baseId; generationSettings = settingsId; generationFromTrading = tradingTab;
        typing = false; tradeTyping = ""; tradeContextRoom = default; baseListOpen = settingsListOpen = tradePresetsOpen = false;
        generationBans.Clear(); generationError = ""; generationRoom = default;
        var roomInput = tradingTab && tradeCode == code ? tradeData : importSummaryCode == code ? importSummaryData : default;
        var assetsInput = tradeAssets; var artifactsInput = generationArtifacts;
        generationCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); var ct = generationCancellation.Token;
        generationLoad = Task.Run(async () =>
        {
            var roomTask = roomInput.ValueKind == JsonValueKind.Object ? Task.FromResult(roomInput) : Trader.Call(TradingClient.RoomPath(code), null, null, ct);
            var assetsTask = assetsInput.ValueKind == JsonValueKind.Object ? Task.FromResult(assetsInput) : Trader.Call("/api/bid/assets", null, null, ct);
            // Six is also the count the Generate button requires.
            var artifactsTask = artifactsInput.Length == 6 ? Task.FromResult(artifactsInput) : new DraftClient(http).Artifacts(ct);
            await Task.WhenAll(roomTask, assetsTask, artifactsTask);
            return (await roomTask, await assetsTask, await artifactsTask);
        }, ct);
    }
    /// <summary>
    /// A result that arrives after the modal closed is dropped. A room whose status is not
    /// "completed" blocks generation with the unsupported text.
    /// </summary>
    void UpdateGenerationModal()
    {
        if (generationLoad is not { IsCompleted: true } task) return;
        generationLoad = null;
        try
        {
            var data = task.GetAwaiter().GetResult();
            if (generationCode is null) return;
            generationRoom = data.Room; tradeAssets = data.Assets; generationArtifacts = data.Artifacts;
            if (TradeJson.Str(TradeJson.Get(generationRoom, "room"), "status") != "completed") generationError = T("unsupported");
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { generationError = Error(exception); }
    }
    void CloseGenerationModal()
    {
        generationCode = null; generationCancellation?.Cancel(); generationCancellation?.Dispose(); generationCancellation = null;
        // A cancelled load may still fault later. This continuation reads its exception so the
        // fault is not left unobserved.
        if (generationLoad is not null) generationLoad.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        generationLoad = null;
    }
    /// <summary>
    /// Dims the whole sidebar with 78% black, then draws the room summary and a grid of toggleable
    /// artifact bans. Escape or "×" closes the modal without importing.
    /// </summary>
    void DrawGenerationModal()
    {
        if (generationCode is null || !visible) return;
        var sidebar = SidebarBounds.At(Screen.width, Screen.height, motion.Value(Now));
        Rect R(PanelRect rect) => new((float)(sidebar.X + rect.X), (float)rect.Y, (float)rect.Width, (float)rect.Height);
        var layout = new GenerationModalLayout(sidebar.Width, sidebar.Height); var density = (float)layout.Density;
        var previous = GUI.color; GUI.color = new Color(0, 0, 0, .78f);
        GUI.DrawTexture(new Rect((float)sidebar.X, 0, (float)sidebar.Width, (float)sidebar.Height), Texture2D.whiteTexture);
        GUI.color = previous;
        PanelTheme.Box(R(layout.Window), PanelTheme.Background, PanelTheme.Gold);
        var title = generationTitleStyle ??= PanelTheme.Style(18, true);
        title.fontSize = Math.Max(9, (int)(18f * density));
        var text = generationTextStyle ??= PanelTheme.Style(13, false, true);
        text.fontSize = Math.Max(8, (int)(13f * density));
        var actionStyle = generationActionStyle ??= PanelTheme.Style(15, true, true);
        actionStyle.fontSize = Math.Max(9, (int)(15f * density));
        DrawSingleLine(R(layout.Title), T("generation_title", generationCode), title);
        if (Click(R(layout.Close), "×", actionStyle)) { CloseGenerationModal(); return; }
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { CloseGenerationModal(); Event.current.Use(); return; }
        if (generationError.Length > 0) DrawLabel(R(layout.Summary), generationError, text);
        else if (generationLoad is not null) DrawLabel(R(layout.Summary), T("loading"), text);
        else DrawParticipantsSummary(R(layout.Summary), density, TradingParticipants.Build(generationRoom, tradeAssets), [false, false], "generate:" + generationCode + ":");
        DrawSingleLine(R(layout.Caption), T("generation_ban_artifacts"), title);
        for (var index = 0; index < generationArtifacts.Length; index++)
        {
            var artifact = generationArtifacts[index]; var rect = R(layout.Artifact(index)); var selected = generationBans.Contains(artifact.Sid);
            PanelTheme.Box(rect, selected ? PanelTheme.Rgb(0x3D1E1C) : PanelTheme.Panel, selected ? PanelTheme.UpdateRed : PanelTheme.Border);
            // HashSet.Add returns false for a sid that is already banned, so the same click
            // removes it: a toggle.
            if (GUI.Button(rect, new GUIContent(""), linkHit) && !generationBans.Add(artifact.Sid)) generationBans.Remove(artifact.Sid);
            var icon = Math.Min(rect.width - 12f * density, rect.height * .55f);
            DrawCachedTradeImage(new Rect(rect.x + (rect.width - icon) / 2, rect.y + 4 * density, icon, icon), artifact.ImagePath);
            if (selected) GUI.Label(new Rect(rect.x + rect.width - 24f * density, rect.y + 2 * density, 22 * density, 22 * density), new GUIContent("×"), actionStyle);
            var card = new Rect(rect.x + 4 * density, rect.y + icon + 6 * density, rect.width - 8 * density, rect.height - icon - 8 * density);
            DrawLabel(card, WrapText(Plugin.Language == "ru" ? artifact.Name : artifact.NameEn, card.width, text.fontSize, 1), text);
        }
        var oldEnabled = GUI.enabled;
        // Generate needs a finished load without error, six artifacts, a room object, no import in
        // progress and a supported game.
        GUI.enabled = oldEnabled && generationLoad is null && generationError.Length == 0 && generationArtifacts.Length == 6 &&
            generationRoom.ValueKind == JsonValueKind.Object && importing is null && Plugin.Game is not null;
        if (Click(R(layout.Generate), T("generation_generate"), actionStyle, true))
        {
            // Bans are sorted ordinally so the same set always produces the same request.
            var code = generationCode; var bans = generationBans.OrderBy(sid => sid, StringComparer.Ordinal).ToArray(); var selectedBase = generationBase; var selectedSettings = generationSettings;
            // An import started from the trading tab switches to the import tab and puts the code
            // in the search box, where the import status is shown.
            if (generationFromTrading) { query.Replace(code); tradingTab = false; }
            CloseGenerationModal(); BeginImport(code, bans, selectedBase, selectedSettings);
        }
        GUI.enabled = oldEnabled;
    }
    /// <summary>
    /// Called every frame with the selected result. At most one fetch runs at a time, a cached key
    /// is shown at once, and a failed key waits 30 seconds.
    /// </summary>
    void EnsureImportSummary(SearchItem? item)
    {
        if (item?.Draft is null) { importSummaryCode = ""; importSummaryData = default; return; }
        var key = item.RoomCode + ":" + item.UpdatedAt; importSummaryCode = item.RoomCode; importSummaryKey = key;
        if (importSummaries.TryGetValue(key, out var data)) { importSummaryData = data; return; }
        importSummaryData = default;
        if (importSummaryTask is not null || importSummaryErrors.TryGetValue(key, out var failed) && DateTime.UtcNow - failed < TimeSpan.FromSeconds(30)) return;
        var code = item.RoomCode;
        var assetInput = tradeAssets;
        var ct = lifetime.Token;
        importSummaryTask = Task.Run(async () =>
        {
            try
            {
                // Assets are fetched only when none are held yet. The result travels back with its
                // key so it can be matched to the selection.
                var room = await Trader.Call(TradingClient.RoomPath(code), null, null, ct);
                if (assetInput.ValueKind != JsonValueKind.Object) assetInput = await Trader.Call("/api/bid/assets", null, null, ct);
                return (key, code, room, assetInput);
            }
            catch { return (key, code, default, default); }
        }, ct);
    }
    /// <summary>
    /// A default room marks a failure, which is recorded with a time. A success is cached and shown
    /// only if its key is still the selected one.
    /// </summary>
    void UpdateImportSummary()
    {
        if (importSummaryTask is not { IsCompleted: true } task) return;
        importSummaryTask = null;
        try
        {
            var result = task.GetAwaiter().GetResult();
            if (result.Room.ValueKind != JsonValueKind.Object) { importSummaryErrors[result.Key] = DateTime.UtcNow; return; }
            // At 16 entries, the first entry the dictionary enumerates is removed before adding.
            if (importSummaries.Count >= 16) importSummaries.Remove(importSummaries.First().Key);
            importSummaries[result.Key] = result.Room;
            if (result.Assets.ValueKind == JsonValueKind.Object) tradeAssets = result.Assets;
            if (importSummaryKey == result.Key) importSummaryData = result.Room;
        }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// One entry of the embedded contacts.json, read case-insensitively by LoadContacts.
    /// </summary>
    sealed record ContactLink(string Id, string Subtitle, string Url);
}
