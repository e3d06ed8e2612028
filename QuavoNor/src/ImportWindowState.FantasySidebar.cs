/*
 * Draws the add-on's in-game side panel with Unity IMGUI and supplies the small widgets it is
 * built from. DrawFantasySidebar runs every frame and must come first: it lazily creates the
 * shared GUIStyle fields, sets fantasyTheme.Density and rescales fonts and colours. It then draws
 * the header, account block and tabs, and hands off to the generator, trading or map-draft section
 * before drawing the footer and tooltip. The helper widgets borrow those shared styles, changing
 * colour, alignment or font size for one draw and restoring them afterwards. Per-frame state that
 * passes between calls includes fantasyHint, sliderDragId, and the tradeTyping/typing focus
 * fields.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace QuavoNor.DraftBridge {
  sealed partial class ImportWindowState {
    /// <summary>
    /// Shrinks the rect to the text width plus a 34*density icon slot, capping the text width so
    /// both still fit the given width. At density 1 and width 200, text measuring 250 gives
    /// textWidth 166 and keeps width 200, while text measuring 100 gives width 134. The 26-pixel
    /// icon sits 8 pixels after the text, centred vertically.
    /// </summary>
    bool FantasyActionLink(Rect rect, string text, string id) {
      float density = fantasyTheme.Density;
      float textWidth = Mathf.Min(rect.width - 34f * density, fantasySmall.CalcSize(new GUIContent(text)).x);
      rect.width = textWidth + 34f * density;
      Rect icon = new Rect(rect.x + textWidth + 8f * density, rect.center.y - 13f * density, 26f * density, 26f * density);
      fantasyTheme.ActionIcon(icon, "icon_external", Hover(rect, false));
      // fantasySmall is shared by every widget, so its colour and alignment are saved here and put
      // back after drawing; otherwise later text this frame would inherit them.
      Color oldColor = fantasySmall.normal.textColor;
      fantasySmall.normal.textColor = Hover(rect, false) ? FantasyTheme.Text : FantasyTheme.Heading;
      TextAnchor oldAlignment = fantasySmall.alignment;
      fantasySmall.alignment = TextAnchor.MiddleLeft;
      FantasyLine(new Rect(rect.x, rect.y, rect.width - 34f * density, rect.height), text, fantasySmall);
      fantasySmall.alignment = oldAlignment;
      fantasySmall.normal.textColor = oldColor;
      // The hit test uses the shrunk rect, so clicks in the empty space right of the link do
      // nothing.
      return UiHit(rect, GUIContent.none, linkHit, id, FantasyCue.Movement);
    }
    /// <summary>
    /// fantasyHint is cleared at the start of every sidebar frame, so this hint lasts only while
    /// the pointer stays over the link.
    /// </summary>
    void FantasyWebsiteLink(Rect rect, string text, string url, string id) {
      if (FantasyActionLink(rect, text, id)) Application.OpenURL(url);
      if (Hover(rect, false)) fantasyHint = text;
    }

    /// <summary>
    /// A segmented switch that accepts both clicks and drags, and returns the possibly changed
    /// index; the caller must store that result.
    /// </summary>
    int FantasyModeSwitch(Rect rect, string[] captions, int selected, string id) {
      Event e = Event.current;
      // sliderDragId names the single switch that owns a drag. It is cleared on any event while
      // the left button is up, so a released press can never keep dragging. It is taken on a left
      // MouseDown inside this rect.
      if (!Input.GetMouseButton(0)) sliderDragId = "";
      if (GUI.enabled && Hover(rect, false) && e.type == EventType.MouseDown && e.button == 0) sliderDragId = id;
      if (GUI.enabled && sliderDragId == id && e.type == EventType.MouseDrag) {
        int index = FantasySegmentGeometry.Index(rect.width, captions.Length, UiPointer.x - rect.x);
        // Feedback plays only when the dragged index actually changes, not on every MouseDrag
        // event. Use() consumes the drag so nothing else reacts to it.
        if (index != selected) { selected = index; fantasyTheme.Feedback?.Click(id + ":drag", FantasyCue.Toggle); }
        e.Use();
      }
      fantasyTheme.SliderSurface(rect, captions.Length, selected, id, Now);
      // Segments have equal widths: 300 pixels with 3 captions gives 100 each, so segment 1 spans
      // x+100 to x+200.
      float width = rect.width / captions.Length;
      for (int i = 0; i < captions.Length; i++) {
        Rect item = new Rect(rect.x + i * width, rect.y, width, rect.height);
        Color old = fantasySmall.normal.textColor;
        // The selected caption uses Heading colour, a hovered one Text, and the rest Muted.
        fantasySmall.normal.textColor = i == selected ? FantasyTheme.Heading : Hover(item, false) ? FantasyTheme.Text : FantasyTheme.Muted;
        FantasyCenteredLine(new Rect(item.x + 8f * fantasyTheme.Density, item.y, item.width - 16f * fantasyTheme.Density, item.height), captions[i], fantasySmall);
        fantasySmall.normal.textColor = old;
        // Clicking the already selected segment plays the Movement cue, and any other segment
        // plays Toggle.
        if (UiHit(item, GUIContent.none, linkHit, id + ":" + i, i == selected ? FantasyCue.Movement : FantasyCue.Toggle))
          selected = i;
      }
      return selected;
    }

    /// <summary>
    /// Temporarily sets the shared input style to a density-scaled size of 17. The finally block
    /// restores it even if TradeLobbyInput throws.
    /// </summary>
    string FantasyTradeInput(Rect rect, string id, string value, int max, string placeholder = "") {
      int old = field.fontSize;
      field.fontSize = FantasyTheme.Type.Size(17, fantasyTheme.Density);
      try { return TradeLobbyInput(rect, id, value, max, placeholder, true); }
      finally { field.fontSize = old; }
    }

    /// <summary>
    /// An input with a square 40*density button on its right, leaving a 6*density gap. submit is
    /// true for a button click or for Enter pressed in this field. While busy, both are disabled
    /// and the button shows an ellipsis with the input_field icon.
    /// </summary>
    string FantasySearchRow(Rect rect, string id, string value, int max, bool busy, bool requireText, out bool submit) {
      float density = fantasyTheme.Density;
      bool outer = GUI.enabled;
      GUI.enabled = outer && !busy;
      // Enter counts only when this row's id is the field currently being typed into, read from
      // this frame's event.
      bool enter = GUI.enabled && tradeTyping == id && Event.current.type == EventType.KeyDown
        && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
      value = FantasyTradeInput(new Rect(rect.x, rect.y, rect.width - 46f * density, rect.height), id, value, max, T("hint"));
      // Recomputed after the input is drawn, so the button reflects the text typed this frame.
      // When requireText is set, text that is only whitespace disables submitting.
      GUI.enabled = outer && !busy && (!requireText || value.Trim().Length > 0);
      submit = fantasyTheme.FantasyButton(new Rect(rect.xMax - 40f * density, rect.y, 40f * density, rect.height), busy ? "…" : "", fantasyButton, id + ":search", asset: busy ? "input_field" : "icon_search")
        || (enter && GUI.enabled);
      GUI.enabled = outer;
      return value;
    }

    /// <summary>
    /// The label takes 92*density and the input starts at 100*density. Input goes straight into
    /// tradeNick, limited to 50 characters.
    /// </summary>
    void FantasyNickRow(Rect rect, string id) {
      float density = fantasyTheme.Density;
      FantasyLine(new Rect(rect.x, rect.y + 8f * density, 92f * density, rect.height - 8f * density), T("trade_nick"), fantasySmall);
      tradeNick = FantasyTradeInput(new Rect(rect.x + 100f * density, rect.y, rect.width - 100f * density, rect.height), id, tradeNick, 50);
    }

    void FantasyNotice(Rect rect, string text, FantasyRoomTone tone = FantasyRoomTone.Neutral) {
      Color old = fantasySmall.normal.textColor;
      fantasySmall.normal.textColor = FantasyTone(tone);
      fantasyTheme.Typography.Draw(rect, FantasyFitTwo(text, rect.width, fantasySmall), fantasySmall);
      fantasySmall.normal.textColor = old;
    }

    /// <summary>
    /// Empty text is never an error. Otherwise text counts as an error when it exactly matches the
    /// translation of any FantasyErrorKeys entry, or starts ordinally with the translated failed
    /// prefix.
    /// </summary>
    static bool FantasyError(string text) => text.Length > 0 && (
      FantasyErrorKeys.Any(key => text == T(key))
      || text.StartsWith(T("failed", ""), StringComparison.Ordinal));

    void DrawFantasySidebar(Rect bounds) {
      // Only bounds.x is added, so layout Y values are used without shifting.
      Rect R(PanelRect value) => new Rect(bounds.x + (float)value.X, (float)value.Y, (float)value.Width, (float)value.Height);
      // The app's GUI colours are captured before the Colors scope changes them, so the diagnostic
      // log can report them.
      Color appTint = GUI.color, appContent = GUI.contentColor, appBackground = GUI.backgroundColor;
      using var _ = new FantasyTheme.Colors();
      using var bodyScope = fantasyTheme.Typography.BodyScope();
      // GUI.enabled is captured once and restored after each section, because account, tabs and
      // content all change it.
      bool enabled = GUI.enabled;
      // Density comes from the layout for this panel size and is pushed to the theme, so every
      // helper scales by it.
      FantasySidebarLayout layout = new FantasySidebarLayout(bounds.width, bounds.height);
      float density = (float)layout.Density;
      fantasyTheme.Density = density;
      fantasyHint = "";
      // Styles are created only once, but their font sizes and colours are reassigned every frame.
      // This lets a size change take effect and undoes any leftover change from a helper.
      fantasyText ??= PanelTheme.Style(15);
      fantasySmall ??= PanelTheme.Style(15);
      fantasyTitle ??= PanelTheme.Style(24, true);
      fantasyHeading ??= PanelTheme.Style(19, true);
      fantasyButton ??= PanelTheme.Style(17, false, true);
      fantasyBrand ??= PanelTheme.Style(27, true);
      fantasyNumber ??= PanelTheme.Style(27, true, true);
      fantasyMetadata ??= PanelTheme.Style(15);
      fantasyNick ??= PanelTheme.Style(17, false, true);
      fantasyPlayerCaption ??= PanelTheme.Style(14, false, true);
      fantasyDelta ??= PanelTheme.Style(17, false, true);
      fantasyPrimary ??= PanelTheme.Style(19, true, true);
      fantasyCount ??= PanelTheme.Style(15, false, true);
      fantasyText.fontSize = FantasyTheme.Type.Size(17, density);
      fantasySmall.fontSize = FantasyTheme.Type.Size(15, density);
      fantasyTitle.fontSize = FantasyTheme.Type.Size(24, density);
      fantasyHeading.fontSize = FantasyTheme.Type.Size(19, density);
      fantasyButton.fontSize = FantasyTheme.Type.Size(17, density);
      fantasyBrand.fontSize = FantasyTheme.Type.Size(27, density);
      fantasyNumber.fontSize = FantasyTheme.Type.Size(27, density);
      fantasyMetadata.fontSize = FantasyTheme.Type.Size(15, density);
      fantasyNick.fontSize = FantasyTheme.Type.Size(17, density);
      fantasyPlayerCaption.fontSize = FantasyTheme.Type.Size(14, density);
      fantasyDelta.fontSize = FantasyTheme.Type.Size(17, density);
      fantasyPrimary.fontSize = FantasyTheme.Type.Size(19, density);
      fantasyCount.fontSize = FantasyTheme.Type.Size(15, density);
      fantasyCount.alignment = TextAnchor.MiddleRight;
      fantasyMetadata.normal.textColor = fantasyCount.normal.textColor = FantasyTheme.Metadata;
      fantasyNick.normal.textColor = FantasyTheme.Text;
      fantasyPlayerCaption.normal.textColor = FantasyTheme.Muted;
      fantasyDelta.normal.textColor = FantasyTheme.Muted;
      fantasyText.normal.textColor = FantasyTheme.Text;
      fantasySmall.normal.textColor = FantasyTheme.Muted;
      fantasyTitle.normal.textColor = fantasyHeading.normal.textColor = fantasyBrand.normal.textColor = FantasyTheme.Heading;
      fantasyNumber.normal.textColor = FantasyTheme.Gold;
      fantasyButton.normal.textColor = FantasyTheme.Text;
      fantasyPrimary.normal.textColor = PanelTheme.Rgb(0x100C07);
      // Logs each named style once, together with the app's colours, while the typography
      // diagnostic is still pending.
      if (fantasyTheme.Typography.DiagnosticPending)
        fantasyTheme.Typography.LogOnce(appTint, appContent, appBackground,
          ("body", fantasyText), ("secondary", fantasySmall), ("metadata", fantasyMetadata), ("title", fantasyTitle),
          ("section", fantasyHeading), ("brand", fantasyBrand), ("number", fantasyNumber), ("button", fantasyButton),
          ("primary", fantasyPrimary), ("nick", fantasyNick), ("caption", fantasyPlayerCaption), ("delta", fantasyDelta),
          ("count", fantasyCount), ("input", field));

      fantasyTheme.FantasyPanel(bounds);
      Rect headerRect = R(layout.Header);
      // The logo is 116*density square, and the header text column starts 10*density past it.
      DrawLogo(new Rect(headerRect.x, headerRect.y, 116f * density, 116f * density));
      float textX = headerRect.x + 126f * density;
      using (fantasyTheme.Typography.Use(fantasyButton)) {
        FontStyle oldStyle = fantasyButton.fontStyle;
        fantasyButton.fontStyle = FontStyle.Bold;
        // RU and EN are measured in bold, their widest state, and the slash in normal weight, each
        // with 4*density padding. The button is at least 78*1.07*density wide, about 83.5 at
        // density 1. It ends 70*density from the right edge, clear of the collapse and close
        // buttons.
        float leftWidth = Mathf.Ceil(fantasyButton.CalcSize(new GUIContent("RU")).x + 4f * density);
        float rightWidth = Mathf.Ceil(fantasyButton.CalcSize(new GUIContent("EN")).x + 4f * density);
        fantasyButton.fontStyle = FontStyle.Normal;
        float separatorWidth = Mathf.Ceil(fantasyButton.CalcSize(new GUIContent("/")).x + 4f * density);
        fantasyButton.fontStyle = oldStyle;
        float segmentWidth = Mathf.Max(78f * density * 1.07f, leftWidth + separatorWidth + rightWidth + 14f * density);
        Rect language = new Rect(headerRect.xMax - 70f * density - segmentWidth, headerRect.y + 3f * density, segmentWidth, 29f * density);
        FantasyLine(new Rect(textX, headerRect.y, Mathf.Max(0f, language.x - textX - 8f * density), 34f * density), T("fantasy_brand"), fantasyBrand);
        // The button has no caption of its own; the three labels are drawn over it. Any language
        // other than ru switches to ru.
        if (fantasyTheme.FantasyButton(language, "", fantasyButton, "language"))
          Plugin.SetLanguage(Plugin.Language == "ru" ? "en" : "ru");
        // leftX centres the three labels as one group on the button, and the active language is
        // drawn in bold.
        float leftX = language.center.x - (leftWidth + separatorWidth + rightWidth) / 2f;
        fantasyButton.fontStyle = Plugin.Language == "ru" ? FontStyle.Bold : FontStyle.Normal;
        FantasyCenteredLine(new Rect(leftX, language.y, leftWidth, language.height), "RU", fantasyButton);
        fantasyButton.fontStyle = FontStyle.Normal;
        FantasyCenteredLine(new Rect(leftX + leftWidth, language.y, separatorWidth, language.height), "/", fantasyButton);
        fantasyButton.fontStyle = Plugin.Language == "en" ? FontStyle.Bold : FontStyle.Normal;
        FantasyCenteredLine(new Rect(leftX + leftWidth + separatorWidth, language.y, rightWidth, language.height), "EN", fantasyButton);
        fantasyButton.fontStyle = oldStyle;
      }
      Rect collapseRect = new Rect(headerRect.xMax - 66f * density, headerRect.y + 3f * density, 29f * density, 29f * density);
      Rect closeRect = new Rect(headerRect.xMax - 32f * density, headerRect.y + 3f * density, 29f * density, 29f * density);
      // Collapse and close both call ClosePanel and differ only in their hints.
      if (fantasyTheme.IconButton(collapseRect, "icon_collapse", fantasyButton, "collapse")) ClosePanel();
      if (fantasyTheme.IconButton(closeRect, "icon_close", fantasyButton, "close")) ClosePanel();
      if (collapseRect.Contains(UiPointer)) fantasyHint = T("fantasy_collapse");
      if (closeRect.Contains(UiPointer)) fantasyHint = T("fantasy_close");
      FantasyLine(new Rect(textX, headerRect.y + 35f * density, headerRect.xMax - textX, 21f * density), T("fantasy_version", "0.5.20"), fantasySmall);
      // Downloading takes priority, then a missing bootstrap when an offer exists, then the
      // updateStatus key. The text is red when a restart is needed or an offer exists, green for
      // update_latest, and muted otherwise.
      string updateText = updateDownload != null ? "update_downloading" : updateOffer != null && !BootstrapPresent ? "update_bootstrap_missing" : updateStatus;
      fantasySmall.normal.textColor = restartRequired || updateOffer != null ? FantasyTheme.Error
        : updateStatus == "update_latest" ? FantasyTheme.Success : FantasyTheme.Muted;
      // The width leaves 36*density on the right for the sound button, and the offered version is
      // passed as the argument, or empty when there is no offer.
      FantasyLine(new Rect(textX, headerRect.y + 57f * density, Mathf.Max(1f, headerRect.xMax - 36f * density - textX), 21f * density), T(updateText, updateOffer?.Release.Version ?? ""), fantasySmall);
      fantasySmall.normal.textColor = FantasyTheme.Muted;
      if (fantasyTheme.FantasyButton(new Rect(textX, headerRect.y + 79f * density, headerRect.xMax - textX, 21f * density),
        (Plugin.ShowAtStartup ? "☑ " : "☐ ") + T("show_startup"), fantasySmall, "startup")) {
        Plugin.SetShowAtStartup(!Plugin.ShowAtStartup); status = T("startup_saved");
      }
      // Opening sound settings clears text focus so keystrokes don't go to a field behind it.
      if (DrawSoundButton(new Rect(headerRect.xMax - 30f * density, headerRect.y + 55f * density, 28f * density, 28f * density))) {
        feedbackSettingsOpen = true; tradeTyping = ""; typing = false;
      }
      DrawFantasyAccount(R(layout.Account), density, enabled);
      GUI.enabled = enabled;

      Rect tabsRect = R(layout.Tabs);
      // The tabs split 45/25/30 percent: a width of 400 gives 180, 100 and 120.
      float generatorWidth = tabsRect.width * 0.45f, tradeWidth = tabsRect.width * 0.25f;
      // The generator tab is active only when neither other tab is. Selecting it clears focus and
      // runs SearchGeneratorOnOpen.
      if (fantasyTheme.FantasyTab(new Rect(tabsRect.x, tabsRect.y, generatorWidth, tabsRect.height), T("import_tab"), fantasyButton, "tab:generator", !tradingTab && !mapDraftTab)) { mapDraftTab = false; tradingTab = false; tradeTyping = ""; typing = false; SearchGeneratorOnOpen(); }
      if (fantasyTheme.FantasyTab(new Rect(tabsRect.x + generatorWidth, tabsRect.y, tradeWidth, tabsRect.height), T("trade_tab"), fantasyButton, "tab:trade", tradingTab && !mapDraftTab)) {
        mapDraftTab = false; tradingTab = true; settingsListOpen = baseListOpen = false; tradeTyping = ""; typing = false; OpenTrading();
      }
      if (fantasyTheme.FantasyTab(new Rect(tabsRect.x + generatorWidth + tradeWidth, tabsRect.y, tabsRect.width - generatorWidth - tradeWidth, tabsRect.height), T("map_draft_tab"), fantasyButton, "tab:draft", mapDraftTab)) {
        SelectMapDraftTab();
      }

      Rect title = R(layout.Title);
      FantasyLine(title, T(mapDraftTab ? "map_draft_tab" : tradingTab ? "trade_tab" : "import_tab"), fantasyTitle);
      // The website link appears only in the trading lobby, before a trade code exists, and takes
      // the right 52 percent of the title row.
      if (tradingTab && !mapDraftTab && tradeCode.Length == 0)
        FantasyWebsiteLink(new Rect(title.x + title.width * 0.48f, title.y, title.width * 0.52f, title.height), T("trade_website"), PluginEndpoint.Current + "/bid", "trade:website");
      fantasyTheme.Rule(new Rect(title.x, title.yMax, title.width, 1f * density));
      // Map draft wins over trading. Trading shows the lobby without a code and the room with one.
      // contentRect, which ends 24*density above the footer, is used only by the room.
      if (mapDraftTab || tradingTab) {
        Rect contentRect = new Rect(title.x, title.yMax + 14f * density, title.width, (float)layout.Footer.Y - title.yMax - 24f * density);
        if (mapDraftTab) DrawFantasyMapDraftLanding(bounds, layout);
        else if (tradeCode.Length == 0) DrawFantasyTradingLobby(bounds, layout);
        else DrawTradingRoom(contentRect);
      } else DrawFantasyGenerator(bounds, layout, density, enabled);
      GUI.enabled = enabled;

      DrawFantasyContacts(R(layout.Footer), density);
      DrawFantasyTooltip(bounds, layout, density);
      // Flushed only after every section has drawn, so the diagnostic covers the whole frame.
      fantasyTheme.Typography.FlushDiagnostic();

      GUI.enabled = enabled;
      Event e = Event.current;
      // Mouse and scroll events over the panel are consumed so they don't reach the game beneath.
      // While generationCode, mapDraftContextCode or the map-draft modal is active, they are left
      // unconsumed.
      if ((generationCode == null && mapDraftContextCode == null && !mapDraftModalOpen && bounds.Contains(UiPointer))
        && e.type is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag or EventType.ScrollWheel)
        e.Use();
    }

    void DrawFantasyAccount(Rect rect, float d, bool enabled) {
      fantasyTheme.QuietPanel(rect);
      if (profile != null) {
        Rect avatarRect = new Rect(rect.x + 12f * d, rect.y + 8f * d, 40f * d, 40f * d);
        if (avatar != null) GUI.DrawTexture(avatarRect, avatar, ScaleMode.ScaleToFit, true);
        else FantasyLine(avatarRect, profile.Name.Length > 0 ? profile.Name[0].ToString() : "?", fantasyTitle);
        FantasyLine(new Rect(rect.x + 62f * d, rect.y + 8f * d, rect.width - 163f * d, 24f * d), profile.Name, fantasyHeading);
        FantasyLine(new Rect(rect.x + 62f * d, rect.y + 31f * d, rect.width - 163f * d, 19f * d), T("account_signed_in"), fantasySmall);
        // Logout is disabled while an account or logout task runs, and it only opens a
        // confirmation.
        GUI.enabled = enabled && accountTask == null && logoutTask == null;
        if (fantasyTheme.FantasyButton(new Rect(rect.xMax - 92f * d, rect.y + 12f * d, 80f * d, 32f * d), T("account_logout"), fantasyButton, "logout")) {
          logoutConfirmOpen = true;
          tradeTyping = "";
          typing = false;
        }
      } else {
        // While signing in, the button stays enabled so the login can be cancelled. Its caption
        // shows cancel while signing in, login when idle, and restoring when an account task runs
        // without a sign-in.
        GUI.enabled = enabled && (accountTask == null || signingIn) && logoutTask == null;
        if (fantasyTheme.FantasyButton(new Rect(rect.x + 12f * d, rect.y + 12f * d, rect.width - 24f * d, 36f * d),
          T(signingIn ? "account_cancel_login" : accountTask == null ? "account_login" : "account_restoring"), fantasyButton, "login")) {
          if (signingIn) loginCancellation?.Cancel();
          else {
            signingIn = true;
            // Linking to lifetime.Token means shutting the panel down also cancels the login. The
            // language is read here on the UI thread. The URL callback may run off it, so it
            // stores the value with Interlocked.Exchange.
            loginCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            CancellationToken cancel = loginCancellation.Token;
            string lang = Plugin.Language;
            accountTask = Task.Run(async () => await account.Login(lang, url => Interlocked.Exchange(ref browserUrl, url), cancel), cancel);
            status = T("account_browser");
          }
        }
      }
      GUI.enabled = enabled;
    }
  }
}
