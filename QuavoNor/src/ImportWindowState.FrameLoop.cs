/*
 * Runs the import window frame by frame. Update handles the toggle hotkey and a one-time open at
 * the main menu; then, only while the panel is visible, it advances the window's subsystems and
 * collects every background task that has finished. Each task field is read with
 * GetAwaiter().GetResult() once IsCompleted is true and is then set to null, so each result or
 * error is handled once, on the calling thread, and turned into status text or state. OnGUI keeps
 * drawing during close animations and lets open modals block the panel beneath them.
 */
using QuavoNor.DraftBridge.Updates;
using System;
using System.Net.Http;
using System.Linq;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Threading;
using System.Threading.Tasks;

namespace QuavoNor.DraftBridge;

internal sealed partial class ImportWindowState
{
    public void Update()
    {
        if (disposed) return;
        // Saved query, settings preset and base are restored once, on the first Update, before
        // anything can overwrite them.
        if (!restoredPreferences) { query.Replace(Plugin.LastQuery); settingsId = Plugin.LastSettingsPreset; baseId = Plugin.LastBase; restoredPreferences = true; }
        current = this;
        if (Input.GetKeyDown(KeyCode.F8))
        {
            // A hotkey press counts as handling startup, so the main-menu probe never reopens a
            // panel the user has toggled.
            startupHandled = true;
            if (visible) ClosePanel();
            else OpenPanel();
        }
        // The menu probe runs at most every 250 ms and opens the panel only once, when the game
        // reports its main menu ready.
        if (!startupHandled && Plugin.ShowAtStartup && Plugin.Game is not null && DateTime.UtcNow >= nextMenuProbe)
        { nextMenuProbe = DateTime.UtcNow.AddMilliseconds(250); if (Plugin.Game.MainMenuReady()) { startupHandled = true; OpenPanel(); } }
        // Below this line, finished tasks wait until the panel is visible before they are handled.
        if (!visible) return;
        if (Plugin.FantasyUI) fantasyTheme.Update(Now);
        CheckUpdate();
        UpdateDiagnostics();
        UpdateSharedAssets();
        UpdateTrading();
        UpdateMapDraft();
        UpdateGenerationModal();
        UpdateImportSummary();
        account ??= new(http, new WindowsAccountStore());
        // The exchange takes the pending URL and clears it in one atomic step, so each URL is
        // opened at most once. It opens only while sign-in is still running and has not been
        // cancelled.
        var url = Interlocked.Exchange(ref browserUrl, null);
        if (url is not null && signingIn && loginCancellation?.IsCancellationRequested == false) Application.OpenURL(url);
        if (accountTask?.IsCompleted == true)
        {
            try
            {
                profile = accountTask.GetAwaiter().GetResult();
                if (profile is not null)
                {
                    if (signingIn) status = T("account_signed_in");
                    // An empty search box is filled with the game nickname, or with the profile
                    // name when the nickname is blank.
                    if (string.IsNullOrWhiteSpace(query.Value)) { query.Replace(string.IsNullOrWhiteSpace(profile.GameNickname) ? profile.Name : profile.GameNickname); RememberPreferences(); SearchGeneratorOnOpen(); }
                    var avatarUrl = profile.AvatarImageUrl ?? profile.AvatarUrl; var ct = lifetime.Token;
                    // The avatar fetch uses the lifetime token, so disposing the window cancels
                    // it.
                    avatarTask = Task.Run(() => account.Avatar(avatarUrl, ct), ct);
                }
                else ClearAvatar();
            }
            catch (OperationCanceledException) { if (signingIn) status = T("account_cancelled"); }
            catch { status = T("account_failed"); }
            // Sign-in state is reset after success, failure and cancellation alike.
            accountTask = null; signingIn = false; loginCancellation?.Dispose(); loginCancellation = null;
        }
        if (logoutTask?.IsCompleted == true) { try { logoutTask.GetAwaiter().GetResult(); status = T("account_signed_out"); } catch { status = T("account_logout_failed"); } profile = null; ClearAvatar(); logoutTask = null; }
        // ClearAvatar drops the previous texture first. The 2x2 texture is resized by LoadImage,
        // and it is destroyed if decoding fails so that the native texture does not leak. Only the
        // exception type name is logged.
        if (avatarTask?.IsCompleted == true) { try { var bytes = avatarTask.GetAwaiter().GetResult(); ClearAvatar(); if (profile is not null && bytes is not null && AvatarImage.Safe(bytes)) { var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear }; if (ImageConversion.LoadImage(texture, new Il2CppStructArray<byte>(bytes), true)) avatar = texture; else UnityEngine.Object.Destroy(texture); } } catch (Exception ex) { Plugin.Instance.Log.LogWarning("Avatar loading failed: " + ex.GetType().Name); } avatarTask = null; }
        // Preference saves are debounced until savePreferencesAfter has passed.
        if (preferencesDirty && DateTime.UtcNow >= savePreferencesAfter) SavePreferences();
        // A stored base missing from the catalogue falls back to the first entry: baseId 7 with
        // bases [3, 5] becomes 3 and is saved. An empty catalogue leaves baseId unchanged.
        if (catalogRequest?.IsCompleted == true)
        { try { bases = catalogRequest.GetAwaiter().GetResult(); if (!bases.Any(b => b.Id == baseId) && bases.Length > 0) { baseId = bases[0].Id; Plugin.SetBase(baseId); } } catch (Exception ex) { status = T("catalog_error"); Plugin.Instance.Log.LogWarning("Template catalog: " + ex.GetType().Name); } catalogRequest = null; }
        // A settingsId of 0 means no preset. A preset missing from the catalogue is reset to 0 and
        // the user is told.
        if (settingsRequest?.IsCompleted == true)
        { try { settingsChoices = settingsRequest.GetAwaiter().GetResult(); settingsLoaded = true; if (settingsId != 0 && !settingsChoices.Any(p => p.Id == settingsId)) { settingsId = 0; RememberPreferences(); status = T("preset_missing"); } } catch (Exception ex) { status = T("settings_catalog_error"); Plugin.Instance.Log.LogWarning("Settings catalog: " + ex.GetType().Name); } settingsRequest = null; }
        if (namesRequest?.IsCompleted == true)
        { try { names = namesRequest.GetAwaiter().GetResult(); } catch (Exception ex) { Plugin.Instance.Log.LogWarning("Names catalog: " + ex.GetType().Name); } namesRequest = null; }
        if (updateCheck?.IsCompleted == true)
        {
            // Staging starts only when the bootstrap is present. It writes under the BepInEx root
            // and is cancelled with the window.
            try { updateOffer = updateCheck.GetAwaiter().GetResult(); updateStatus = updateOffer is null ? "update_latest" : "update_available"; if (updateOffer is not null && BootstrapPresent) { var offer = updateOffer; var token = lifetime.Token; updateDownload = Task.Run(() => new UpdateClient(http).Stage(offer, BepInEx.Paths.BepInExRootPath, token), token); } }
            catch { updateStatus = "update_check_failed"; }
            updateCheck = null;
        }
        if (updateDownload?.IsCompleted == true)
        { try { updateDownload.GetAwaiter().GetResult(); restartRequired = true; updateStatus = "update_restart"; } catch (Exception ex) { updateStatus = "update_failed"; Plugin.Instance.Log.LogWarning("Update download failed: " + ex.GetBaseException().Message); } updateDownload = null; }
        // Results are ordered newest first, and the first result is selected, or -1 when there are
        // none. Cancellation shows idle rather than an error.
        if (request?.IsCompleted == true)
        { try { results = SearchResults.LatestFirst(request.GetAwaiter().GetResult()); selected = results.Length > 0 ? 0 : -1; status = results.Length == 0 ? T("no_results") : T("found", results.Length); } catch (OperationCanceledException) { status = T("idle"); } catch (Exception ex) { status = Error(ex); } request = null; cancellation?.Dispose(); cancellation = null; }
        // The finished template is applied to the game, and each follow-up note about the lobby or
        // empty settings is added as a new line of status.
        if (importing?.IsCompleted == true)
        { try { var done = importing.GetAwaiter().GetResult(); if (Plugin.Game is null) throw new InvalidOperationException("unsupported_game_build"); var feedback = Plugin.Game.Import(done); var settings = TournamentSettings.FromTemplate(done.Json); status = T("success", TemplateDocument.ReadInfo(done.Json).Name); if (feedback.LobbyUpdated) status += "\n" + T("current_updated"); if (feedback.Warning is not null) status += "\n" + T("current_update_failed"); if (settings is { Game.Count: 0, Timers.Count: 0 }) status += "\n" + T("settings_empty"); } catch (OperationCanceledException) { status = T("idle"); } catch (Exception ex) { status = Error(ex); Plugin.Instance.Log.LogWarning("Import failed: " + ex.GetBaseException().Message); } importing = null; cancellation?.Dispose(); cancellation = null; }
    }

    public void OnGUI()
    {
        if (disposed) return;
        if (visible) panelClosing = false;
        // After closing, the panel keeps drawing until its motion value falls to about zero, then
        // its visual flags are reset.
        if (panelClosing && motion.Value(Now) <= .001)
        { panelClosing = false; draftVisualOpen = fantasyPainted = false; }
        if (!visible && !panelClosing && !mapDraftModalClosing) return;
        fantasyTheme.InputAllowed = visible && !panelClosing && !mapDraftModalClosing;
        // The mouse position is mapped through GUI.matrix so the theme sees screen coordinates.
        var mouse = GUI.matrix.MultiplyPoint3x4(Event.current.mousePosition);
        fantasyTheme.PointerScreen = new(mouse.x, mouse.y);
        var originalEnabled = GUI.enabled;
        bool generationOpen = (generationCode is not null || mapDraftModalOpen || mapDraftModalClosing) && (visible || panelClosing || mapDraftModalClosing);
        bool mapContextOpen = mapDraftContextCode is not null && visible;
        var e = Event.current;
        // Key and scroll events are included too: all of these are swallowed during close
        // animations.
        bool inputEvent = e.type is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag or EventType.KeyDown or EventType.KeyUp or EventType.ScrollWheel;
        if ((panelClosing || mapDraftModalClosing) && inputEvent) e.Use();
        using var _ = PanelTheme.UseFont("Regular");
        try
        {
            // The panel is disabled while a modal or context menu is open, and GUI.enabled is
            // restored in finally even if drawing throws.
            GUI.enabled = originalEnabled && visible && !generationOpen && !mapContextOpen;
            DrawPanelContent();
        }
        finally { GUI.enabled = originalEnabled; }
        if (generationCode is not null) DrawGenerationModal();
        DrawMapDraftContext();
        DrawMapDraftModal();
        // Input left unused by an open modal is consumed so that it does not fall through to the
        // game.
        if ((visible && (generationOpen || mapContextOpen || mapDraftModalOpen || mapDraftContextCode != null)) && inputEvent && e.type != EventType.Used) e.Use();
    }
}
