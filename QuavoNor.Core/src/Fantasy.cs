/*
 * Turns successive room snapshots and busy/idle operation edges into sound cues and a short queue
 * of expiring notices. It also classifies and filters lobby rooms read from JSON, computes
 * sidebar, card and tile rectangles from one density scale, and checks and rescales 16-bit mono
 * PCM WAV bytes. In FantasyFeedbackModel, Observe and Operation compare each call with per-scope
 * state kept in dictionaries, and both go through Emit, which offers the cue to the sound gate and
 * may queue a notice; Tick expires notices and Reset clears every store. The trading and draft
 * sidebars read WorkArea, Status and Apply from FantasySidebarLayout and share out its spare
 * height between their lists. FantasyPcm.Volume runs Validate first and writes the scaled samples
 * into a clone, so the caller's array is left unchanged.
 */
using System.Buffers.Binary;
using System.Text;

namespace QuavoNor.DraftBridge;

/// <summary>Coalesced client feedback: every state eventually reaches a complete final number.</summary>
public sealed class FantasyFeedbackModel
{
	/// <summary>Current accessibility and sound preferences.</summary>
	public FantasyFeedbackOptions Options { get; set; } = new(true, 35, true, true, true, FantasyMotionLevel.Full, false);
	/// <summary>Click and hover state for optional room controls.</summary>
	public FantasyInteraction Interaction { get; } = new();
	/// <summary>Cooldown and held-repeat rules for non-notifying sounds.</summary>
	public FantasySoundGate Sounds { get; } = new();
	/// <summary>
	/// Last snapshot and the time it was stored, keyed by scope. When a new scope arrives and 16
	/// are already held, the whole map is cleared rather than one entry evicted.
	/// </summary>
	private readonly Dictionary<string, (FantasyRoomFeedback State, double At)> rooms = [];
	private readonly Dictionary<string, (int Remaining, int FedAt, double Seen)> timers = [];
	/// <summary>
	/// Animation state per display key, created on first use and cleared all at once when it
	/// reaches 64 entries.
	/// </summary>
	private readonly Dictionary<string, FantasyScalar> numbers = [];
	/// <summary>
	/// Busy flag and silent flag from the previous Operation call per scope; the silent flag is
	/// only updated while the operation is busy.
	/// </summary>
	private readonly Dictionary<string, (bool Busy, bool Silent)> operations = [];
	/// <summary>
	/// Holds at most three notices, with the oldest dropped first.
	/// </summary>
	private readonly List<FantasyNotice> notices = [];
	/// <summary>Active important notices, newest last.</summary>
	public IReadOnlyList<FantasyNotice> Notices => notices;
	/// <summary>Room states retained for comparison and client tests.</summary>
	public int Rooms => rooms.Count;
	/// <summary>Numeric animations retained until their newest target is visible.</summary>
	public int Numbers => numbers.Count;
	private static readonly int[] LongThresholds = [10, 5, 3];
	/// <summary>Creates disabled feedback with conservative defaults.</summary>
	public FantasyFeedbackModel()
	{
	}
	/// <summary>Records a cue and notification after its impulse passes cooldowns.</summary>
	public void Emit(FantasyCue cue, string token, double now, bool notice = false)
	{
		// The sound is always offered, whether or not a notice follows; the gate applies its own
		// cooldowns using the current Options.
		Sounds.Offer(cue, token, now, Options);
		if (!notice) return;
		// The notice key is the cue name, so at most one notice per cue kind is active. A repeat
		// while one is showing is dropped and does not extend its expiry.
		var key = cue.ToString();
		for (var i = 0; i < notices.Count; i++) if (notices[i].Key == key) return;
		// When three notices are active, the oldest is removed before the new one is added.
		if (notices.Count >= 3) notices.RemoveAt(0);
		// Error notices last 5 time units and all others 2.5; for example, an Error at now = 10
		// expires at 15.
		notices.Add(new(key, cue, now + (cue == FantasyCue.Error ? 5 : 2.5)));
	}
	/// <summary>Compares each decoded room with its previous state.</summary>
	public void Observe(FantasyRoomFeedback data, double now)
	{
		// The first snapshot for a scope, or one whose Role differs from the stored one, only
		// becomes the baseline and never produces a cue.
		if (!rooms.TryGetValue(data.Scope, out var prior) || prior.State.Role != data.Role)
		{
			// Reaching 16 stored scopes wipes all of them, so other scopes lose their baseline and
			// their next snapshot is silent.
			if (rooms.Count >= 16) rooms.Clear();
			rooms[data.Scope] = (data, now);
			return;
		}
		// The new snapshot is stored before the comparison, so the next call compares against it
		// even when no cue is emitted here.
		rooms[data.Scope] = (data, now);
		var old = prior.State;
		// When == reports the snapshot unchanged, no cue is considered.
		if (old == data) return;
		// The token passed to the sound gate is built from scope, round, phase, last pick and
		// resource, so two updates that agree on these fields give the same token.
		var key = $"{data.Scope}:{data.Round}:{data.Phase}:{data.LastPick}:{data.Resource}";
		// Completion takes precedence: it emits a notice and returns, so no other cue fires in
		// that update.
		if (data.Complete && !old.Complete)
		{
			Emit(FantasyCue.DraftCompleted, key, now, true);
			return;
		}
		// TurnStart fires when the actor becomes able to act, or when a new round starts while it
		// can act. Only when that does not fire can a phase change give the quieter PhaseChanged
		// cue.
		if (data.CanAct && (!old.CanAct || data.Round != old.Round)) Emit(FantasyCue.TurnStart, key, now, true);
		else if (data.Phase != old.Phase) Emit(FantasyCue.PhaseChanged, key, now);
		// Ready is checked on its own, so it can sound in the same update as TurnStart or
		// PhaseChanged.
		if (data.Ready && !old.Ready) Emit(FantasyCue.Ready, key, now);
		// Builder snapshots never produce Purchase, Sell or resource cues.
		if (!data.Builder)
		{
			// Purchase needs LastPick to rise and Picks to be positive (LastPick 3→4 with Picks 2
			// gives Purchase). Otherwise a drop in Picks gives Sell.
			if (data.LastPick > old.LastPick && data.Picks > 0) Emit(FantasyCue.Purchase, key, now);
			else if (data.Picks < old.Picks) Emit(FantasyCue.Sell, key, now);
		}
		// A resource cue fires only when neither LastPick nor Picks changed, so a pick and a
		// resource change in the same update give only the pick cue. It never fires in the "setup"
		// phase.
		if (!data.Builder && data.Phase != "setup" && data.Resource != old.Resource && data.LastPick == old.LastPick && data.Picks == old.Picks)
			Emit(data.Resource > old.Resource ? FantasyCue.ResourceGain : FantasyCue.ResourceLoss, key, now);
	}
	/// <summary>Converts a settled operation edge into a deduplicated outcome.</summary>
	public FantasyCue? Operation(string scope, bool busy, bool error, bool silent, double now)
	{
		// The first call for a scope only records the baseline and returns null, even if it
		// already reports an error.
		if (!operations.TryGetValue(scope, out var old))
		{
			// Same wipe-all cap of 16 as the room map.
			if (operations.Count >= 16) operations.Clear();
			operations[scope] = (busy, silent);
			return null;
		}
		// While busy, the caller's silent flag is stored. Once idle, the flag stored during the
		// busy period is kept, so a silent start still suppresses Success even if the finishing
		// call passes silent = false.
		operations[scope] = (busy, busy ? silent : old.Silent);
		// Only a busy→idle edge produces an outcome. Idle→idle, idle→busy and busy→busy return
		// null.
		if (!old.Busy || busy) return null;
		if (error)
		{
			// The token includes the time, so each failure counts as a distinct event. Errors
			// always raise a notice, even for silent operations.
			Emit(FantasyCue.Error, scope + ":" + now, now, true);
			return FantasyCue.Error;
		}
		// A successful silent operation ends without a cue and returns null.
		if (!old.Silent)
		{
			Emit(FantasyCue.Success, scope + ":" + now, now);
			return FantasyCue.Success;
		}
		return null;
	}
	/// <summary>True while the model stores the scope's latest authoritative fields.</summary>
	public bool HasRoom(string scope)
	{
		return rooms.ContainsKey(scope);
	}
	/// <summary>Removes authoritative display state for an absent actor.</summary>
	public void Forget(string scope)
	{
		// Only room state is dropped; operation, number and notice state for the scope stays.
		rooms.Remove(scope);
	}
	/// <summary>Returns the moving value and whether its latest change remains recent.</summary>
	public double Number(string key, double actual, double now, out double delta)
	{
		if (!numbers.TryGetValue(key, out var scalar))
		{
			// When 64 keys are held, all animations restart from new scalars before the new key is
			// added.
			if (numbers.Count >= 64) numbers.Clear();
			numbers[key] = scalar = new();
		}
		// The scalar works out the displayed value from the real value, the time and the motion
		// level chosen in Options.
		var value = scalar.Value(actual, now, Options.Motion);
		// Delta is reported only within one time unit of the last change. A change at 4.2 still
		// shows at 5.0 but is reported as 0 at 5.3.
		delta = now - scalar.ChangedAt < 1 ? scalar.Delta : 0;
		return value;
	}
	/// <summary>
	/// Feeds a countdown under its key. The first call only records it. While active, crossing 10,
	/// 5 or 3 seconds left (only those below the total) offers TimerWarning once per threshold; a
	/// jump over several warns once, at the lowest.
	/// </summary>
	public void Timer(string key, int secondsLeft, int total, bool active, double now)
	{
		if (!timers.TryGetValue(key, out var old))
		{
			if (timers.Count >= 16) timers.Clear();
			timers[key] = (secondsLeft, int.MaxValue, now);
			return;
		}
		var crossed = LongThresholds.Where(t => t < total && secondsLeft <= t && old.Remaining > t).DefaultIfEmpty(0).Min();
		timers[key] = (secondsLeft, crossed > 0 ? crossed : old.FedAt, now);
		if (active && crossed > 0 && crossed < old.FedAt) Emit(FantasyCue.TimerWarning, key + ":" + crossed, now);
	}
	/// <summary>Expires only the protected notices.</summary>
	public void Tick(double now)
	{
		Interaction.Prune(now, false);
		// The loop runs backwards so RemoveAt does not skip the next entry. A notice expires once
		// now reaches its Until time.
		for (var i = notices.Count - 1; i >= 0; i--) if (now >= notices[i].Until) notices.RemoveAt(i);
	}
	/// <summary>Clears cross-mode state when the game window changes.</summary>
	public void Reset()
	{
		// Clearing every store means the next snapshot or operation for any scope becomes a silent
		// baseline.
		rooms.Clear();
		timers.Clear();
		numbers.Clear();
		operations.Clear();
		notices.Clear();
		Interaction.Clear();
		Sounds.Clear();
	}
}

