/*
 * Computes the trading panel's rectangles from the available size, either in a fixed fantasy
 * arrangement or in a stacked standard one.
 */
namespace QuavoNor.DraftBridge;
public sealed class TradingRoomLayout
{
 public double Density{get;}
 public PanelRect Link{get;} public PanelRect Name{get;} public PanelRect Back{get;} public PanelRect Summary{get;} public PanelRect Phase{get;} public PanelRect Skip{get;} public PanelRect Pool{get;} public PanelRect Info{get;} public PanelRect Adjust{get;} public PanelRect Actions{get;} public PanelRect LogCaption{get;} public PanelRect Log{get;} public PanelRect Status{get;}
 public TradingRoomLayout(double width,double height,bool fantasy=false,bool waiting=false)
 {
  if(fantasy)
  {
   // Every offset is in units of a 690-high design, so height 345 gives k=0.5 and halves every
   // panel.
   double k=height/690.0;Density=k;
   Link=new(0,0,width,20*k);Name=new(0,28*k,width*.62-8*k,32*k);Back=new(width*.62,28*k,width*.38,32*k);Summary=new(0,68*k,width,178*k);Phase=new(0,254*k,width*.65-8*k,30*k);Skip=new(width*.65,254*k,width*.35,30*k);
   // While waiting, the pool shrinks by 40 units, the panels below it move up by 40, and the log
   // grows by 40, so Status keeps its place.
   double offset=waiting?40:0;Pool=new(0,292*k,width,(waiting?90:130)*k);Info=new(0,(430-offset)*k,width,26*k);Adjust=new(0,(462-offset)*k,width,32*k);Actions=new(0,(502-offset)*k,width,40*k);LogCaption=new(0,(550-offset)*k,width,18*k);Log=new(0,(576-offset)*k,width,(82+offset)*k);Status=new(0,666*k,width,24*k);return;
  }
  // Panels stack downward from y with a gap m; some heights have pixel minimums that do not scale
  // down.
  double d=height/540.0;Density=d;double m=4*d,y=0;
  Link=new(0,y,width,18*d);y=Link.Bottom+m;double h=Math.Max(24,28*d);Name=new(0,y,width*.75-m,h);Back=new(width*.75,y,width*.25,h);y+=h+m;
  Summary=new(0,y,width,82*d);y=Summary.Bottom+m;double sw=Math.Min(width*.46,Math.Max(94,112*d));double fh=Math.Max(22,24*d);Phase=new(0,y,width-sw-m,fh);Skip=new(width-sw,y,sw,fh);y+=fh+m;
  // The pool takes whatever height is left above a reserve of 168d+6m for the lower panels. At
  // height 540, d=1, the pool spans 168 to 348.
  double poolBottom=height-168*d-6*m;Pool=new(0,y,width,Math.Max(30*d,poolBottom-y));y=Pool.Bottom+m;
  Info=new(0,y,width,26*d);y=Info.Bottom+m;Adjust=new(0,y,width,26*d);y=Adjust.Bottom+m;Actions=new(0,y,width,26*d);y=Actions.Bottom+m;
  // Status fills the rest and is clamped to zero height; at 540 it runs from 514 to 540.
  LogCaption=new(0,y,width,14*d);y=LogCaption.Bottom;Log=new(0,y,width,54*d);y=Log.Bottom+m;Status=new(0,y,width,Math.Max(0,height-y));
 }
}
