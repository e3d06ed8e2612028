/*
 * Debounces autosaves of a settings string: each change moves the deadline to 0.6 past now, and
 * clearing the changed flag cancels the deadline. A failed save blocks saving until a read that
 * started after the failure completes.
 */
using System; namespace QuavoNor.DraftBridge; public sealed class MapDraftSettingsAutosave{string value="";bool dirty;double due=double.PositiveInfinity,readAfter;public bool RequiresRead{get;private set;}
public void Observe(string current,bool changed,double now){if(current!=value){value=current;due=now+.6;}dirty=changed;if(!changed){due=double.PositiveInfinity;return;}if(double.IsPositiveInfinity(due))due=now+.6;}
public bool PreserveOnReply(string sentValue,bool conflict)=>value!=sentValue||(conflict&&dirty);
public bool IsDue(double now)=>dirty&&!RequiresRead&&now>=due;public void Delay(double now)=>due=now+.6;public void Failed(double now){RequiresRead=true;readAfter=now;due=now+3;}
/// <summary>
/// Reads begun before the failure are ignored, so stale data never clears RequiresRead.
/// </summary>
public void ReadCompleted(double startedAt,double now){if(RequiresRead&&startedAt>=readAfter){RequiresRead=false;due=Math.Max(due,now+.6);}}
public void Reset(){value="";dirty=false;due=double.PositiveInfinity;RequiresRead=false;readAfter=0;}}