/// <summary>Pure lobby states that the legacy screen encodes as text.</summary>
public static class FantasyLobbyPresentation
{
	/// <summary>Classifies a real server status without inventing an actor state.</summary>
	public static FantasyRoomTone Tone(FantasyRoomFamily family, string status)
	{
		// Trading and draft rooms use different status words; any unknown status, including one
		// from the other family, maps to Neutral, and StatusKey turns Neutral into the unknown
		// label.
		return family == FantasyRoomFamily.Trading ? status switch
		{
			"waiting" or "full" => FantasyRoomTone.Waiting,
			"bidding" => FantasyRoomTone.Active,
			"completed" => FantasyRoomTone.Completed,
			_ => FantasyRoomTone.Neutral
		} : status switch
		{
			"setup" => FantasyRoomTone.Waiting,
			"drafting" => FantasyRoomTone.Active,
			"finished" => FantasyRoomTone.Completed,
			_ => FantasyRoomTone.Neutral
		};
	}
	/// <summary>Returns the localized label key for a known status.</summary>
	public static string StatusKey(FantasyRoomFamily family, string status) => Tone(family, status) == FantasyRoomTone.Neutral ? "fantasy_status_unknown" : (family == FantasyRoomFamily.Trading ? "trade_room_" : "map_draft_status_") + status;
	/// <summary>Selects the real response rooms for an explicit filter.</summary>
	public static System.Text.Json.JsonElement[] FilterAuctions(System.Text.Json.JsonElement data, FantasyRoomFilter filter)
	{
		// The Active filter keeps the same statuses that Tone maps to Waiting or Active for
		// trading rooms. Completed keeps only "completed", and any other filter value keeps every
		// item.
		return TradeJson.Items(data).Where(room =>
		{
			return filter switch
			{
				FantasyRoomFilter.Active => TradeJson.Str(room, "status") is "waiting" or "full" or "bidding",
				FantasyRoomFilter.Completed => TradeJson.Str(room, "status") == "completed",
				_ => true
			};
		}).ToArray();
	}
	/// <summary>Activates only a repeated click on the already selected row.</summary>
	public static bool ActivateRoom(int clickCount, string? selectedCode, string clickedCode)
	{
		// Exactly two clicks are needed, so a third click in a run does not activate. A null
		// selection never matches the clicked code.
		return clickCount == 2 && selectedCode == clickedCode;
	}
	/// <summary>Allows actions for an existing bid group or a selected creatable result.</summary>
	public static bool CanCreateDraft(bool busy, bool withoutAuctions, bool selectedResultExists)
	{
		// Busy always blocks. Otherwise either condition is enough.
		return !busy && (withoutAuctions || selectedResultExists);
	}
	/// <summary>Requires visible text and the current room collection.</summary>
	public static bool CanJoinDraft(bool busy, string code, IEnumerable<System.Text.Json.JsonElement> visibleRooms)
	{
		// The code must be non-empty and equal, exactly and case-sensitively, some visible room's
		// roomCode; busy or empty input returns before the scan.
		return !busy && code.Length > 0 && visibleRooms.Any(r => TradeJson.Str(r, "roomCode") == code);
	}
}

