/*
 * The fantasy workspace's enums, shared by the core models and the panel. A value the code names
 * two ways is one value under both names.
 */
namespace QuavoNor.Core;

public enum FantasyCue { Action, Activate, Back, CardDeselect, CardFlip, CardSelect, CheckOff, CheckOn, Choice, Click, Deselect, DraftCompleted, Error, Hover, Movement, Open, PhaseChanged, Primary, Purchase, Ready, ResourceGain, ResourceLoss, ResourceSpend, Select, Selection, Sell, Success, TimerWarning, Toggle, ToggleOff, ToggleOn, TurnStart, ValueChanged, WindowClose, WindowOpen, RoomComplete = DraftCompleted, YourTurn = TurnStart }
/// <summary>Three levels 0..2: full animation, reduced (short fades, snapped transitions) and none.</summary>
public enum FantasyMotionLevel { Full, Reduced, Off, Standard = Full, Normal = Full }
public static class FantasyMotionPreference { public const FantasyMotionLevel Reduced = FantasyMotionLevel.Reduced; }
public enum FantasyVisualState { Normal, Hovered, Focused, Selected, Pressed, Success, Error, Pending, Disabled }
public enum FantasyRoomFamily { Trading, MapDraft, Trade = Trading }
public enum FantasyRoomFilter { All, Active, Completed }
public enum FantasyRoomTone { Neutral, Waiting, Active, Completed, Info, Warning, Problem, Muted, Empty, Standard = Neutral, Normal = Neutral, Success = Completed, Error = Problem }
public enum MapDraftSetupStage { None, RequiredFields, Seats, Invite, Ready, SetupReview = Seats, WaitingForOpponent = Invite, FinalReadiness = Ready }
