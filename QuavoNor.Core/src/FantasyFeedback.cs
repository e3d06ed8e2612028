/*
 * Gives draft-room controls their visual state and hover and press animation, smooths changing
 * numbers and decides which sound cues may play. FantasyInteraction keeps one entry per control
 * id, read through Sample once or more per frame. Flash marks a control so that later samples
 * resolve to Success or Error for a short time. FantasyScalar eases one number towards each new
 * value it is given. FantasySoundGate filters cues as they are offered, keeps the single strongest
 * waiting one, and lets Take release it unless a cue of equal or higher priority is still playing.
 */
using System;
using System.Collections.Generic;

namespace QuavoNor.DraftBridge;
/// <summary>
/// Hover and Press are animation levels from 0 to 1.
/// </summary>
public readonly record struct FantasyInteractionSample(FantasyVisualState State,double Hover,double Press);
/// <summary>
/// Entry.Frame starts at -1 so the first sample always advances the animation; At is the time of
/// the last advance and Seen the time of the last sample.
/// </summary>
public sealed class FantasyInteraction { private sealed class Entry { public double Hover,Press,At,Seen,FlashUntil;public bool Error,Inside;public long Frame=-1; } private readonly Dictionary<string,Entry> entries=new();
 public int Count=>entries.Count;
 /// <summary>
 /// Pending outranks disabled, and error, success and pressed outrank selection, focus and hover,
 /// in that order.
 /// </summary>
 public static FantasyVisualState Resolve(bool enabled,bool pending,bool selected,bool focused,bool hovered,bool pressed,bool success=false,bool error=false)=>!enabled?(pending?FantasyVisualState.Pending:FantasyVisualState.Disabled):pending?FantasyVisualState.Pending:error?FantasyVisualState.Error:success?FantasyVisualState.Success:pressed?FantasyVisualState.Pressed:selected?FantasyVisualState.Selected:focused?FantasyVisualState.Focused:hovered?FantasyVisualState.Hovered:FantasyVisualState.Normal;
 /// <summary>
 /// State is resolved before inside and pressed are masked. The animation then moves at most once
 /// per frame, with the step capped at 0.2 s. For example, with Full motion, entering a control
 /// 0.045 s after the last advance gives a step of 0.045/0.09 = 0.5. With motion Off the levels
 /// jump straight to 0 or 1.
 /// </summary>
 public FantasyInteractionSample Sample(string id,double now,long frame,bool inside,bool pressed,bool enabled,bool selected,bool focused,bool pending,FantasyMotionLevel motion){if(!entries.TryGetValue(id,out var e)){if(entries.Count>=1024)Prune(now,true);entries[id]=e=new Entry{At=now,Seen=now};}var state=Resolve(enabled,pending,selected,focused,inside,pressed,now<e.FlashUntil&&!e.Error,now<e.FlashUntil&&e.Error);inside&=enabled&&!pending;pressed&=inside;if(e.Frame!=frame){var dt=Math.Clamp(now-e.At,0,.2);double fadeIn=motion==FantasyMotionLevel.Full?.09:.04,fadeOut=motion==FantasyMotionLevel.Full?.14:.05;e.Hover=motion==FantasyMotionLevel.Off?(inside?1:0):Move(e.Hover,inside?1:0,dt/(inside?fadeIn:fadeOut));e.Press=motion==FantasyMotionLevel.Off?(pressed?1:0):Move(e.Press,pressed?1:0,dt/(pressed?.07:.1));e.Frame=frame;e.At=now;}e.Seen=now;e.Inside=inside;return new(state,e.Hover,e.Press);}
 /// <summary>
 /// Unknown ids are ignored, so a control must have been sampled before it can flash.
 /// </summary>
 public void Flash(string id,double now,bool error=false){if(entries.TryGetValue(id,out var e)){e.FlashUntil=now+1.2;e.Error=error;}}
 /// <summary>
 /// Moves from toward to by no more than distance, so it never overshoots.
 /// </summary>
 private static double Move(double from,double to,double distance)=>from+Math.Clamp(to-from,-distance,distance);
 /// <summary>
 /// Entries unseen for over 3 s are always removed. In capacity mode, entries in enumeration order
 /// are also removed while fewer than half the count are marked.
 /// </summary>
 public void Prune(double now,bool capacity=false){var remove=new List<string>();foreach(var kv in entries)if(now-kv.Value.Seen>3||(capacity&&remove.Count<entries.Count/2))remove.Add(kv.Key);foreach(var id in remove)entries.Remove(id);}
 public void Clear()=>entries.Clear();
}
public sealed class FantasyScalar{private bool ready;private double from,target,at;public double ChangedAt{get;private set;}=double.NegativeInfinity;public double Delta{get;private set;}
/// <summary>
/// A scalar made with a value shows it at once, as if it had been given that value first.
/// </summary>
public FantasyScalar(){}public FantasyScalar(double value){ready=true;from=target=value;}
/// <summary>
/// The first call returns actual at once. A change records Delta against the old target and
/// restarts easing from the value shown at that moment.
/// </summary>
public double Value(double actual,double now,FantasyMotionLevel motion){if(!ready){ready=true;from=target=actual;at=now;return actual;}var previous=At(now,motion);if(actual!=target){Delta=actual-target;ChangedAt=now;from=previous;target=actual;at=now;}return At(now,motion);}
/// <summary>
/// Uses smoothstep over 0.3 s. For example, easing 10 to 20 shows 15 after 0.15 s, since p = 0.5
/// gives e = 0.5.
/// </summary>
private double At(double now,FantasyMotionLevel motion){if(motion!=FantasyMotionLevel.Full)return target;var p=Math.Clamp((now-at)/.300,0,1);double e=p*p*(3-2*p);return from+(target-from)*e;}}
public readonly record struct FantasySoundRequest(FantasyCue Cue,string Token,int Priority,double Volume);
public sealed class FantasySoundGate {
 private readonly Dictionary<string,double> seen=new(); private FantasySoundRequest? pending; private double hoverAt=double.NegativeInfinity,playAt=double.NegativeInfinity;private int playingPriority;private double playUntil;
 public long Suppressed{get;private set;}public long Accepted{get;private set;}public int Pending=>pending.HasValue?1:0;
 public static int Priority(FantasyCue cue)=>cue switch{FantasyCue.Hover=>0,FantasyCue.Click or FantasyCue.ToggleOn or FantasyCue.ToggleOff=>1,FantasyCue.CardSelect or FantasyCue.CardDeselect or FantasyCue.CardFlip=>2,FantasyCue.WindowOpen or FantasyCue.WindowClose or FantasyCue.Success or FantasyCue.Ready or FantasyCue.PhaseChanged=>3,FantasyCue.Purchase or FantasyCue.Sell or FantasyCue.ResourceGain or FantasyCue.ResourceSpend=>4,FantasyCue.TurnStart or FantasyCue.TimerWarning=>5,FantasyCue.Error or FantasyCue.DraftCompleted=>6,_=>1};
 /// <summary>
 /// The same cue and token is dropped within 2 s, and hover cues are spaced at least 0.13 s apart.
 /// A weaker or equal cue still returns true while it is counted as suppressed. Volume 80 gives a
 /// hover level of 0.8 × 0.45 = 0.36.
 /// </summary>
 public bool Offer(FantasyCue cue,string token,double now,FantasyFeedbackOptions options){if(!options.Sounds||options.Volume<=0||(cue==FantasyCue.Hover&&!options.HoverSounds)||(cue==FantasyCue.TurnStart&&!options.TurnSounds)||(cue==FantasyCue.TimerWarning&&!options.TimerSounds)){Suppressed++;return false;}var key=cue+":"+token;if((seen.TryGetValue(key,out var when)&&now-when<2)||(cue==FantasyCue.Hover&&now-hoverAt<.13)){Suppressed++;return false;}if(seen.Count>=512){var remove=new List<string>();foreach(var kv in seen)if(now-kv.Value>4)remove.Add(kv.Key);foreach(var k in remove)seen.Remove(k);if(seen.Count>=512)seen.Clear();}seen[key]=now;if(cue==FantasyCue.Hover)hoverAt=now;var request=new FantasySoundRequest(cue,token,Priority(cue),options.Volume/100.0*(cue==FantasyCue.Hover?.45:1));if(!pending.HasValue||pending.Value.Priority<request.Priority)pending=request;else Suppressed++;return true;}
 /// <summary>
 /// Taking always empties the slot, even when the cue is then dropped because a cue of equal or
 /// higher priority is still playing.
 /// </summary>
 public FantasySoundRequest? Take(double now){if(!pending.HasValue)return null;var request=pending.Value;pending=null;if(now<playUntil&&request.Priority<=playingPriority){Suppressed++;return null;}playAt=now;playUntil=now+Duration(request.Cue);playingPriority=request.Priority;Accepted++;return request;}
 /// <summary>
 /// Sets how long, in seconds, each cue blocks cues of equal or lower priority.
 /// </summary>
 private static double Duration(FantasyCue cue)=>cue==FantasyCue.Hover?.055:cue==FantasyCue.TurnStart?.60:cue==FantasyCue.DraftCompleted?.90:cue is FantasyCue.Success or FantasyCue.Error?.30:.10;
 public void Clear(){playUntil=playAt=double.NegativeInfinity;pending=null;seen.Clear();hoverAt=double.NegativeInfinity;}
}
public readonly record struct FantasyRoomFeedback(string Scope,string Role,string Phase,int Round,bool CanAct,bool Ready,int Picks,int LastPick,double Resource,bool Complete,bool Builder=false);
public readonly record struct FantasyNotice(string Key,FantasyCue Kind,double Until);