/// <summary>Centered 27 px trading sidebar laid out from the preserved results column.</summary>
public sealed class FantasyTradingSidebarLayout
{
	/// <summary>Saved nick line.</summary>
	public PanelRect Nick { get; }
	/// <summary>Personal-room heading.</summary>
	public PanelRect MineTitle { get; }
	/// <summary>Personal trading rooms; it grows for visible settings.</summary>
	public PanelRect Mine { get; }
	/// <summary>Other-room heading.</summary>
	public PanelRect AllTitle { get; }
	/// <summary>Fixed room filter buttons.</summary>
	public PanelRect Filters { get; }
	/// <summary>Other trading rooms; it grows in the same way.</summary>
	public PanelRect All { get; }
	/// <summary>Destructive leave/cancel/withdraw bar.</summary>
	public PanelRect Connect { get; }
	/// <summary>Create heading.</summary>
	public PanelRect CreateTitle { get; }
	/// <summary>Preset heading.</summary>
	public PanelRect PresetTitle { get; }
	/// <summary>Selected preset button.</summary>
	public PanelRect Preset { get; }
	/// <summary>Host readiness frame.</summary>
	public PanelRect Status { get; }
	/// <summary>Primary decision button.</summary>
	public PanelRect Create { get; }
	/// <summary>Creates 364 x 980 layout in the supplied sidebar coordinates.</summary>
	public FantasyTradingSidebarLayout(FantasySidebarLayout sidebar)
	{
		// Free is the spare height beyond 862 design units between the work-area top and the
		// status frame. With d = 1, a.Y = 300 and Status.Y = 1262 it is 100; it never goes below
		// 0.
		var a = sidebar.WorkArea; var d = sidebar.Density;
		var free = Math.Max(0, sidebar.Status.Y - a.Y - 862 * d);
		// Turns design-unit y and height into sidebar coordinates under the work-area top, full
		// width.
		PanelRect at(double y, double h) => new(a.X, a.Y + y * d, a.Width, h * d);
		var shift = 0d;
		// Like at, but also adds the current shift, so boxes below a grown list slide down by what
		// the lists above have taken.
		PanelRect move(double y, double h)
		{
			var r = at(y, h); return r with { Y = r.Y + shift };
		}
		Nick = at(0, 38);
		MineTitle = at(48, 24);
		// Mine takes 25% of the free height and All takes 75%. With free = 100, Mine grows 25,
		// AllTitle through All move down 25, All grows 75, and Connect through Preset move down
		// 100.
		var mine = at(80, 148); Mine = mine with { Height = mine.Height + free * .25 };
		shift = free * .25;
		AllTitle = move(236, 24);
		Filters = move(268, 30);
		var all = move(306, 190); All = all with { Height = all.Height + free * .75 };
		shift = free;
		Connect = move(496, 40);
		CreateTitle = move(550, 24);
		PresetTitle = move(582, 20);
		Preset = move(606, 40);
		// Status and Create reuse the shared sidebar boxes unchanged, so they ignore shift.
		Status = sidebar.Status;
		Create = sidebar.Apply;
	}
	/// <summary>Preset list above the known button.</summary>
	public PanelRect Popup(int count, double density)
	{
		// The height is count × 36 + 4 design units, capped at 216, and the box is placed so its
		// bottom meets the preset's top. With d = 1, three items give 112 and seven are capped at
		// 216.
		return new(Preset.X, Preset.Y - Math.Min(216 * density, count * 36 * density + 4 * density), Preset.Width, Math.Min(216 * density, count * 36 * density + 4 * density));
	}
}

