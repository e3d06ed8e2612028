/*
 * Turns finished draft search results into text and on-screen controls, and runs the window's
 * background chores. Opening the panel starts account, catalog, settings, name and update
 * requests, and may re-run the stored search. Keyboard input edits the shared query, which
 * schedules a debounced preference save and can start a search. Searches and imports each replace
 * the shared cancellation source and set the request or import task, which the apply button checks
 * before it enables itself. Teardown observes the background tasks, destroys the Unity textures
 * the window owns, cancels both token sources and disposes the HTTP client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using Hex;
using Hex.Sound.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using QuavoNor.Core;
using QuavoNor.DraftBridge.Updates;
using UnityEngine;

namespace QuavoNor.DraftBridge
{
    sealed partial class ImportWindowState
    {
        /// <summary>
        /// Builds the detail text for one result: a room line with the local update time, then a
        /// block per player sorted by owner, then the hero bans. A result without a parsed draft
        /// shows only the not-importable message, using its error or "invalid_result".
        /// </summary>
        string Description(SearchItem item)
        {
            if (item is null)
            {
                return "";
            }

            Draft game = item.Draft;
            if (game is null)
            {
                return T("not_importable", item.Error ?? "invalid_result");
            }
            // An update time that does not parse leaves the room line with an empty time rather
            // than failing; the invariant culture keeps the "dd.MM.yyyy HH:mm" shape whatever the
            // player's locale.
            string updated = DateTimeOffset.TryParse(item.UpdatedAt, out DateTimeOffset value)
                ? value.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                : "";
            List<string> lines = [T("detail_room", game.RoomCode, updated)];
            foreach (DraftPlayer player in game.Players.OrderBy(p => p.Owner))
            {
                lines.Add("");
                lines.Add(T("detail_player", player.Owner, player.Name));
                // Owner 1 is shown as red and every other owner as blue.
                lines.Add(T("detail_color", T(player.Owner == 1 ? "color_red" : "color_blue")));
                lines.Add(T("detail_faction", DisplayName(player.FactionSid, false)));
                lines.Add(T("detail_hero", DisplayName(player.HeroSid, true)));
                // The three-part format shows a sign on gains and losses: 250 becomes "+250", -40
                // becomes "-40" and 0 stays "0".
                lines.Add(T("detail_gold", player.GoldDelta.ToString("+#;-#;0", System.Globalization.CultureInfo.CurrentCulture)));
            }
            lines.Add("");
            // The ban count always appears, and "none" replaces an empty list so the line never
            // ends in a blank.
            lines.Add(T("detail_bans", game.HeroBans.Length, game.HeroBans.Length == 0 ? T("none") : string.Join(", ", game.HeroBans.Select(s => DisplayName(s, true)))));
            return string.Join("\n", lines);
        }

        /// <summary>
        /// True when the updater patcher assembly exists under the BepInEx patchers folder.
        /// </summary>
        static bool BootstrapPresent => File.Exists(Path.Combine(Paths.BepInExRootPath, "patchers", "QuavoNorUpdater", "QuavoNor.Updater.dll"));

        /// <summary>
        /// Wraps text by estimated character count rather than measured width, taking a glyph as
        /// 0.58 of the font size. Example: width 300 at size 14 gives 300 / 8.12 = 36 characters
        /// per line; minimumCharacters is the floor when the area is narrow.
        /// </summary>
        static string WrapText(string text, float width, int size, int minimumCharacters = 10)
        {
            int maxCharacters = Math.Max(minimumCharacters, (int)(width / (size * 0.58f)));
            List<string> wrapped = [];
            foreach (string original in text.Split('\n'))
            {
                string line = original;
                while (line.Length > maxCharacters)
                {
                    // Searches backwards from the limit for a space. Since the loop only runs
                    // while the line is longer than the limit, the start index is always valid.
                    int split = line.LastIndexOf(' ', maxCharacters);
                    // No space, or one in the first three characters, would leave a tiny or empty
                    // fragment, so the line is cut hard at the limit instead.
                    if (split < 3) split = maxCharacters;
                    wrapped.Add(line[..split]);
                    // Cutting at a space leaves that space at the start of the remainder;
                    // TrimStart drops it so the next line does not begin indented.
                    line = line[split..].TrimStart();
                }
                wrapped.Add(line);
            }
            return string.Join("\n", wrapped);
        }

        /// <summary>
        /// Gives the height for text wrapped the same way DrawLabel wraps it in classic mode: size
        /// + 5 per line, but never less than size + 6. At size 14, three lines give 57 and one line
        /// gives 20.
        /// </summary>
        static float TextHeight(string text, float width, int size)
        {
            int lines = WrapText(text, width, size).Split('\n').Length;
            return Math.Max(size + 6, lines * (size + 5));
        }

        /// <summary>
        /// Decodes the embedded logo into a texture on first use and draws it scaled to fit on
        /// every call.
        /// </summary>
        void DrawLogo(Rect rect)
        {
            // The flag is set before loading, so a failed load is tried only once and the logo is
            // then left out for the rest of the window's life.
            if (!logoAttempted)
            {
                logoAttempted = true;
                Texture2D texture = null;
                try
                {
                    using Stream stream = typeof(ImportWindowState).Assembly.GetManifestResourceStream("quavonor-logo.png")
                        ?? throw new InvalidDataException("logo_missing");
                    using MemoryStream buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    // The 2x2 size is only a starting point; LoadImage resizes the texture to the
                    // decoded image. HideAndDontSave keeps Unity from unloading it, which is why
                    // OnDestroy destroys it explicitly.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                    texture.filterMode = FilterMode.Bilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    if (!ImageConversion.LoadImage(texture, new Il2CppStructArray<byte>(buffer.ToArray()), true))
                        throw new InvalidDataException("logo_invalid");
                    logo = texture;
                }
                catch (Exception exception)
                {
                    // A partly built texture is destroyed so a failed decode does not leak it;
                    // only the exception type is logged.
                    if (texture is not null) UnityEngine.Object.Destroy(texture);
                    Plugin.Instance.Log.LogWarning("Could not load embedded QuavoNor logo: " + exception.GetType().Name);
                }
            }
            if (logo is not null) GUI.DrawTexture(rect, logo, ScaleMode.ScaleToFit, true);
        }

        /// <summary>
        /// Draws wrapped text, using the workspace paragraph layout in the fantasy theme and the
        /// character-count wrap otherwise.
        /// </summary>
        void DrawLabel(Rect rect, string text, GUIStyle style)
        {
            // Only the classic look swaps in the bold font for bold styles; when this is false the
            // using statement gets null, which C# accepts and disposes nothing.
            bool fallbackBold = !FantasyWorkspace && style.fontStyle == FontStyle.Bold;
            using (fallbackBold ? PanelTheme.UseFont("Bold") : null) UiText(rect, new GUIContent(FantasyWorkspace
                ? WorkspaceParagraph(text, rect.width, style).Item1
                : WrapText(text, rect.width, style.fontSize)), style);
        }

        /// <summary>
        /// Derives a control id from the calling member, call site and label, so two buttons with
        /// the same text in different places keep separate state.
        /// </summary>
        bool Click(Rect rect, string text, GUIStyle style, bool primary = false, bool danger = false,
            [CallerMemberName] string source = "", [CallerLineNumber] int line = 0)
            => UiClick(rect, text, style, primary, danger, source + ":" + line + ":" + text);

        /// <summary>
        /// Handles typing into the search box during KeyDown events while typing is on and no work
        /// is running.
        /// </summary>
        void ReadKeyboard(bool busy)
        {
            string before = query.Value;
            Event current = Event.current;
            if (typing && !busy && current.type == EventType.KeyDown)
            {
                // ClassicEdit gets the key first; only keys it does not consume fall through to
                // Enter, Escape or character insertion.
                if (!ClassicEdit(query, current))
                {
                    if (current.keyCode is KeyCode.Return or KeyCode.KeypadEnter)
                    {
                        typing = false;
                        // Enter ends typing in any case, but a search only starts when a game is
                        // present.
                        if (Plugin.Game is not null) BeginSearch();
                    }
                    else if (current.keyCode == KeyCode.Escape)
                    {
                        typing = false;
                    }
                    else if (!current.control && !current.command && !char.IsControl(current.character))
                    {
                        query.Insert(current.character);
                    }
                }
                // Only a real change to the query resets the caret timer and schedules a
                // preference save; cursor moves and ignored keys do not.
                if (before != query.Value)
                {
                    inputCaretAt = Now;
                    RememberPreferences();
                }
                // Every KeyDown seen while typing is consumed, handled or not, so no other control
                // reacts to keys meant for the search box.
                current.Use();
            }
        }

        /// <summary>
        /// Shows the panel and starts the lazy background work it needs; it is fine to call
        /// repeatedly because each request is guarded.
        /// </summary>
        void OpenPanel()
        {
            account ??= new PluginAccount(http, new WindowsAccountStore());
            PluginEndpoint.Start(http, lifetime.Token);
            visible = true;
            motion.SetOpen(true, Now);
            typing = false;
            // While a map-draft modal, a generation or a context menu is open, the result order
            // and selection are left alone so that flow keeps its room.
            if (!mapDraftModalOpen && generationCode is null && mapDraftContextCode is null)
            {
                results = SearchResults.LatestFirst(results);
                selected = results.Length == 0 ? -1 : 0;
            }
            // Account restore runs at most once a minute and never alongside another account or
            // logout task.
            if (accountTask is null && logoutTask is null && DateTime.UtcNow - lastAccountRefresh > TimeSpan.FromMinutes(1))
            {
                lastAccountRefresh = DateTime.UtcNow;
                CancellationToken ct = lifetime.Token;
                accountTask = Task.Run(() => account.Restore(ct), ct);
            }
            CheckUpdate();
            CancellationToken token = lifetime.Token;
            // The ??= guards start each catalog, settings and names request once; later openings
            // reuse the same task and its result.
            catalogRequest ??= Task.Run(() => new DraftClient(http).Bases(token), token);
            settingsRequest ??= Task.Run(() => new DraftClient(http).SettingsChoices(token), token);
            namesRequest ??= Task.Run(() => new DraftClient(http).Names(token), token);
            SearchGeneratorOnOpen();
        }

        /// <summary>
        /// Re-runs the remembered query on the generator view, but only when it is idle: no other
        /// tab, modal, context menu, generation, search or import in progress.
        /// </summary>
        void SearchGeneratorOnOpen()
        {
            if (visible && !tradingTab && !mapDraftTab && !mapDraftModalOpen && generationCode is null
                && mapDraftContextCode is null && !string.IsNullOrWhiteSpace(query.Value) && request is null && importing is null)
            {
                BeginSearch();
            }
        }

        /// <summary>
        /// Checks for a plugin update at most every five minutes, and never while a check or
        /// download is running or after a restart has become required.
        /// </summary>
        void CheckUpdate()
        {
            if (restartRequired || updateCheck is not null || updateDownload is not null
                || DateTime.UtcNow - lastUpdateCheck < TimeSpan.FromMinutes(5)) return;
            lastUpdateCheck = DateTime.UtcNow;
            string storage = UpdateInstaller.Storage(Paths.BepInExRootPath);
            // A pending folder in the update storage means an update is already staged, so the
            // window asks for a restart and makes no network call.
            if (Directory.Exists(Path.Combine(storage, "pending")))
            {
                restartRequired = true;
                updateStatus = "update_restart";
                return;
            }
            // The status reads "latest" until the started check completes and replaces it.
            updateStatus = "update_latest";
            CancellationToken token = lifetime.Token;
            updateCheck = Task.Run(() => new UpdateClient(http).Check("0.5.20", token), token);
        }

        /// <summary>
        /// Debounces preference writes: each change pushes the save deadline 500 ms ahead, so a
        /// burst of keystrokes ends in one write.
        /// </summary>
        void RememberPreferences()
        {
            preferencesDirty = true;
            savePreferencesAfter = DateTime.UtcNow.AddMilliseconds(500);
        }

        /// <summary>
        /// Writes the query and settings choice once preferences have been restored, so the
        /// defaults present before the restore cannot overwrite saved values.
        /// </summary>
        void SavePreferences()
        {
            if (!restoredPreferences || !preferencesDirty) return;
            try
            {
                Plugin.RememberSearch(query.Value, settingsId);
                preferencesDirty = false;
            }
            catch (Exception exception)
            {
                Plugin.Instance.Log.LogWarning("Could not save search preferences: " + exception.GetType().Name);
                // On failure the dirty flag stays set and the deadline moves five seconds out, so
                // the save is tried again later.
                savePreferencesAfter = DateTime.UtcNow.AddSeconds(5);
            }
        }

        /// <summary>
        /// Draws the import or apply button, enabled only when a game is present, nothing is
        /// generating or loading, a room code exists, the selected base is in the catalog, and the
        /// settings choice is either 0 or found in the loaded choices.
        /// </summary>
        void DrawApplyRoomButton(Rect rect, string code, bool fantasy = false)
        {
            // The caller's GUI.enabled is saved and restored at the end, so a disabled button does
            // not disable controls drawn after it.
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && visible && Plugin.Game is not null && importing is null && request is null
                && code is not null && bases.Any(b => b.Id == baseId)
                && (settingsId == 0 || (settingsLoaded && settingsChoices.Any(p => p.Id == settingsId)));
            // Hovering a disabled button in the fantasy theme explains why, choosing generating,
            // then loading, then no game, then unsupported.
            if (FantasyWorkspace && !GUI.enabled && rect.Contains(UiPointer))
            {
                fantasyHint = T(importing is not null ? "generating" : request is not null ? "loading"
                    : Plugin.Game is null ? "disabled" : "unsupported");
            }
            int oldSize = button.fontSize;
            // In the classic look the shared button font shrinks one step at a time, down to 7,
            // until the two-line label fits the button height less 6 pixels; the old size is put
            // back afterwards.
            while (!FantasyWorkspace && button.fontSize > 7 && button.CalcHeight(new GUIContent(FitTwo(T("import"), rect.width - 14f, button)),
                rect.width - 14f) > rect.height - 6f)
            {
                button.fontSize--;
            }
            // Either way a click opens the generation modal for the room rather than starting an
            // import directly.
            if (fantasy
                ? fantasyTheme.FantasyButton(
                    rect,
                    T("fantasy_apply"),
                    button,
                    "apply",
                    true,
                    false
                )
                : Click(rect, FitTwo(T("import"), rect.width - 14f, button), button, true, source: nameof(DrawApplyRoomButton), line: 650)) OpenGenerationModal(code);
            button.fontSize = oldSize;
            GUI.enabled = enabled;
        }

        /// <summary>
        /// Starts generating the map template for a room with a fresh cancellation source. Null
        /// arguments fall back to the window's current base and settings, and settings id 0 makes
        /// the request ask for no settings.
        /// </summary>
        void BeginImport(string code, string[] artifactBans = null, string selectedBase = null, int? selectedSettings = null)
        {
            typing = false;
            cancellation = new CancellationTokenSource();
            status = T("generating");
            int selected = selectedSettings ?? settingsId;
            importing = new DraftClient(http).Template(code, cancellation.Token, selected != 0, selectedBase ?? baseId, selected, artifactBans);
        }

        /// <summary>
        /// Starts a search for the current query and clears the old results, selection and both
        /// scroll positions first, so stale rows do not remain beside the new status.
        /// </summary>
        void BeginSearch()
        {
            cancellation = new CancellationTokenSource();
            CancellationToken token = cancellation.Token;
            DraftClient client = new DraftClient(http);
            // The query text and token are captured now, so edits made during the search do not
            // change what is searched.
            string text = query.Value;
            status = T("loading");
            results = [];
            selected = -1;
            scroll = descriptionScroll = Vector2.zero;
            request = Task.Run(async () => await client.Search(text, token).ConfigureAwait(false), token);
        }

        /// <summary>
        /// Destroys the avatar texture, if any, and clears the field so it is not destroyed twice.
        /// </summary>
        void ClearAvatar()
        {
            if (avatar is not null) UnityEngine.Object.Destroy(avatar);
            avatar = null;
        }

        /// <summary>
        /// Tears the window down. Each background task gets a continuation that reads its
        /// exception, so a later fault is observed instead of surfacing as an unobserved task
        /// exception.
        /// </summary>
        public void OnDestroy()
        {
            fantasyTheme.Dispose();
            mapDraftPoll?.ContinueWith(static task => _ = task.Exception, TaskContinuationOptions.OnlyOnFaulted);
            mapDraftHistoryWork?.ContinueWith(static task => _ = task.Exception, TaskContinuationOptions.OnlyOnFaulted);
            mapDraftWork?.ContinueWith(static task => _ = task.Exception, TaskContinuationOptions.OnlyOnFaulted);
            mapDraftModalOpen = false;
            CloseMapDraftContext();
            if (mapDraftDust is not null) UnityEngine.Object.Destroy(mapDraftDust);
            CloseGenerationModal();
            DisposeDiagnostics();
            DisposeTrading();
            foreach (Texture2D icon in contactIcons.Values)
                if (icon is not null) UnityEngine.Object.Destroy(icon);
            ClearAvatar();
            loginCancellation?.Cancel();
            SavePreferences();
            disposed = true;
            // The shared current reference is cleared only if it still points to this instance, so
            // a newer window is not detached.
            if (ReferenceEquals(current, this)) current = null;
            if (logo is not null) UnityEngine.Object.Destroy(logo);
            // Both token sources are cancelled before the HTTP client is disposed, so running
            // requests stop through cancellation first.
            lifetime.Cancel();
            lifetime.Dispose();
            cancellation?.Cancel();
            cancellation?.Dispose();
            http.Dispose();
        }

        /// <summary>
        /// Shortens text to the limit including the ellipsis: with 22, a 26-character value keeps
        /// 19 characters plus "...".
        /// </summary>
        static string Short(string value, int limit = 22) => value.Length <= limit ? value : value[..(limit - 3)] + "...";
        /// <summary>
        /// Turns a failure into user text: known server codes map to their own messages.
        /// </summary>
        static string Error(Exception exception)
        {
            string code = exception.GetBaseException().Message;
            return code switch
            {
                "settings_revision_changed" => T("settings_changed"),
                "invalid_search_query" => T("bad_search"),
                "invalid_code" => T("bad_code"),
                "servers_unavailable" => T("network"),
                "unsupported_result" => T("unsupported"),
                "unsupported_game_build" => T("disabled"),
                _ => T("failed", code.Length <= 80 && Regex.IsMatch(code, "^[a-z_]+$") ? code : exception.GetBaseException().GetType().Name)
            };
        }

        /// <summary>
        /// Looks up a string in the current language table and formats it with the current culture.
        /// </summary>
        static string T(string key, params object[] args)
            => string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Text[Plugin.Language].TryGetValue(key, out string value) ? value : Text[Plugin.Language]["trade_wait"], args);

        /// <summary>
        /// Loads the localized text table from the one embedded resource whose name ends in
        /// strings.json; Single throws if there are none or several. The JSON maps a language to
        /// its key-to-text pairs.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> LoadText()
        {
            System.Reflection.Assembly assembly = typeof(ImportWindowState).Assembly;
            using Stream stream = assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n => n.EndsWith("strings.json", StringComparison.Ordinal)))!;
            return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!;
        }

        /// <summary>
        /// Keeps a recent copy of the game's player log for diagnostics. Each call first collects a
        /// finished copy task, then starts a new one at most every 30 seconds.
        /// </summary>
        void UpdateDiagnostics()
        {
            if (diagnosticsTask is { IsCompleted: true })
            {
                try
                {
                    diagnosticsTask.GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception exception)
                {
                    // Other failures are logged only once per window, so a lasting problem does
                    // not flood the log every 30 seconds.
                    if (!diagnosticsWarning)
                        Plugin.Instance.Log.LogWarning("Local Unity diagnostic log unavailable: " + exception.GetType().Name);
                    diagnosticsWarning = true;
                }
                // The task is cleared after collection, so the next due call can start another
                // copy.
                diagnosticsTask = null;
            }
            if (diagnosticsTask is not null || DateTime.UtcNow < nextDiagnostics) return;
            nextDiagnostics = DateTime.UtcNow.AddSeconds(30);
            string source = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "..", "LocalLow", "Unfrozen", "HeroesOldenEra", "Player.log"));
            if (string.IsNullOrWhiteSpace(source)) return;
            string target = Path.Combine(Paths.GameRootPath, "BepInEx", "QuavoNor-diagnostics", "Player.log");
            CancellationToken ct = lifetime.Token;
            diagnosticsTask = Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                if (!File.Exists(source)) return;
                // The copy is skipped when the copy is at least as new as the source log.
                if (File.Exists(target) && File.GetLastWriteTimeUtc(target) >= File.GetLastWriteTimeUtc(source)) return;
                using FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Only the last 4 MiB are copied: for a 10 MiB log the read starts at 6 MiB, and a
                // smaller log is read from the start.
                input.Seek(Math.Max(0L, input.Length - 4194304L), SeekOrigin.Begin);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using FileStream output = new(target, FileMode.Create, FileAccess.Write, FileShare.Read);
                byte[] buffer = new byte[65536];
                // The byte budget also stops the loop if the log grows during the copy, keeping
                // the copy at 4 MiB or less.
                int remaining = 4194304;
                while (remaining > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    int read = input.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                    if (read == 0) break;
                    output.Write(buffer, 0, read);
                    remaining -= read;
                }
            }, ct);
        }

        /// <summary>
        /// Only observes a fault of a running diagnostics copy; the copy itself stops through the
        /// lifetime token cancelled in OnDestroy.
        /// </summary>
        void DisposeDiagnostics()
        {
            diagnosticsTask?.ContinueWith(static task => _ = task.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Maps a room tone to its theme color; Standard and any other tone use the metadata color.
        /// </summary>
        Color FantasyTone(FantasyRoomTone tone)
        {
            return tone switch
            {
                FantasyRoomTone.Info => FantasyTheme.Heading,
                FantasyRoomTone.Active => FantasyTheme.Active,
                FantasyRoomTone.Success => FantasyTheme.Success,
                FantasyRoomTone.Problem => FantasyTheme.Error,
                _ => FantasyTheme.Metadata
            };
        }

        /// <summary>
        /// Draws a section title, with an optional count in the right 44 percent, and a divider
        /// just below the rect. The divider is drawn outside the rect, so callers must leave 8 ×
        /// density of space beneath it.
        /// </summary>
        void FantasySectionHeader(Rect rect, string text, string count = null)
        {
            FantasyLine(
                new Rect(
                    rect.x,
                    rect.y,
                    count is null ? rect.width : rect.width * .56f,
                    rect.height
                ),
                text,
                fantasyHeading
            );
            if (count is not null)
            {
                FantasyLine(
                    new Rect(
                        rect.x + rect.width * .56f,
                        rect.y,
                        rect.width * .44f,
                        rect.height
                    ),
                    count,
                    fantasyCount
                );
            }
            float density = fantasyTheme.Density;
            fantasyTheme.FantasyDivider(
                new Rect(
                    rect.x,
                    rect.yMax,
                    rect.width,
                    8f * density
                )
            );
        }

        /// <summary>
        /// Draws a message inside an empty list, inset 10 × density at the sides and 8 × density at
        /// the top. The shared small style is recolored just for this draw and restored so other
        /// labels keep their color.
        /// </summary>
        void FantasyEmptyState(
            Rect rect,
            string text,
            FantasyRoomTone tone = FantasyRoomTone.Standard
        )
        {
            Color original = fantasySmall.normal.textColor;
            fantasySmall.normal.textColor = FantasyTone(tone);
            FantasyLabel(
                new Rect(
                    rect.x + 10f * fantasyTheme.Density,
                    rect.y + 8f * fantasyTheme.Density,
                    rect.width - 20f * fantasyTheme.Density,
                    Math.Max(1f, rect.height - 16f * fantasyTheme.Density)
                ),
                text,
                fantasySmall
            );
            fantasySmall.normal.textColor = original;
        }

        /// <summary>
        /// A status with a non-standard tone, or an empty one, is shown through its localized key;
        /// any other status is shown as its own text inside a template.
        /// </summary>
        static string FantasyStatusText(FantasyRoomFamily family, string status)
        {
            if (FantasyLobbyPresentation.Tone(family, status) != FantasyRoomTone.Standard
                || status.Length <= 0)
            {
                return T(
                    FantasyLobbyPresentation.StatusKey(
                        family,
                        status
                    )
                );
            }
            return T("fantasy_status_value", status);
        }

        /// <summary>
        /// Draws a room status as a small colored dot, 4 × density square, followed by the text in
        /// the same tone color.
        /// </summary>
        void FantasyRoomStatus(Rect rect, FantasyRoomFamily family, string status)
        {
            FantasyRoomTone tone = FantasyLobbyPresentation.Tone(
                family,
                status
            );
            string text = FantasyStatusText(family, status);
            float density = fantasyTheme.Density;
            Color color = FantasyTone(tone);
            PanelTheme.Fill(
                new Rect(
                    rect.x,
                    rect.y + 7f * density,
                    4f * density,
                    4f * density
                ),
                color
            );
            Color original = fantasyMetadata.normal.textColor;
            fantasyMetadata.normal.textColor = color;
            FantasyLine(
                new Rect(
                    rect.x + 9f * density,
                    rect.y,
                    rect.width - 9f * density,
                    rect.height
                ),
                text,
                fantasyMetadata
            );
            fantasyMetadata.normal.textColor = original;
        }

        /// <summary>
        /// Draws a scrolling list of room cards, drawing only the rows in view, and turns clicks
        /// into selection, activation or a context menu.
        /// </summary>
        void FantasyRoomList(
            Rect rect,
            FantasySidebarLayout layout,
            FantasyRoomEntry[] rooms,
            ref Vector2 position,
            string id,
            string selectedCode,
            Action<int> select,
            string empty,
            bool loading = false,
            Action<int> activate = null,
            Action<int, Vector2> context = null,
            FantasyRoomTone emptyTone = FantasyRoomTone.Standard
        )
        {
            // Input is taken only when no modal, generation or context menu covers the list.
            bool workspaceInteractive = GUI.enabled && generationCode is null
                && mapDraftContextCode is null && !mapDraftModalOpen;
            float density = fantasyTheme.Density;
            float scrollWidth = 18f * density;
            float innerWidth = rect.width - scrollWidth;
            float rowHeight = (float)layout.RoomRowHeight;
            Event current = Event.current;

            // Mouse-down is handled here, before the scroll view starts, by working out the row
            // under the pointer; the scrollbar strip on the right is left out.
            if (workspaceInteractive && Hover(rect)
                && UiPointer.x < rect.xMax - scrollWidth
                && current.type == EventType.MouseDown)
            {
                // The row comes from the pointer's distance to the list top plus the scroll
                // offset. With 40-pixel rows, a 100-pixel scroll and the pointer 30 pixels below
                // the top, (30 + 100) / 40 = 3, the fourth room.
                int index = (int)((UiPointer.y - rect.y
                    + position.y) / rowHeight);

                if (index >= 0 && index < rooms.Length)
                {
                    // A right-click opens the context menu only when the caller provides one.
                    if (
                        current.button == 1
                        && context != null
                    )
                    {
                        fantasyTheme.Feedback?.Click(
                            id
                            + ":"
                            + rooms[index].Code
                            + ":context",
                            FantasyCue.Selection
                        );

                        context(index, UiPointer);

                        current.Use();
                    }
                    else if (
                        current.button == 0
                        && activate != null
                    )
                    {
                        fantasyTheme.Feedback?.Click(
                            id
                            + ":"
                            + rooms[index].Code,
                            FantasyCue.Selection
                        );

                        // ActivateRoom decides from the click count, the selected code and the
                        // clicked code whether this click opens the room; the room is selected
                        // before the activation runs.
                        bool opened = FantasyLobbyPresentation.ActivateRoom(
                            current.clickCount,
                            selectedCode,
                            rooms[index].Code
                        );

                        select(index);
                        current.Use();

                        if (opened)
                        {
                            activate(index);
                        }
                    }
                }
            }

            // The content is at least the visible height, so a short list still fills the area and
            // the empty message has room.
            position = fantasyTheme.BeginScroll(
                rect,
                position,
                new Rect(
                    0,
                    0,
                    innerWidth,
                    Math.Max(rect.height, rooms.Length * rowHeight)
                ),
                id,
                workspaceInteractive
            );

            if (rooms.Length == 0)
            {
                FantasyEmptyState(
                    new Rect(0, 0, innerWidth, rect.height),
                    loading ? T("loading") : empty,
                    loading ? FantasyRoomTone.Active : emptyTone
                );
            }

            // Only visible rows are drawn, plus two spare for partial rows. At height 200,
            // 40-pixel rows and a scroll of 100, rows 2 to 8 are drawn, capped at the list length.
            int first = Math.Max(0, (int)(position.y / rowHeight));
            int last = Math.Min(
                rooms.Length,
                first + (int)(rect.height / rowHeight) + 2
            );
            for (int index = first; index < last; index++)
            {
                FantasyRoomEntry room = rooms[index];
                // Each card is one density unit shorter than its row, leaving a thin gap between
                // cards.
                Rect bounds = new Rect(
                    0,
                    index * rowHeight,
                    innerWidth,
                    rowHeight - density
                );
                bool selected = selectedCode == room.Code;
                // When an activate handler exists, selection comes from the mouse-down path above,
                // so a card click selects only for lists without one.
                if (fantasyTheme.FantasyRoomCard(
                        bounds,
                        fantasyButton,
                        id + ":" + room.Code,
                        selected
                    )
                    && activate == null)
                {
                    select(index);
                }
                PanelRect nameRect = layout.RoomName(innerWidth);
                PanelRect metadataRect = layout.RoomMetadata(innerWidth);

                // Hovered names are brightened, and the shared text color is put back right after
                // the name is drawn.
                Color originalText = fantasyText.normal.textColor;
                if (Hover(bounds))
                {
                    fantasyText.normal.textColor = Color.Lerp(
                        FantasyTheme.Text,
                        Color.white,
                        .18f
                    );
                }
                FantasyLine(
                    new Rect(
                        (float)nameRect.X,
                        bounds.y + (float)nameRect.Y,
                        (float)nameRect.Width,
                        (float)nameRect.Height
                    ),
                    room.Names,
                    fantasyText
                );
                fantasyText.normal.textColor = originalText;

                Rect metadata = new Rect(
                    (float)metadataRect.X,
                    bounds.y + (float)metadataRect.Y,
                    (float)metadataRect.Width,
                    (float)metadataRect.Height
                );
                Color originalMetadata =
                    fantasyMetadata.normal.textColor;
                fantasyMetadata.normal.textColor = selected
                    ? FantasyTheme.Muted
                    : FantasyTheme.Metadata;

                // Rooms with a family show the code and a colored status; others show the code
                // joined to their metadata.
                if (room.Family is FantasyRoomFamily family)
                {
                    using (fantasyTheme.Typography.Use(
                        fantasyMetadata
                    ))
                    {
                        // The code takes its measured width plus padding, but at most 30 percent
                        // of the row, leaving the rest to the status.
                        float codeWidth = Math.Min(
                            metadata.width * .30f,
                            fantasyMetadata.CalcSize(
                                new GUIContent(room.Code)
                            ).x + 10f * density
                        );
                        FantasyLine(
                            new Rect(
                                metadata.x,
                                metadata.y,
                                codeWidth,
                                metadata.height
                            ),
                            room.Code,
                            fantasyMetadata
                        );
                        FantasyRoomStatus(
                            new Rect(
                                metadata.x + codeWidth + 6f * density,
                                metadata.y,
                                metadata.width - codeWidth - 6f * density,
                                metadata.height
                            ),
                            family,
                            room.Status
                        );
                    }
                }
                else
                {
                    FantasyLine(
                        metadata,
                        room.Code + (room.Metadata.Length > 0
                            ? " · " + room.Metadata : ""),
                        fantasyMetadata
                    );
                }
                fantasyMetadata.normal.textColor = originalMetadata;

                // The hover hint repeats the names, code and status or metadata, so text cut off
                // on the card can still be read.
                if (Hover(bounds))
                    fantasyHint = room.Names + "\n" + room.Code
                        + (room.Family is FantasyRoomFamily roomFamily ? " · " + FantasyStatusText(
                            roomFamily,
                            room.Status
                        ) : room.Metadata.Length > 0
                            ? " · " + room.Metadata : "");
            }
            UiEndScroll(workspaceInteractive);
        }

        /// <summary>
        /// Draws a line centered in the rect; finally puts the style's alignment back even if
        /// drawing throws.
        /// </summary>
        void FantasyCenteredLine(Rect rect, string text, GUIStyle style)
        {
            TextAnchor original = style.alignment;
            style.alignment = TextAnchor.MiddleCenter;
            try
            {
                FantasyLine(
                    rect,
                    text,
                    style
                );
            }
            finally { style.alignment = original; }
        }

        /// <summary>
        /// In the classic look a dropdown is a plain button whose label ends with an arrow. In the
        /// fantasy theme a hover sends the hint to the map-draft hover text while the modal is open
        /// and to the workspace hint otherwise.
        /// </summary>
        bool FantasyDropdown(Rect rect, string text, GUIStyle style, string id, bool open = false)
        {
            if (!FantasyWorkspace)
            {
                return Click(rect, text + " ▾", style, source: nameof(FantasyDropdown), line: 63);
            }
            if (Hover(rect, true))
            {
                if (mapDraftModalOpen) mapDraftHover = text;
                else fantasyHint = text;
            }
            return fantasyTheme.DropdownButton(rect, text, style, id, open);
        }

        /// <summary>
        /// Draws one dropdown menu row with centered label text fitted to a single line. A positive
        /// leading overrides the default left inset of 8 × density.
        /// </summary>
        void FantasyDropdownRow(Rect rect, string text, string id, bool selected = false, GUIStyle labelStyle = null, float leading = 0)
        {
            fantasyTheme.MenuRow(rect, selected);
            fantasyTheme.Feedback?.Control(id, rect, selected, false, false, fantasyTheme.PointerVisible(rect));
            GUIStyle style = labelStyle ?? fantasyText;
            TextAnchor anchor = style.alignment;
            Color fore = style.normal.textColor;
            style.alignment = TextAnchor.MiddleCenter;
            style.normal.textColor = Hover(rect) ? Color.Lerp(FantasyTheme.Text, Color.white, .18f) : FantasyTheme.Text;
            float inset = leading > 0 ? leading : 8f * fantasyTheme.Density;
            using (fantasyTheme.Typography.Use(style))
                fantasyTheme.Typography.Draw(new Rect(rect.x + inset, rect.y, rect.width - inset - 8f * fantasyTheme.Density, rect.height),
                    TextFit.SingleLine(text, rect.width - inset - 8f * fantasyTheme.Density, value => style.CalcSize(new GUIContent(value)).x), style);
            // The alignment and color changed for this row are put back, since the style may be
            // the shared text style.
            style.alignment = anchor;
            style.normal.textColor = fore;
            if (Hover(rect))
            {
                if (mapDraftModalOpen) mapDraftPopupHint = text;
                else fantasyHint = text;
            }
        }
    }
}
