/*
 * Chooses IMGUI fonts once, applies them around each caption draw, and writes two kinds of
 * one-time log lines. Ensure lazily picks a body font and a heading font. LogOnce registers
 * labelled styles and marks the title, section and brand styles as headings. Draw then records the
 * first snapshot for each label, and FlushDiagnostic writes the line once something has been
 * drawn. WorkspaceDiagnostic does the same for each scope, logging when its returned scope is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace QuavoNor.DraftBridge;

/// Resolves body and heading fonts for IMGUI text and logs one-off typography diagnostics.
internal sealed class FantasyTypography : IDisposable
{
	private Font? body;
	private Font? heading;
	private bool ready;
	/// <summary>
	/// Styles drawn with the heading font. Only LogOnce fills this set, so until it runs every
	/// style gets the body font.
	/// </summary>
	private readonly HashSet<GUIStyle> headingStyles = new();
	private bool logged;
	private string description = "";
	private string setup = "";
	/// <summary>
	/// Set only when a serif was created here from an OS font file, so Dispose destroys that font
	/// and never the resolved or original ones.
	/// </summary>
	private Font? ownedHeading;
	private (string Label, GUIStyle Style)[] diagnosticStyles = Array.Empty<(string, GUIStyle)>();
	private readonly Dictionary<string, string> observed = new();
	/// <summary>
	/// A scope is added here as its diagnostic starts, so each scope is logged at most once per
	/// instance.
	/// </summary>
	private readonly HashSet<string> workspaceLogged = new();
	private (string Label, GUIStyle Style)[] workspaceStyles = Array.Empty<(string, GUIStyle)>();
	private readonly Dictionary<string, string> workspaceObserved = new();
	/// <summary>
	/// Used as the alpha of GUI.color during Draw; the RGB channels there are always white.
	/// </summary>
	internal float Opacity { get; set; } = 1;

	internal bool NeedsWorkspaceDiagnostic(string scope) =>
		Event.current.type == EventType.Repaint && !workspaceLogged.Contains(scope);

	internal IDisposable WorkspaceDiagnostic(string scope, params (string Label, GUIStyle Style)[] styles)
	{
		// Marked before anything is drawn, so later repaint frames skip this scope even if no
		// style matched.
		workspaceLogged.Add(scope);
		workspaceStyles = styles;
		workspaceObserved.Clear();
		return new DiagnosticScope(this, scope);
	}

	internal bool DiagnosticPending => !logged;

	internal void Ensure()
	{
		// ready is set before resolving, so a resolve that throws is not retried every frame.
		if (ready) return;
		ready = true;
		var regular = PanelTheme.ResolveFont("Regular", out var regularReason);
		var bold = PanelTheme.ResolveFont("Bold", out var boldReason);
		var original = PanelTheme.OriginalFont;
		var originalUsable = Supports(original, out var originalReason);
		// Example: if the original font lacks 'ё', the probe fails and body becomes the regular
		// font, or bold if regular is null.
		body = originalUsable ? original : regular ?? bold;
		heading = bold ?? regular;
		string serifReason = "embedded font available";
		if (heading is null)
		{
			// Reached only when both resolved fonts are null; if no serif loads, heading falls
			// back to body.
			ownedHeading = TryInstalledSerif(out serifReason);
			heading = ownedHeading ?? body;
		}
		description = "body=" + Describe(body) + " (" + (originalUsable ? "existing Unity UI font" : "Merriweather fallback: " + originalReason)
			+ "); heading=" + Describe(heading) + "; heading fallback=" + serifReason
			+ "; original UI=" + Describe(original)
			+ "; Merriweather Regular=" + Describe(regular) + ", fallback=" + regularReason
			+ "; Merriweather Bold=" + Describe(bold) + ", fallback=" + boldReason;
	}

	private static Font? TryInstalledSerif(out string reason)
	{
		var failures = new List<string>();
		try
		{
			var paths = Font.GetPathsToOSFonts().ToArray();
			// File names are tried in this order and the first installed one that loads and passes
			// the probe wins. Each failure adds a reason such as "timesbd.ttf: not installed".
			foreach (var fileName in new[] { "georgiab.ttf", "cambriab.ttf", "timesbd.ttf" })
			{
				var path = paths.FirstOrDefault(p =>
					string.Equals(Path.GetFileName(p), fileName, StringComparison.OrdinalIgnoreCase));
				if (path is null) { failures.Add(fileName + ": not installed"); continue; }
				Font? created = null;
				try
				{
					created = new Font();
					// The file is loaded through a non-public Unity method found by reflection. If
					// that method is absent, MissingMethodException puts this name on the failure
					// list.
					var internalCreate = typeof(Font).GetMethod(
						"Internal_CreateFont",
						BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
						?? throw new MissingMethodException();
					internalCreate.Invoke(null, new object[] { created, path });
					if (!Supports(created, out var glyphReason)) throw new InvalidDataException(glyphReason);
					reason = "installed serif " + fileName + ", glyph probe passed; actual draw recorded below";
					return created;
				}
				catch (Exception e)
				{
					// Unity's bool conversion skips a null or destroyed object, so only a font
					// created here that failed to load or probe is destroyed.
					if (created) UnityEngine.Object.Destroy(created);
					failures.Add(fileName + ": " + e.GetType().Name);
				}
			}
		}
		catch (Exception e) { failures.Add("OS font enumeration: " + e.GetType().Name); }
		reason = "existing UI font; " + string.Join(", ", failures);
		return null;
	}

	private static bool Supports(Font? font, out string reason)
	{
		try
		{
			if (font is null) { reason = "UI font not resolved"; return false; }
			if (!font) { reason = "UI font destroyed"; return false; }
			// Probes a Cyrillic capital, a Cyrillic lowercase and a Latin letter; the reason lists
			// any that are missing, for example "missing glyphs: ё".
			var missing = new[] { 'Я', 'ё', 'A' }.Where(c => !font.HasCharacter(c)).ToArray();
			reason = missing.Length == 0 ? "none" : "missing glyphs: " + new string(missing);
			return missing.Length == 0;
		}
		catch (Exception e) { reason = "font probe failed: " + e.GetType().Name; return false; }
	}

	private static string Describe(Font? font)
	{
		if (font is null) return "Unity default (unresolved)";
		try
		{
			// Path.GetFileName drops any path-like prefix from the object name.
			var name = string.IsNullOrWhiteSpace(font.name) ? "unnamed Unity Font" : Path.GetFileName(font.name);
			return name + " [Cyrillic/Latin=" + Supports(font, out _) + ", dynamic=" + font.dynamic + "]";
		}
		catch
		{
			return "font name unavailable";
		}
	}

	internal IDisposable Use(GUIStyle style)
	{
		Ensure();
		// Matching is by reference, so only the exact GUIStyle instances registered in LogOnce get
		// the heading font.
		return PanelTheme.UseResolvedFont(headingStyles.Contains(style) ? heading : body);
	}

	internal IDisposable BodyScope()
	{
		Ensure();
		return PanelTheme.UseResolvedFont(body);
	}

	internal void LogOnce(Color inheritedColor, Color inheritedContent, Color inheritedBackground, params (string Label, GUIStyle Style)[] styles)
	{
		// This does not set logged, so each call before FlushDiagnostic replaces the style list
		// and adds to headingStyles.
		if (logged || Event.current.type != EventType.Repaint) return;
		diagnosticStyles = styles.ToArray();
		foreach (var item in diagnosticStyles)
			if (item.Label is "title" or "section" or "brand") headingStyles.Add(item.Style);
		setup = "inherited GUI.color=" + inheritedColor + ", contentColor=" + inheritedContent
			+ ", backgroundColor=" + inheritedBackground + ", enabled=" + GUI.enabled;
	}

	internal void FlushDiagnostic()
	{
		// Waits until Draw has recorded at least one registered style, so the log reflects real
		// draw state. After this, Draw stops recording and LogOnce does nothing.
		if (logged || Event.current.type != EventType.Repaint || observed.Count == 0) return;
		logged = true;
		var drawn = string.Join("; ", diagnosticStyles.Select(p =>
			p.Label + "=" + (observed.TryGetValue(p.Label, out var r) ? r : "not drawn in first visible frame")));
		Plugin.Instance.Log.LogInfo("Fantasy UI typography: " + description + "; " + setup
			+ "; actual Draw snapshots: " + drawn
			+ "; passive text uses normal state for normal/hover/pressed/focused/disabled; explicit semantic caption palette; RGB/alpha multipliers normalized only inside text draw, then restored. "
			+ "Font.name/glyph probe confirms Unity object, not visual glyph provenance; verify appearance in game.");
		diagnosticStyles = Array.Empty<(string, GUIStyle)>();
		observed.Clear();
	}

	/// Draws text with white GUI paint at the current opacity, then restores
	/// the global GUI state.
	internal void Draw(Rect rect, string text, GUIStyle style)
	{
		if (Event.current.type != EventType.Repaint) return;
		using (Use(style))
		{
			var prevColor = GUI.color; var prevContent = GUI.contentColor
				; var prevBackground = GUI.backgroundColor; var enabled = GUI.enabled;
			try
			{
				// White content and background with enabled=true stop inherited tints and disabled
				// dimming from recolouring captions, while Opacity can still fade them.
				GUI.backgroundColor = GUI.contentColor = Color.white;
				GUI.color = new Color(1, 1, 1, Opacity);
				GUI.enabled = true;
				// Only the first draw of each label is recorded, capturing the overridden state
				// next to the caller's previous values.
				if (!logged) foreach (var item in diagnosticStyles)
					if (ReferenceEquals(item.Style, style) && !observed.ContainsKey(item.Label))
						observed[item.Label] = Describe(style.font ?? GUI.skin.font) + "; skinFont=" + Describe(GUI.skin.font)
							+ "/" + style.fontSize + "px/" + style.fontStyle + "; text=" + style.normal.textColor
							+ "; GUI.color=" + GUI.color + "; content=" + GUI.contentColor + "; background=" + GUI.backgroundColor
							+ "; enabled=" + GUI.enabled + " (caller enabled=" + enabled + ", color=" + prevColor
							+ ", content=" + prevContent + ")";
				foreach (var item in workspaceStyles) if (ReferenceEquals(item.Style, style) && !workspaceObserved.ContainsKey(item.Label))
					workspaceObserved[item.Label] = Describe(style.font ?? GUI.skin.font) + "; skinFont=" + Describe(GUI.skin.font)
						+ "/" + style.fontSize + "px/" + style.fontStyle + "; normal=" + style.normal.textColor
						+ "; GUI.color=" + GUI.color + "; contentColor=" + GUI.contentColor + "; backgroundColor=" + GUI.backgroundColor
						+ "; enabled=" + GUI.enabled + " (caller enabled=" + enabled + ")";
				// With all four flags false, the style's normal state is drawn regardless of
				// hover, press, toggle or focus.
				style.Draw(rect, new GUIContent(text), false, false, false, false);
			}
			finally
			{
				// Runs even if drawing throws, so the caller's colours and enabled flag always
				// come back.
				GUI.color = prevColor; GUI.contentColor = prevContent
					; GUI.backgroundColor = prevBackground; GUI.enabled = enabled;
			}
		}
	}

	public void Dispose()
	{
		// ready=false makes the next Ensure resolve the fonts again.
		if (ownedHeading) UnityEngine.Object.Destroy(ownedHeading);
		ownedHeading = null;
		ready = false;
	}

	private sealed class DiagnosticScope : IDisposable
	{
		private readonly FantasyTypography owner;
		private readonly string scope;
		internal DiagnosticScope(FantasyTypography owner, string scope) { this.owner = owner; this.scope = scope; }
		public void Dispose()
		{
			// Labels with no recorded draw are reported as not drawn. Both lists are then cleared,
			// so Draw stops recording for this scope.
			Plugin.Instance.Log.LogInfo("Fantasy UI workspace typography [" + scope + "]: " + string.Join("; ", owner.workspaceStyles.Select(s =>
				s.Label + "=" + (owner.workspaceObserved.TryGetValue(s.Label, out var r) ? r : "not drawn in first frame"))));
			owner.workspaceStyles = Array.Empty<(string, GUIStyle)>();
			owner.workspaceObserved.Clear();
		}
	}
}