/// <summary>Centered 27 px draft sidebar using its two 60 px footers.</summary>
public sealed class FantasyDraftSidebarLayout
{
	/// <summary>Visible-room heading.</summary>
	public PanelRect JoinTitle { get; }
	/// <summary>Visible-room name/nick filter.</summary>
	public PanelRect Search { get; }
	/// <summary>Compact or regular room list.</summary>
	public PanelRect Rooms { get; }
	/// <summary>Left join footer copy.</summary>
	public PanelRect JoinHelp { get; }
	/// <summary>Deliberate join button.</summary>
	public PanelRect Join { get; }
	/// <summary>Create heading.</summary>
	public PanelRect CreateTitle { get; }
	/// <summary>Saved nick frame in create mode.</summary>
	public PanelRect Nick { get; }
	/// <summary>Background/choose action.</summary>
	public PanelRect Mode { get; }
	/// <summary>Common completed-bid search.</summary>
	public PanelRect BidSearch { get; }
	/// <summary>Three bid rows or a compact room list.</summary>
	public PanelRect BidRooms { get; }
	/// <summary>Completed-auction/trade shortcut.</summary>
	public PanelRect Trades { get; }
	/// <summary>Host readiness frame.</summary>
	public PanelRect Status { get; }
	/// <summary>Primary create or pick button.</summary>
	public PanelRect Create { get; }
	/// <summary>Creates 364 x 980 layout in sidebar coordinates.</summary>
	public FantasyDraftSidebarLayout(FantasySidebarLayout sidebar)
	{
		var a = sidebar.WorkArea; var d = sidebar.Density;
		// Same spare-height rule as the trading sidebar: height beyond 862 design units above the
		// status frame.
		var free = Math.Max(0, sidebar.Status.Y - a.Y - 862 * d);
		PanelRect at(double y, double h) => new(a.X, a.Y + y * d, a.Width, h * d);
		var shift = 0d;
		PanelRect move(double y, double h)
		{
			var r = at(y, h); return r with { Y = r.Y + shift };
		}
		JoinTitle = at(0, 26);
		Search = at(30, 38);
		// The room list takes 60% of the free height and the bid rows take 40%. Everything between
		// them moves down 60%, and Trades moves down the full amount.
		var rooms = at(74, 130); Rooms = rooms with { Height = rooms.Height + free * .6 };
		shift = free * .6;
		JoinHelp = move(208, 20);
		Join = move(234, 34);
		CreateTitle = move(272, 26);
		Nick = move(302, 34);
		Mode = move(342, 34);
		BidSearch = move(382, 36);
		var br = move(422, 76); BidRooms = br with { Height = br.Height + free * .4 };
		shift = free;
		Trades = move(506, 28);
		Status = sidebar.Status;
		Create = sidebar.Apply;
	}
}

/// <summary>Byte-safe PCM interpretation for runtime-reviewed RIFF resources.</summary>
public static class FantasyPcm
{
	/// <summary>Validates the canonical PCM frame layout without decoding a file.</summary>
	public static (int Offset, int Count, int Rate) Validate(byte[] bytes)
	{
		// Rejects inputs under 44 bytes or over 256000 bytes, and any without the RIFF and WAVE
		// tags at offsets 0 and 8. Exception messages are label keys.
		if (bytes.Length < 44 || bytes.Length > 256000 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE") throw new InvalidDataException("ui_audio_not_wav");
		bool format = false;
		int rate = 0, offset = 0, count = 0;
		// Walks chunks from offset 12. Each has an 8-byte header holding a 4-character ASCII id
		// and a little-endian 32-bit size.
		for (var at = 12; at + 8 <= bytes.Length;)
		{
			var size = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(at + 4, 4));
			// A negative size, or one that runs past the end of the array, throws, so every later
			// span read stays in bounds.
			if (size < 0 || size > bytes.Length - at - 8) throw new InvalidDataException("ui_audio_chunk");
			var kind = Encoding.ASCII.GetString(bytes, at, 4);
			// The format is accepted only when the two 16-bit fields read first are both 1, bits
			// is 16 and the rate is 44100 or 48000. A later fmt chunk overwrites the earlier
			// verdict.
			if (kind == "fmt " && size >= 16)
			{
				var channels = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(at + 8, 2));
				var codec = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(at + 10, 2));
				rate = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(at + 12, 4));
				var bits = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(at + 22, 2));
				format = channels == 1 && codec == 1 && bits == 16 && (rate == 44100 || rate == 48000);
			}
			else if (kind == "fmt ") throw new InvalidDataException("ui_audio_format");
			// If several data chunks appear, the last one is used.
			if (kind == "data")
			{
				offset = at + 8;
				count = size;
			}
			// Odd-sized chunks are followed by one pad byte: size 5 moves the cursor 14 bytes.
			at += 8 + size + (size & 1);
		}
		// Needs an accepted format, a data chunk (offset 0 means none was found, since chunks
		// start at 12 or later), a positive length and an even byte count made of whole 16-bit
		// samples.
		if (!format || offset == 0 || count <= 0 || (count & 1) != 0) throw new InvalidDataException("ui_audio_pcm_required");
		return (offset, count, rate);
	}
	/// <summary>Returns an immutable resource with only the canonical frame samples scaled.</summary>
	public static byte[] Volume(byte[] bytes, double volume)
	{
		var p = Validate(bytes);
		// Working on a clone leaves the caller's array untouched and copies every byte outside the
		// data chunk as is.
		var copy = (byte[])bytes.Clone();
		// Clamping to 0..1 means samples can only be attenuated, so the scaled value always fits
		// in a short; 1.5 is treated as 1.
		volume = Math.Clamp(volume, 0, 1);
		for (var at = p.Offset; at < p.Offset + p.Count; at += 2)
		{
			var sample = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(at, 2));
			// Samples are read from the original array. Math.Round uses banker's rounding: 3 × 0.5
			// gives 2 and 5 × 0.5 also gives 2.
			BinaryPrimitives.WriteInt16LittleEndian(copy.AsSpan(at, 2), (short)Math.Round(sample * volume));
		}
		return copy;
	}
}

