/*
 * The feedback object behind FantasyTheme.Feedback: it keeps the core FantasyFeedbackModel and feeds
 * it from the panel. Tick stores the frame time the other calls use; Control samples a control's
 * hover and press animation and offers a hover cue when the pointer enters it; Click and Operation
 * pass their cues to the model; Settings edits the model's options from the settings dialog.
 */
using UnityEngine;
namespace QuavoNor.DraftBridge;

internal sealed class FantasyFeedback : System.IDisposable
{
    internal FantasyFeedbackModel Model{get;}=new();
    internal FantasyFeedbackOptions Options=>Model.Options;
    internal FeedbackSettings Settings{get;}
    /// <summary>Scope prefix callers put before scroll and slider keys.</summary>
    internal string Context{get;set;}="";
    /// <summary>Screen-space pointer, used to tell real pointer movement from a control moving under it.</summary>
    internal Vector2 PointerPosition{get;set;}
    private readonly FantasyHoverTracker hover=new();
    private double now;private long scrolledFrame=-1;
    internal FantasyFeedback()=>Settings=new(Model);
    internal void Tick(double now){this.now=now;Model.Tick(now);hover.Prune(now);}
    /// <summary>
    /// Samples the control's animation for this frame; the pointer only presses a control it is
    /// inside. Entering it (not by scrolling) offers a hover cue when hoverSound allows one.
    /// </summary>
    internal FantasyInteractionSample Control(string id,Rect rect,bool selected,bool focused,bool pending,bool inside,bool hoverSound=true)
    {
        long frame=Time.frameCount;
        if(hover.Observe(id,inside,GUI.enabled&&!pending,now,frame,PointerPosition.x,PointerPosition.y,scrolledFrame==frame)&&hoverSound)
            Model.Emit(FantasyCue.Hover,id,now);
        return Model.Interaction.Sample(id,now,frame,inside,inside&&Input.GetMouseButton(0),GUI.enabled,selected,focused,pending,Options.Motion);
    }
    internal void Click(string id,FantasyCue cue)=>Model.Emit(cue,id,now);
    internal FantasyCue? Operation(string scope,bool busy,bool error,bool silent=false)=>Model.Operation(scope,busy,error,silent,now);
    /// <summary>Marks this frame as scrolling, so controls passing under a still pointer stay silent.</summary>
    internal void Scrolled()=>scrolledFrame=Time.frameCount;
    /// <summary>Drops room, operation, notice and hover state while the panel is closed.</summary>
    internal void Suspend(){Model.Reset();hover.Reset();}
    public void Dispose()=>Suspend();

    /// <summary>
    /// The settings dialog's edits: sounds, hover, turn and timer toggle (the value is ignored),
    /// volume is set and clamped to 0..100, motion is set to level 0..2, reset restores defaults.
    /// </summary>
    internal sealed class FeedbackSettings(FantasyFeedbackModel model)
    {
        internal void Set(string key,int value)
        {
            var o=model.Options;
            model.Options=key switch{"sounds"=>o with{Sounds=!o.Sounds},"hover"=>o with{HoverSounds=!o.HoverSounds},
                "turn"=>o with{TurnSounds=!o.TurnSounds},"timer"=>o with{TimerSounds=!o.TimerSounds},
                "volume"=>(o with{Volume=value}).Normalized(),"motion"=>o with{Motion=(FantasyMotionLevel)System.Math.Clamp(value,0,2)},
                "reset"=>new(),_=>o};
        }
    }
}
