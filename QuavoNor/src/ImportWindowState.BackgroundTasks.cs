/*
 * Drives the league draft and bid-trading screens from background tasks. Each starter method
 * stores one task in a field and often sets a next-allowed time to throttle repeats.
 * UpdateMapDraft later collects finished tasks on the calling thread. It applies a result only if
 * the room code, search text or profile id captured at start still matches. The other methods draw
 * IMGUI pieces: the rules article, icon fallbacks, the logout dialog and the invite-copy button.
 * Trading seat proofs live in a dictionary that is saved to and loaded from a file under local
 * application data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;
using Hex;
using Hex.Sound;
using MapMain;
using MapMain.Commands;
using MapMain.Data;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuavoNor.DraftBridge;

internal sealed partial class ImportWindowState
{
    /// <summary>
    /// Switches on the innermost exception's message, so a server code wrapped by task or HTTP
    /// layers still matches. Several codes share one notice: for example "turn_confirmed" and
    /// "revision_conflict" both show the map_draft_conflict text. Any unlisted message falls
    /// through to Error(error).
    /// </summary>
    private static string MapDraftError(Exception error)
    {
        return error.GetBaseException().Message switch
        {
            "exclusion_pool_conflict" => T("map_draft_pool_blocked"),
            "invalid_settings" or "invalid_deck" => T("map_draft_bad_settings"),
            "card_not_owned" => T("map_draft_card_not_owned"),
            "room_full" => T("map_draft_room_full"),
            "invalid_invite" => T("map_draft_bad_invite"),
            "room_started" => T("map_draft_room_started"),
            "setup_incomplete" or "choose_seat" => T("map_draft_complete_setup"),
            "card_not_in_hand" or "turn_confirmed" or "draft_finished" or "revision_conflict" => T("map_draft_conflict"),
            "source_not_found" or "incomplete_result" => T("map_draft_source_missing"),
            "not_a_member" => T("map_draft_access_lost"),
            _ => Error(error)
        };
    }

    /// <summary>
    /// Fetches recent rooms for the stored room proofs, with at most one request in flight and a
    /// 10-second gap between starts.
    /// </summary>
    private void RefreshMapDraftHistory()
    {
        LoadMapDraftTokens();
        int owner = profile?.Id ?? 0;
        // A profile change, including sign-out to owner 0, discards the cached history and clears
        // the throttle, so the new owner's history is requested at once instead of showing the old
        // owner's rooms.
        if (mapDraftHistoryOwner != owner)
        {
            mapDraftHistoryOwner = owner;
            mapDraftHistory = default;
            mapDraftNextHistory = DateTime.MinValue;
        }

        if (mapDraftHistoryWork != null || DateTime.UtcNow < mapDraftNextHistory)
            return;

        // Sends at most 100 code/token pairs, taken in reversed enumeration order of the token
        // dictionary.
        var proofs = mapDraftTokens.Reverse().Take(100)
            .Select(p => new { code = p.Key, token = p.Value }).ToArray();
        var ct = lifetime.Token;
        bool signed = profile != null;
        // The throttle is set before the task starts, so a failed request also waits 10 seconds
        // before retrying.
        mapDraftNextHistory = DateTime.UtcNow.AddSeconds(10);
        mapDraftHistoryWork = Task.Run(async () =>
        {
            // Only a signed-in profile asks for a trading access token; otherwise the call goes
            // out with a null access value.
            string access = signed ? await account.TradingAccess(ct) : null;
            int identity = owner;
            JsonElement response = await MapDraftApi.Call("rooms/recent", new { tokens = proofs }, null, ct, access);
            // The owner id travels with the response so the result can be dropped if the profile
            // changed while the request ran.
            return (identity, response);
        }, ct);
    }

    /// <summary>
    /// Does nothing for a blank query or while a search is running. Otherwise it clears the
    /// previous selection, results, scroll and notice before starting the new search.
    /// </summary>
    private void SearchMapDraftBids()
    {
        var query = mapDraftBidQuery.Trim();
        if (query.Length == 0 || mapDraftBidSearch != null)
            return;
        mapDraftSelectedBid = "";
        mapDraftBidResults = [];
        mapDraftRoomsScroll = default;
        mapDraftNotice = "";
        var ct = lifetime.Token;
        mapDraftBidSearch = Task.Run(async () =>
        {
            SearchItem[] results = await new DraftClient(http).Search(query, ct);
            // The trimmed query is returned with the results so they can be matched against the
            // text box when collected.
            return (query, results);
        }, ct);
    }

    /// <summary>
    /// Polls the public room list, at most one request at a time and at least 10 seconds apart.
    /// </summary>
    private void RefreshMapDraftLobby()
    {
        if (mapDraftLobbyWork != null || DateTime.UtcNow < mapDraftNextLobby)
            return;
        mapDraftNextLobby = DateTime.UtcNow.AddSeconds(10);
        var ct = lifetime.Token;
        mapDraftLobbyWork = Task.Run(
            () => MapDraftApi.Call("rooms", null, null, ct), ct);
    }

    /// <summary>
    /// Each finished task's field is nulled before its result is read, so a throwing task cannot
    /// stay in its field and block every later request of its kind.
    /// </summary>
    private void UpdateMapDraft()
    {
        ApplyMapDraftDefaultPreset();
        if (mapDraftBidSearch is { IsCompleted: true } bidSearch)
        {
            mapDraftBidSearch = null;
            try
            {
                var (query, results) = bidSearch.GetAwaiter().GetResult();
                // Example: the search for "sword" finishes after the box was edited to "swords".
                // The stale results are dropped and no count is shown.
                if (query == mapDraftBidQuery.Trim())
                {
                    mapDraftBidResults = results;
                    mapDraftNotice = T("found", results.Length);
                }
            }
            catch (Exception error)
            {
                mapDraftNotice = MapDraftError(error);
            }
        }

        if (mapDraftLobbyWork is { IsCompleted: true } lobbyWork)
        {
            mapDraftLobbyWork = null;
            try
            {
                mapDraftLobby = lobbyWork.GetAwaiter().GetResult();
            }
            catch (Exception error)
            {
                // The window may close while the poll is draining; stale async
                // failures must never leak into the next draft surface.
                if (visible && mapDraftTab && !mapDraftModalOpen)
                    mapDraftNotice = MapDraftError(error);
            }
        }

        if (mapDraftWork is { IsCompleted: true } work)
        {
            // The settings flag is captured before the flags are reset, so the catch can still
            // tell whether the failed work was a settings save.
            Task<Action> finished = mapDraftWork;
            bool settingsSave = mapDraftSettingsRequest;
            mapDraftWork = null;
            mapDraftSavingSettings = false;
            mapDraftSettingsRequest = false;
            try
            {
                // The work's task yields an Action that runs here on this thread, so its state
                // changes happen outside the background task. A throw from either the request or
                // the action reaches the catch.
                finished.GetAwaiter().GetResult()();
            }
            catch (Exception error)
            {
                mapDraftNotice = MapDraftError(error);
                // After a failed mutation the next room poll waits 3 seconds instead of the usual
                // 1.
                mapDraftNextPoll = DateTime.UtcNow.AddSeconds(3);
                if (settingsSave) mapDraftAutosave.Failed(Now);
            }
        }
        // A queued room creation starts only when no other mutation is pending and the modal is
        // still open. The queue flag is cleared before BeginMapDraft runs.
        if (mapDraftWork == null && mapDraftCreateQueued && visible && mapDraftModalOpen)
        {
            string queued = mapDraftQueuedSource;
            mapDraftCreateQueued = false;
            BeginMapDraft(queued);
        }

        if (mapDraftPoll is { IsCompleted: true } mapPoll)
        {
            mapDraftPoll = null;
            try
            {
                (string polledCode, JsonElement data) = mapPoll.GetAwaiter().GetResult();
                // Poll data for a room the player has since left or switched away from is
                // discarded.
                if (polledCode == mapDraftRoomCode)
                {
                    ApplyMapDraftData(data);
                    mapDraftAutosave.ReadCompleted(mapDraftPollStarted, Now);
                }
            }
            catch (Exception error)
            {
                // Mutating requests own their visible outcome; a concurrent idle
                // refresh should not replace a valid server read with its failure.
                if (mapDraftWork == null) mapDraftNotice = MapDraftError(error);
                mapDraftNextPoll = DateTime.UtcNow.AddSeconds(3);
            }
        }

        if (mapDraftHistoryWork is { IsCompleted: true } history)
        {
            mapDraftHistoryWork = null;
            try
            {
                (int owner, JsonElement response) = history.GetAwaiter().GetResult();
                // History is applied only if the profile that requested it is still the current
                // one.
                if (owner == (profile?.Id ?? 0))
                    mapDraftHistory = response;
            }
            catch (Exception error)
            {
                if (visible && mapDraftTab && !mapDraftModalOpen) mapDraftNotice = MapDraftError(error);
            }
        }

        // The lobby list and history refresh only while the draft tab shows without the room
        // modal.
        if (visible && mapDraftTab && !mapDraftModalOpen)
        {
            RefreshMapDraftHistory();
            RefreshMapDraftLobby();
        }
        AutoSaveMapDraftSettings();
        // A room poll starts only when neither a mutation nor another poll is in flight, so this
        // method never lets a read overlap a write.
        if (visible && mapDraftModalOpen && mapDraftRoomCode.Length > 0 && mapDraftWork == null
            && mapDraftPoll == null && DateTime.UtcNow >= mapDraftNextPoll)
        {
            string code = mapDraftRoomCode;
            string token = MapDraftToken;
            var ct = lifetime.Token;
            // The code and token are captured before the task starts, and the next poll is allowed
            // 1 second after this one begins.
            mapDraftNextPoll = DateTime.UtcNow.AddSeconds(1);
            mapDraftPollStarted = Now;
            mapDraftPoll = Task.Run(async () =>
            {
                var data = await MapDraftApi.Call("rooms/" + code, null, token, ct);
                return (code, data);
            }, ct);
        }
    }

    /// <summary>
    /// Shrinks the shared style until the article fits the panel. It first steps down to size 10.
    /// If the text still overflows, it collapses blank-line paragraph breaks to single newlines,
    /// then steps down to size 8. At size 8 it draws the text whatever its height. The height check
    /// uses the larger of two measurements.
    /// </summary>
    private void DrawMapDraftRules(Rect rect)
    {
        if (FantasyWorkspace)
        {
            DrawFantasyRules(rect);
            return;
        }
        mapDraftRuleBody ??= PanelTheme.Style(12, false, false);
        var body = mapDraftRuleBody;
        // The style object is cached and shared, so its alignment and size are set again on every
        // call.
        body.alignment = TextAnchor.UpperLeft;
        // Fit the article to its measured panel instead of scrolling around text.
        body.fontSize = Math.Max(9, mapDraftSmall.fontSize);
        string text = T("map_draft_rules_article");
        var area = new Rect(rect.x + 6, rect.y + 4, rect.width - 12, rect.height - 8);
        float Height() => Math.Max(TextHeight(text, area.width, body.fontSize),
            body.CalcHeight(new GUIContent(WrapText(text, area.width, body.fontSize, 10)), area.width));
        while (body.fontSize > 10 && Height() > area.height) body.fontSize--;
        if (Height() > area.height) text = text.Replace("\n\n", "\n");
        while (body.fontSize > 8 && Height() > area.height) body.fontSize--;
        DrawLabel(area, text, body);
    }

    /// <summary>
    /// Splits the article on blank lines. Paragraph 0 is the title, paragraphs 1 to 6 are slides
    /// shown one at a time, and an expanded mode shows every paragraph in one scroll view. Panel
    /// height is cached per width and font size: the tallest of slides 1 to 6 plus 170, with a
    /// minimum of 220.
    /// </summary>
    private void DrawFantasyRules(Rect rect)
    {
        mapDraftRuleBody ??= PanelTheme.Style(14, false, false);
        mapDraftRuleHeading ??= PanelTheme.Style(18, true, false);
        var body = mapDraftRuleBody;
        // Rules are reading copy, so they share the match-log baseline floor
        // instead of following the denser overlay toolbar scale.
        body.fontSize = (int)(14 * workspaceTextScale);
        mapDraftRuleHeading.fontSize = (int)(18 * workspaceTextScale);
        if (fantasyRuleParagraphs == null || fantasyRulesLanguage != Plugin.Language)
        {
            fantasyRulesLanguage = Plugin.Language;
            // Setting the width to -1 forces the cached panel height to be measured again for the
            // new language.
            fantasyRuleWidth = -1;
            fantasyRuleParagraphs = T("map_draft_rules_article").Split("\n\n", StringSplitOptions.None);
            fantasyRulesScroll = default;
        }
        var paragraphs = fantasyRuleParagraphs;
        var work = rect;
        bool oldEnabled = GUI.enabled;
        if (fantasyRuleWidth != rect.width || fantasyRuleFont != body.fontSize)
        {
            fantasyRuleWidth = rect.width;
            fantasyRuleFont = body.fontSize;
            float largest = 0;
            // The bounds 1 to Math.Min(7, length) measure only the slide paragraphs, skipping the
            // title and anything past the sixth slide.
            for (int i = 1; i < Math.Min(7, paragraphs.Length); i++)
                largest = Math.Max(largest, WorkspaceParagraph(paragraphs[i], Math.Max(1, rect.width - 74), body).Height);
            fantasyRuleHeight = Math.Max(220, largest + 170);
        }
        work.height = Math.Min(rect.height, fantasyRuleHeight);
        fantasyTheme.WorkPanel(work, FantasyTheme.Metadata);
        DrawSingleLine(new Rect(work.x + 18, work.y + 12, work.width - 260, 30), paragraphs[0], mapDraftRuleHeading);
        if (Click(new Rect(work.xMax - 222, work.y + 12, 204, 32), T(fantasyRulesExpanded ? "fantasy_rules_slides" :
            "fantasy_rules_expand"), button, false, false))
        {
            fantasyRulesExpanded = !fantasyRulesExpanded;
            fantasyRulesScroll = default;
        }
        if (!fantasyRulesExpanded)
        {
            // Collapsed mode shows one slide. The focus index is clamped to 0..5 so it always
            // names one of the six slide keys.
            fantasyRulesFocus = Math.Clamp(fantasyRulesFocus, 0, 5);
            float controlY = work.yMax - 46;
            var previous = new Rect(work.x + 18, controlY, 36, 32);
            var next = new Rect(work.xMax - 54, controlY, 36, 32);
            if (DrawChevron(previous, true, "rules:previous"))
            {
                // Adding 5 modulo 6 steps back with wrap-around: from slide 0 it goes to slide 5.
                fantasyRulesFocus = (fantasyRulesFocus + 5) % 6;
                fantasyRulesScroll = default;
            }
            if (DrawChevron(next, false, "rules:next"))
            {
                fantasyRulesFocus = (fantasyRulesFocus + 1) % 6;
                fantasyRulesScroll = default;
            }
            FantasyCenteredLine(new Rect(previous.xMax + 8, controlY, work.width - 124, 32),
                (fantasyRulesFocus + 1) + " / 6", mapDraftSmall);
            var heading = new Rect(work.x + 22, work.y + 58, work.width - 44, 32);
            FantasyCenteredLine(heading, T(RuleSlideKeys[fantasyRulesFocus]), mapDraftRuleHeading);
            var view = new Rect(work.x + 26, heading.yMax + 16, work.width - 52,
                Math.Max(1, controlY - heading.yMax - 26));
            // If the article has fewer paragraphs than slides, ElementAtOrDefault returns null and
            // an empty slide is shown.
            string paragraph = paragraphs.ElementAtOrDefault(fantasyRulesFocus + 1) ?? "";
            float textHeight = WorkspaceParagraph(paragraph, view.width - 22, body).Height;
            fantasyRulesScroll = UiScroll(view, fantasyRulesScroll,
                new Rect(0, 0, view.width - 18, Math.Max(view.height, textHeight + 8)), false, true,
                GUI.skin.horizontalScrollbar, scrollbar, GUI.skin.scrollView, "DrawFantasyRules", 50);
            DrawLabel(new Rect(4, 4, view.width - 30, textHeight), paragraph, body);
            UiEndScroll(oldEnabled);
            GUI.enabled = oldEnabled;
            return;
        }
        // Each paragraph takes 40 units for its heading and gap plus its wrapped height.
        // Paragraphs past the sixth reuse the last slide heading through Math.Min(5, i - 1).
        var viewport = new Rect(work.x + 12, work.y + 56, work.width - 24, work.height - 68);
        float width = viewport.width - 42;
        float contentHeight = 8;
        for (int i = 1; i < paragraphs.Length; i++)
            contentHeight += 40 + WorkspaceParagraph(paragraphs[i], width, body).Height;
        fantasyRulesScroll = UiScroll(viewport, fantasyRulesScroll,
            new Rect(0, 0, viewport.width - 18, Math.Max(viewport.height, contentHeight)), false, true,
            GUI.skin.horizontalScrollbar, scrollbar, GUI.skin.scrollView, "DrawFantasyRules", 55);
        float y = 8;
        for (int i = 1; i < paragraphs.Length; i++)
        {
            float height = WorkspaceParagraph(paragraphs[i], width, body).Height;
            DrawSingleLine(new Rect(10, y, width, 26), T(RuleSlideKeys[Math.Min(5, i - 1)]), mapDraftRuleHeading);
            DrawLabel(new Rect(10, y + 30, width, height), paragraphs[i], body);
            y += 40 + height;
        }
        UiEndScroll(oldEnabled);
        GUI.enabled = oldEnabled;
    }

    /// <summary>
    /// Uses the atlas speaker icon when the fantasy workspace provides one. Otherwise it draws a
    /// speaker from filled rectangles on a 28-unit grid scaled by the rect width, so a 28-pixel
    /// button gives s = 1.
    /// </summary>
    private bool DrawSoundButton(Rect rect)
    {
        if (FantasyWorkspace && fantasyTheme.TryAtlasButton(rect, "atlas6_speaker", button, "feedback-settings",
                out bool pressed))
        {
            if (Hover(rect)) fantasyHint = T("feedback_title");
            return pressed;
        }
        fantasyTheme.InputSurface(rect);
        var color = Hover(rect) ? FantasyTheme.Text : FantasyTheme.Muted;
        float s = rect.width / 28f;
        PanelTheme.Fill(new Rect(rect.x + 6 * s, rect.y + 11 * s, 4 * s, 7 * s), color);
        // Five cone columns grow taller as they move right: 7, 9, 11, 13 and 15 units, each
        // starting one unit higher.
        for (int i = 0; i < 5; i++)
            PanelTheme.Fill(new Rect(rect.x + (10 + i) * s, rect.y + (11 - i) * s, s, (7 + 2 * i) * s), color);
        // The sound-wave arc pushes x outward by 3·sin(iπ/7), which is zero at both ends and
        // largest near the middle dots.
        for (int i = 0; i < 8; i++)
            PanelTheme.Fill(new Rect(rect.x + (18 + MathF.Sin(i * MathF.PI / 7) * 3) * s,
                rect.y + (8 + i * 1.6f) * s, s, s * 1.5f), color);
        if (Hover(rect)) fantasyHint = T("feedback_title");
        return UiHit(rect, new GUIContent(""), linkHit, "feedback-settings",
            FantasyCue.Open, true, "DrawSoundButton", 17);
    }

    /// <summary>
    /// Scales the dialog by screen height against 1080, clamped to 0.65–1.5, so a 720-pixel screen
    /// gives about 0.667. Escape or a click outside the box closes it and consumes the event.
    /// </summary>
    private void DrawLogoutConfirm()
    {
        if (!logoutConfirmOpen) return;
        float s = Math.Clamp(Screen.height / 1080f, 0.65f, 1.5f);
        float w = Math.Min(Screen.width - 24, 440 * s);
        var box = new Rect((Screen.width - w) / 2, (Screen.height - 210 * s) / 2, w, 210 * s);
        var e = Event.current;
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape ||
            e.type == EventType.MouseDown && !box.Contains(UiPointer))
        {
            logoutConfirmOpen = false;
            e.Use();
            return;
        }
        bool oldEnabled = GUI.enabled;
        GUI.enabled = visible;
        // Dims the whole screen behind the modal box.
        PanelTheme.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, 0.7f));
        fantasyTheme.FantasyModal(box);
        DrawLabel(new Rect(box.x + 34 * s, box.y + 40 * s, w - 68 * s, 66 * s), T("logout_question"), fantasyText);
        float buttonW = (w - 78 * s) / 2;
        if (fantasyTheme.FantasyButton(new Rect(box.x + 34 * s, box.y + 132 * s, buttonW, 38 * s), T("logout_confirm"),
            fantasyButton, "logout-confirm", true))
        {
            logoutConfirmOpen = false;
            // The cached avatar task is dropped when logout starts.
            avatarTask = null;
            var ct = lifetime.Token;
            logoutTask = Task.Run(() => account.Logout(ct), ct);
        }
        if (fantasyTheme.FantasyButton(new Rect(box.x + 44 * s + buttonW, box.y + 132 * s, buttonW, 38 * s),
            T("logout_cancel"), fantasyButton, "logout-cancel"))
            logoutConfirmOpen = false;
        GUI.enabled = oldEnabled;
        // Leftover mouse, key and scroll events are consumed so controls under the modal do not
        // react while it is open.
        if (e.isMouse || e.type is EventType.KeyDown or EventType.KeyUp or EventType.ScrollWheel)
            e.Use();
    }

    /// <summary>
    /// For 3 seconds after a copy, the confirmation text replaces the button. The shared style's
    /// colour is swapped only for that draw and then restored.
    /// </summary>
    private void DrawTradeInvite(Rect rect)
    {
        if (Now < tradeInviteCopiedUntil)
        {
            var oldColor = fantasySmall.normal.textColor;
            fantasySmall.normal.textColor = FantasyTheme.Success;
            FantasyCenteredLine(rect, T("trade_invite_copied"), fantasySmall);
            fantasySmall.normal.textColor = oldColor;
            return;
        }
        if (fantasyTheme.FantasyButton(rect, T("map_draft_invite"), fantasyButton, "trade:invite"))
        {
            // The copied invite link is the current endpoint, then "/bid/", then the trade room
            // code.
            GUIUtility.systemCopyBuffer = PluginEndpoint.Current + "/bid/" + tradeCode;
            tradeInviteCopiedUntil = Now + 3;
            FeedbackCopied("trade-invite:" + tradeCode);
        }
    }

    /// <summary>
    /// Places a centred caption 30 units above the input. Hovering either the caption or the input
    /// shows the help text. The shared style's alignment is restored afterwards.
    /// </summary>
    private void CenterSettingCaption(Rect input, string text, string help)
    {
        var label = new Rect(input.x, input.y - 30, input.width, 24);
        var oldAlignment = mapDraftSmall.alignment;
        mapDraftSmall.alignment = TextAnchor.MiddleCenter;
        DrawSingleLine(label, text, mapDraftSmall);
        mapDraftSmall.alignment = oldAlignment;
        if (Hover(label, true) || Hover(input, true))
            mapDraftHover = T(help);
    }

    private void DrawQuestion(Rect rect)
    {
        questionStyle ??= PanelTheme.Style(28, true, true);
        // The font size follows 42% of the rect height, with a minimum of 14.
        questionStyle.fontSize = (int)Math.Max(14, rect.height * 0.42f);
        UiText(rect, new GUIContent("?"), questionStyle);
    }

    /// <summary>
    /// Draws an arc of 24 two-pixel dots with radius a quarter of the smaller side, plus a corner
    /// tick as its arrowhead.
    /// </summary>
    private void DrawResetArrow(Rect rect)
    {
        // The classic arc is only the missing-atlas fallback.
        if (FantasyWorkspace && fantasyTheme.HasAtlas6("atlas6_reset"))
            return;
        float radius = Math.Min(rect.width, rect.height) * 0.25f;
        var center = rect.center;
        var color = Hover(rect) ? FantasyTheme.Text : FantasyTheme.Heading;
        for (int i = 0; i < 24; i++)
        {
            // Angles run from 0.15π at i = 0 to about 1.73π at i = 23, leaving a gap near the
            // right side where the arrowhead sits.
            float angle = (i / 24f * 1.65f + 0.15f) * MathF.PI;
            PanelTheme.Fill(new Rect(center.x + MathF.Cos(angle) * radius - 1,
                center.y + MathF.Sin(angle) * radius - 1, 2, 2), color);
        }
        PanelTheme.Fill(new Rect(center.x + radius - 6, center.y - 8, 7, 2), color);
        PanelTheme.Fill(new Rect(center.x + radius, center.y - 8, 2, 7), color);
    }

    /// <summary>
    /// Uses the atlas arrow when available. Otherwise it draws nine dots around the centre: the
    /// middle dot sits 2s to one side and the end dots 2s to the other, with the side picked by
    /// left.
    /// </summary>
    private bool DrawChevron(Rect rect, bool left, string id)
    {
        if (fantasyTheme.TryAtlasButton(rect, left ? "atlas6_arrow_left" : "atlas6_arrow_right",
                button, id, out bool pressed)) return pressed;
        bool hit = fantasyTheme.FantasyButton(rect, "", button, id, false, false, "input_field");
        float s = rect.height / 32f;
        var color = Hover(rect) ? FantasyTheme.Text : FantasyTheme.Heading;
        for (int i = 0; i < 9; i++)
            PanelTheme.Fill(new Rect(rect.center.x + (left ? 1 : -1) * (Math.Abs(i - 4) - 2) * s,
                rect.center.y + (i - 4) * s, 2 * s, 2 * s), color);
        return hit;
    }

    /// <summary>
    /// Trading counts as busy while a command runs, a command is queued, or a resync is pending.
    /// </summary>
    private bool TradingCommandBusy => tradeWorkCommand || tradeQueued != null || tradeNeedsResync;
    private string TradeStore => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavoNor", "trading.dat");
    private TradingClient Trader => new(http);
    /// <summary>
    /// Returns null when no seat proof is stored for the current trade code.
    /// </summary>
    private string TradeToken => tradeSeats.TryGetValue(tradeCode, out string? v) ? v : null;

    /// <summary>
    /// Writes the whole seat dictionary through WindowsDataProtection.Transform into a temporary
    /// file. The temporary file then replaces the store in one move, so a failed write leaves the
    /// previous file in place. Any failure only sets the notice.
    /// </summary>
    private void SaveTradeSeats()
    {
        try
        {
            // Store board-per-board: a new draft must not revoke an older player
            // board's proof, which its launched simulator still needs.
            Directory.CreateDirectory(Path.GetDirectoryName(TradeStore)!);
            string tmp = TradeStore + ".tmp";
            File.WriteAllBytes(tmp, WindowsDataProtection.Transform(
                JsonSerializer.SerializeToUtf8Bytes(tradeSeats), true));
            File.Move(tmp, TradeStore, true);
        }
        catch { tradeNotice = T("trade_store_failed"); }
    }

    /// <summary>
    /// Runs one trade task at a time. While work is running, a command is kept in tradeQueued only
    /// if the running work is not a command and nothing is queued yet. Later commands and all
    /// refreshes started during that time are dropped.
    /// </summary>
    private void TradeRun(Func<Task<Action>> work, bool command = false)
    {
        if (tradeWork != null)
        {
            // A refresh must not strand a local reservation; final resync replaces it.
            if (command && !tradeWorkCommand && tradeQueued == null) tradeQueued = work;
            return;
        }
        tradeWorkCommand = command;
        tradeWork = Task.Run(work, lifetime.Token);
    }

    private void OpenTrading()
    {
        // A nickname from the profile fills an empty field on every open, preferring the game
        // nickname over the account name.
        if (tradeNick.Length == 0 && profile != null)
            tradeNick = string.IsNullOrWhiteSpace(profile.GameNickname) ? profile.Name : profile.GameNickname;
        // Stored seats load only on the first open, and only entries with a six-character code and
        // a GUID-shaped proof are kept.
        if (tradeOpened) return;
        tradeOpened = true;
        try
        {
            if (File.Exists(TradeStore))
            {
                var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    WindowsDataProtection.Transform(File.ReadAllBytes(TradeStore), false));
                if (saved != null)
                    foreach (var seat in saved)
                        if (seat.Key.Length == 6 && Guid.TryParse(seat.Value, out _))
                            tradeSeats[seat.Key] = seat.Value;
            }
        }
        catch { tradeNotice = T("trade_store_failed"); }
        LoadTradeList();
    }

    /// <summary>
    /// Reads presets, public rooms and, for a signed-in profile with an access token, the player's
    /// own rooms, one after another. The returned action then assigns them.
    /// </summary>
    private void LoadTradeList()
    {
        var ct = lifetime.Token;
        int identity = profile?.Id ?? 0;
        TradeRun(async () =>
        {
            JsonElement presets = await Trader.Call("/api/bid/presets", null, null, ct);
            JsonElement list = await Trader.Call("/api/bid/rooms", null, null, ct);
            string? access = identity > 0 ? await account.TradingAccess(ct) : null;
            JsonElement mine = access == null ? default
                : await Trader.Call("/api/bid/rooms/my", null, null, ct, access);
            return () =>
            {
                tradePresets = presets;
                // The first preset is selected automatically when none is chosen and the list is
                // not empty.
                if (tradePreset < 0 && TradeJson.Items(presets).Length > 0) tradePreset = 0;
                tradeRooms = TradeJson.Get(list, "rooms");
                // The player's own rooms and the consent flag apply only if the profile did not
                // change during the request. Consent is needed when a signed-in profile got no
                // access token.
                if (identity == (profile?.Id ?? 0))
                {
                    tradeMine = TradeJson.Get(mine, "rooms");
                    tradeNeedsConsent = identity > 0 && access == null;
                }
                tradeNextList = DateTime.UtcNow.AddSeconds(10);
            };
        });
    }
}