/// <summary>Player-card content geometry with text excluded from its hit box.</summary>
public sealed class FantasyPlayerCardLayout
{
	/// <summary>Centered nick, outside the selection hook.</summary>
	public PanelRect Nick { get; }
	/// <summary>Faction emblem.</summary>
	public PanelRect FactionIcon { get; }
	/// <summary>Hero portrait.</summary>
	public PanelRect HeroIcon { get; }
	/// <summary>Faction label.</summary>
	public PanelRect FactionName { get; }
	/// <summary>Selected hero label.</summary>
	public PanelRect HeroName { get; }
	/// <summary>Region caption.</summary>
	public PanelRect Caption { get; }
	/// <summary>Money balance.</summary>
	public PanelRect Balance { get; }
	/// <summary>Recent money change.</summary>
	public PanelRect Delta { get; }
	/// <summary>Top compact hook.</summary>
	public PanelRect TopRule { get; }
	/// <summary>Bottom compact hook.</summary>
	public PanelRect BottomRule { get; }
	/// <summary>Creates equal library and game-room card geometry.</summary>
	public FantasyPlayerCardLayout(double width, double height, double density, bool compact)
	{
		var d = density;
		// The compact card is three columns: icons on the left, nick and names in a middle band
		// 228 design units narrower than the card, and money in a 104-wide column ending 12 from
		// the right. With width 400 and d = 1 the middle runs 104–276 and the money column
		// 284–388.
		if (compact)
		{
			Nick = new(104 * d, 2 * d, width - 228 * d, 38 * d);
			FactionIcon = new(12 * d, 23 * d, 34 * d, 34 * d);
			HeroIcon = new(52 * d, 23 * d, 34 * d, 34 * d);
			FactionName = new(104 * d, 40 * d, width - 228 * d, 16 * d);
			HeroName = new(104 * d, 57 * d, width - 228 * d, 18 * d);
			Caption = new(width - 116 * d, 3 * d, 104 * d, 17 * d);
			Balance = new(width - 116 * d, 22 * d, 104 * d, 30 * d);
			Delta = new(width - 116 * d, 54 * d, 104 * d, 21 * d);
			TopRule = new(12 * d, 19 * d, 76 * d, 1 * d);
			BottomRule = new(width - 116 * d, 20 * d, 104 * d, 1 * d);
			return;
		}
		// The regular card stacks everything vertically: nick, rule, icons with names, rule, then
		// caption, balance and delta, each spanning the card less its margins.
		Nick = new(10 * d, 4 * d, width - 20 * d, 24 * d);
		TopRule = new(12 * d, 30 * d, width - 24 * d, 1 * d);
		FactionIcon = new(12 * d, 35 * d, 45 * d, 45 * d);
		HeroIcon = new(62 * d, 35 * d, 45 * d, 45 * d);
		FactionName = new(115 * d, 34 * d, width - 127 * d, 18 * d);
		HeroName = new(115 * d, 53 * d, width - 127 * d, 32 * d);
		BottomRule = new(12 * d, 86 * d, width - 24 * d, 1 * d);
		Caption = new(10 * d, 88 * d, width - 20 * d, 17 * d);
		Balance = new(10 * d, 106 * d, width - 20 * d, 30 * d);
		Delta = new(10 * d, 137 * d, width - 20 * d, 21 * d);
	}
}

/// <summary>Accepted ornamental-app scales and generated-asset fallbacks.</summary>
public static class FantasyPolishLayout
{
	/// <summary>Adult UI wording needs a small reserve beside the original pixel font.</summary>
	public const double LanguageScale = 1.07;
	/// <summary>Visible card bodies radiate around their board centers this far larger than raw sheet art.</summary>
	public const double CardScale = 1.2;
	/// <summary>Reviewed ornate art and its text fit together without scroll.</summary>
	public const double CardFontScale = 0.9;
	/// <summary>Reviewed client's standard gold icon size.</summary>
	public const double DustSize = 22;

	/// <summary>Maps the unchanged model/raycast height into the enlarged visual height.</summary>
	public static double DisplayCardHeight(double height) => height * CardScale;

	/// <summary>Shared minimum keeps wide translations readable without changing data.</summary>
	public static int CardFont(double original, double textScale) => Math.Max(8, (int)Math.Round(original * textScale * CardFontScale, MidpointRounding.AwayFromZero));

	/// <summary>Trailing former player tiles become explicit stable positions 2 and 5.</summary>
	public static PanelRect DraftPlayerCard(double width, double height, int index, bool setup)
	{
		// Two cards with a 52-unit gap split the width. With width 500 each is 224 wide and index
		// 1 starts at 276. Setup adds 56 to the height, otherwise 18.
		return new(index * (width + 52) / 2, 0, (width - 52) / 2, height + (setup ? 56 : 18));
	}

	/// <summary>Captioned actions stay large enough for reviewed 8-px pixel text; dense lists retain 26 px.</summary>
	public static double ButtonHeight(bool primary, bool compact = false)
	{
		return primary ? 40 : compact ? 26 : 32;
	}

	/// <summary>Wide art keeps text on the lower plate in an axis-specific inset.</summary>
	public static PanelRect ButtonCaption(double width, double height, double density, bool wideArt)
	{
		// Wide art uses the larger of 14 × density and 0.8 × height as its side inset; height 40
		// at density 1 gives 32. Width and height never go below 1.
		var sideInset = wideArt ? Math.Max(14 * density, height * .8) : 8 * density;
		return new(sideInset, 4 * density, Math.Max(1, width - sideInset * 2), Math.Max(1, height - 8 * density));
	}

	/// <summary>Uses card width when space permits; legacy height for ordinary choices.</summary>
	public static int CardColumns(double width, double cardHeight)
	{
		// One column per card height plus 16, truncated and clamped to 1..8. Width 600 with card
		// height 120 gives 600/136 ≈ 4.4, so 4.
		return Math.Clamp((int)(width / (cardHeight + 16)), 1, 8);
	}

	/// <summary>Reserves flip/caption chrome without changing server or estimator layout.</summary>
	public static double CardRowHeight(double cardHeight, bool flip, bool caption)
	{
		// Row height is the card plus 6, plus 22 when a caption sits under it.
		return cardHeight + 6 + (caption ? 22 : 0);
	}

	/// <summary>Falls back to an existing native asset when regenerated reskin frames are missing.</summary>
	public static string OptionalAsset(string requested, ISet<string> available)
	{
		return OptionalAsset(requested, available.Contains(requested));
	}

	/// <summary>Pure availability policy for native-frame optional art.</summary>
	public static string OptionalAsset(string requested, bool available)
	{
		// An unavailable name with no listed substitute is returned unchanged.
		return available ? requested : requested switch
		{
			"panel_modal_blue" => "panel_main",
			"card_frame" => "panel_card",
			"card_flip_button" => "icon_external",
			"tooltip_frame" or "panel_inner" => "work_panel",
			"slot_empty" => "empty_slot",
			"status_ready" => "ready_glyph",
			"status_waiting" => "waiting_glyph",
			_ => requested
		};
	}
}

/// <summary>Map-draft tile child boxes that keep text and chrome inside the tile.</summary>
public sealed class FantasyCardContentLayout
{
	/// <summary>Wrapped/clipped title interior.</summary>
	public PanelRect Title { get; }
	/// <summary>Fixed server cost column.</summary>
	public PanelRect Price { get; }
	/// <summary>Gold currency icon beside cost.</summary>
	public PanelRect Dust { get; }
	/// <summary>Pre-draft listed hook.</summary>
	public PanelRect Indicator { get; }
	/// <summary>Uses fixed reviewed insets; cost and indicator are non-participating.</summary>
	public FantasyCardContentLayout(double width, double height, double priceTextWidth = 36)
	{
		// The title keeps 18 units on each side, 28 above and 42 below, and never goes below 1 in
		// either dimension.
		Title = new(18, 28, Math.Max(1, width - 36), Math.Max(1, height - 70));
		var iconSize = FantasyPolishLayout.DustSize;
		// The price width is capped so price and icon fit inside 18-unit margins plus one icon
		// width on each side. Width 100 gives 100 − 80 = 20, smaller than the default 36.
		var priceWidth = Math.Min(priceTextWidth, Math.Max(1, width - 2 * (18 + iconSize)));
		// The price, a 4-unit gap and the icon are centered together, with their bottom edge 14
		// above the tile bottom.
		Price = new((width - priceWidth - 4 - iconSize) / 2, height - 14 - iconSize, priceWidth, iconSize);
		Dust = new(Price.Right + 4, Price.Y, iconSize, iconSize);
		// The indicator is a fixed 18×10 box, 18 in from the right edge and 18 down from the top.
		Indicator = new(width - 36, 18, 18, 10);
	}
}

/// <summary>One visible pile card after the server drawing order is reversed. Caption-style lists
/// use a fixed column count per role; ordinary and pre-draft flip grids use the full card height.</summary>
public sealed class FantasyCardTileLayout
{
	/// <summary>Card artwork and interior.</summary>
	public PanelRect Card { get; }
	/// <summary>Visible selected/hover frame.</summary>
	public PanelRect Selection { get; }
	/// <summary>Region caption under the card.</summary>
	public PanelRect Caption { get; }
	/// <summary>Back control in its top-right corner.</summary>
	public PanelRect Flip { get; }
	/// <summary>Creates the reviewed raw-widget raycast tile.</summary>
	public FantasyCardTileLayout(double width, int count, int index, double cardHeight, bool flip, bool caption, int columns, bool balanced = false)
	{
		// Balanced mode takes both the column count and each cell's row, column and row width from
		// MapDraftHandGrid.
		if (balanced) columns = MapDraftHandGrid.Columns(columns);
		// Otherwise cells run row-major and Visible counts the cards in that row, so the last row
		// may be short. With count 7, 3 columns and index 6 this gives row 2, column 0, Visible 1.
		var cell = balanced ? MapDraftHandGrid.Locate(count, columns, index) : (Row: index / columns, Column: index % columns, Visible: Math.Min(columns, count - index / columns * columns));
		var slot = width / columns;
		// The card side is the smaller of slot − 16 and 1.1 × card height. Width 600 with 3
		// columns gives slot 200, and card height 150 gives min(184, 165) = 165.
		var side = Math.Min(slot - 16, cardHeight * 1.1);
		// The row's Visible slots are centered in the full width and the card is centered inside
		// its slot, so a short last row sits in the middle.
		var x = (width - cell.Visible * slot) / 2 + cell.Column * slot + (slot - side) / 2;
		// Rows stack by CardRowHeight, so caption rows take 22 more, and the grid starts 4 units
		// down.
		var y = cell.Row * FantasyPolishLayout.CardRowHeight(cardHeight, flip, caption) + 4;
		Card = new(x, y, side, cardHeight);
		// Cards narrower than 110 get the smaller 20-unit flip button.
		var flipSize = side < 110 ? 20 : 24;
		// The flip button sits 4 units in from the card's bottom-right corner.
		Flip = new(Card.Right - flipSize - 4, Card.Bottom - flipSize - 4, flipSize, flipSize);
		Caption = new(x, Card.Bottom + 2, side, 20);
		// With captions, the selection frame reaches 4 past the card on each side and down past
		// the caption (2 gap + 20 caption + 4). Without captions it is the card itself.
		Selection = caption ? new(x - 4, Card.Y - 4, side + 8, cardHeight + 26) : Card;
	}
}

/// <summary>Shared sidebar frame scaled from a 560 x 1080 reference.</summary>
public sealed class FantasySidebarLayout
{
	/// <summary>Uniform scale applied to every box.</summary>
	public double Density { get; }
	/// <summary>Top banner.</summary>
	public PanelRect Header { get; }
	/// <summary>Account line.</summary>
	public PanelRect Account { get; }
	/// <summary>Mode tabs.</summary>
	public PanelRect Tabs { get; }
	/// <summary>Section heading.</summary>
	public PanelRect Title { get; }
	/// <summary>Settings block.</summary>
	public PanelRect Settings { get; }
	/// <summary>Search block.</summary>
	public PanelRect Search { get; }
	/// <summary>Room list.</summary>
	public PanelRect RoomList { get; }
	/// <summary>Results column between search and status.</summary>
	public PanelRect Result { get; }
	/// <summary>Status line above the primary button.</summary>
	public PanelRect Status { get; }
	/// <summary>Primary button.</summary>
	public PanelRect Apply { get; }
	/// <summary>Bottom footer.</summary>
	public PanelRect Footer { get; }
	/// <summary>Space between the heading and the footer.</summary>
	public PanelRect WorkArea => new(Title.X, Title.Bottom + 14 * Density, Title.Width, Footer.Y - Title.Bottom - 24 * Density);
	/// <summary>Room name line inside a row.</summary>
	public PanelRect RoomName(double width) => new(14 * Density, 4 * Density, width - 28 * Density, 20 * Density);
	/// <summary>Room metadata line inside a row.</summary>
	public PanelRect RoomMetadata(double width) => new(14 * Density, 27 * Density, width - 28 * Density, 18 * Density);
	/// <summary>Details popup over the room list.</summary>
	public PanelRect DetailsPopup => RoomList;
	/// <summary>Height of one room row.</summary>
	public double RoomRowHeight => 50 * Density;
	/// <summary>Creates the layout for the supplied sidebar size.</summary>
	public FantasySidebarLayout(double width, double height)
	{
		// Density is the smaller of the two axis ratios, so the 560 × 1080 reference fits both
		// ways. For 560 × 1620 it is min(1.5, 1) = 1.
		Density = Math.Min(height / 1080, width / 560);
		var d = Density;
		// Every box keeps a 26-unit margin on each side.
		var side = 26 * d;
		var inner = width - 2 * side;
		Header = new(side, 24 * d, inner, 116 * d);
		Account = new(side, 146 * d, inner, 56 * d);
		Tabs = new(side, 212 * d, inner, 46 * d);
		Title = new(side, 266 * d, inner, 28 * d);
		Settings = new(side, 300 * d, inner, 92 * d);
		Search = new(side, 394 * d, inner, 276 * d);
		// RoomList lies inside Search's vertical band, and both end at 670 design units.
		RoomList = new(side, 470 * d, inner, 200 * d);
		// The footer is tied to the real bottom edge, and Apply and Status stack upward from it,
		// so extra height gathers in Result.
		Footer = new(side, height - 90 * d, inner, 34 * d);
		Apply = new(side, Footer.Y - 68 * d, inner, 54 * d);
		Status = new(side, Apply.Y - 28 * d, inner, 24 * d);
		// Result fills from Search's bottom down to 8 units above Status.
		Result = new(side, Search.Bottom, inner, Status.Y - Search.Bottom - 8 * d);
	}
	/// <summary>Two player cards inside the results column, side by side or stacked.</summary>
	public PanelRect[] PlayerCards(bool vertical)
	{
		var d = Density;
		// The cards start 32 units below the top of Result and are 36 units shorter than Result.
		var top = Result.Y + 32 * d;
		var height = Result.Height - 36 * d;
		var gap = 6 * d;
		// The 6-unit gap is split between the two cards. With Result width 508 each is 251 wide
		// and the second starts 257 in; the stacked form splits the height the same way.
		if (!vertical) return [new(Result.X, top, (Result.Width - gap) / 2, height), new(Result.X + (Result.Width + gap) / 2, top, (Result.Width - gap) / 2, height)];
		return [new(Result.X, top, Result.Width, (height - gap) / 2), new(Result.X, top + (height + gap) / 2, Result.Width, (height - gap) / 2)];
	}
	/// <summary>Tooltip above the status line, no taller than the search block.</summary>
	public PanelRect Tooltip(double height)
	{
		// The height is capped at Search's height. The box is placed 8 units above Status, but
		// never above Search's top.
		var h = Math.Min(height, Search.Height);
		return new(Result.X, Math.Max(Search.Y, Status.Y - h - 8 * Density), Result.Width, h);
	}
}

/// <summary>Applies reviewed 9-slice cut positions to one exact axis.</summary>
public static class FantasySliceAxis
{
	/// <summary>Scales fixed parts once. If they are wider than the frame, they alone shrink while stretch parts collapse.
	/// Validated odd ornament bands may center on their reviewed midpoint.</summary>
	public static double[] Build(double length, double[] source, bool[] fixedParts, double scale, bool centeredOrnament = false)
	{
		// Needs positive length and scale, one more cut than parts, at least two cuts, and cuts
		// that start at 0 and rise strictly.
		if (length <= 0 || scale <= 0 || source.Length != fixedParts.Length + 1 || source.Length < 2 || source[0] != 0
			|| source.Zip(source.Skip(1), (a, b) => b > a).Any(v => !v)) throw new ArgumentException("invalid_sprite_grid");
		double fixedLength = 0, stretchLength = 0;
		// Fixed parts are measured after scaling. Stretch parts are measured in source units,
		// because they only share out whatever length is left.
		for (var i = 0; i < fixedParts.Length; i++) if (fixedParts[i]) fixedLength += (source[i + 1] - source[i]) * scale; else stretchLength += source[i + 1] - source[i];
		// When scaled fixed parts exceed the length, they all shrink by the same factor.
		var fitted = fixedLength > length ? length / fixedLength : 1d;
		double at = 0;
		var cuts = new double[source.Length];
		// With no stretch parts, the fixed parts are scaled to fill the length exactly, which can
		// also enlarge them.
		if (stretchLength == 0) fitted = fixedLength > 0 ? length / fixedLength : 1d;
		for (var i = 0; i < fixedParts.Length; i++)
		{
			// Stretch parts split max(0, length − fixedLength) in proportion, so they collapse to
			// 0 when fixed parts overflow. Source [0,10,30,40], fixed [T,F,T], scale 2 and length
			// 100 give cuts 0, 20, 80, 100.
			at += fixedParts[i] ? (source[i + 1] - source[i]) * scale * fitted : (source[i + 1] - source[i]) / stretchLength * Math.Max(0, length - fixedLength);
			cuts[i + 1] = at;
		}
		// Centering applies only to the fixed/stretch/fixed/stretch/fixed pattern, and only when
		// the fixed parts were not shrunk.
		if (centeredOrnament && fixedParts.SequenceEqual([true, false, true, false, true]) && fixedLength <= length)
		{
			var ornament = (source[3] - source[2]) * scale;
			var center = (length - ornament) / 2;
			// The middle ornament moves only if its centered span stays right of the first cap and
			// left of the last cap; cuts[4] is untouched, so the second stretch absorbs the
			// change.
			if (center >= cuts[1] && center + ornament <= length - (source[5] - source[4]) * scale) { cuts[2] = center; cuts[3] = center + ornament; }
		}
		return cuts;
	}
}

/// <summary>Owns pointer-to-cursor state in original bitmap pixels.</summary>
public static class FantasyScrollPosition
{
	/// <summary>Clamps a pointer on the track while preserving its grab offset.</summary>
	public static float FromPointer(float pointer, float start, float travel, float grab, float range)
	{
		// Removes the grab offset, converts to a 0..1 fraction of travel and scales by range.
		// Pointer 150, start 100, grab 10, travel 200 and range 1000 give 200. Zero travel or
		// range returns 0.
		return travel <= 0 || range <= 0 ? 0 : Math.Clamp((pointer - start - grab) / travel, 0, 1) * range;
	}
}

/// <summary>Round-half-up original-pixel cuts before a finished art pixel scale.</summary>
public static class FantasyPixelGrid
{
	/// <summary>Round-half-up original-pixel cut.</summary>
	public static double Snap(double value) => Math.Round(value, MidpointRounding.AwayFromZero);
	/// <summary>Converts original cuts to displayed pixels.</summary>
	public static double[] Cuts(double[] cuts, double pixelScale = 1) => cuts.Select(v => Snap(v * pixelScale) / pixelScale).ToArray();
}

/// <summary>Keeps a table's measured panel while it grows downward during hover.</summary>
public sealed class FantasyTooltipAnchor
{
	/// <summary>
	/// Key and pointer position of the frozen tooltip.
	/// </summary>
	string key = "";
	double x, y;
	/// <summary>Freezes the first pointer while the same key remains.</summary>
	public (double X, double Y) Observe(string current, double pointerX, double pointerY)
	{
		// Position updates only when the key changes, so repeated calls with the same key return
		// the first pointer recorded for it.
		if (current != key) { key = current; x = pointerX; y = pointerY; }
		return (x, y);
	}
	/// <summary>Forgets the frozen tooltip.</summary>
	public void Reset() => key = "";
}

/// <summary>Visible scroll portion that child controls must share.</summary>
public static class FantasyViewportClip
{
	/// <summary>Visible overlap; raycasts must use this cached intersection, not an unbounded target.</summary>
	public static PanelRect Intersect(PanelRect a, PanelRect b)
	{
		var x = Math.Max(a.X, b.X);
		var y = Math.Max(a.Y, b.Y);
		// A missing overlap is given zero width or height at the max corner rather than a negative
		// size.
		return new(x, y, Math.Max(0, Math.Min(a.Right, b.Right) - x), Math.Max(0, Math.Min(a.Bottom, b.Bottom) - y));
	}
	/// <summary>True when the point lies inside a clip that has visible pixel area.</summary>
	public static bool Contains(PanelRect clip, double x, double y)
	{
		// The right and bottom edges are excluded, and a clip with zero area contains no point.
		return clip.Width > 0 && clip.Height > 0 && x >= clip.X && x < clip.Right && y >= clip.Y && y < clip.Bottom;
	}
}
