/*
 * Computes the trading lobby's rectangles from the available size, stacked like the standard
 * trading room layout. With own rooms (a signed-in account) the two room lists share the height
 * left above the join, create and status rows; otherwise the recent list takes all of it.
 */
namespace QuavoNor.DraftBridge;
public sealed class TradingLobbyLayout
{
 public double Density{get;} public double RowHeight=>24*Density;
 public PanelRect Link{get;} public PanelRect NickLabel{get;} public PanelRect Nick{get;} public PanelRect OwnCaption{get;} public PanelRect OwnRooms{get;} public PanelRect RecentCaption{get;} public PanelRect RecentRooms{get;} public PanelRect Code{get;} public PanelRect Join{get;} public PanelRect CreateCaption{get;} public PanelRect PresetLabel{get;} public PanelRect Preset{get;} public PanelRect Create{get;} public PanelRect Status{get;}
 public TradingLobbyLayout(double width,double height,bool own=false)
 {
  double d=height/540.0;Density=d;double m=4*d,y=0,h=Math.Max(24,28*d),c=18*d,label=Math.Min(width*.3,Math.Max(52,85*d)),lists=own?2:1;
  Link=new(0,y,width,c);y=Link.Bottom+m;NickLabel=new(0,y,label,h);Nick=new(label+m,y,width-label-m,h);y+=h+m;
  // Below the lists sit the code row, the create caption, the preset row, the create row and a
  // 24d status line.
  var list=Math.Max(2*RowHeight,(height-y-lists*(c+m)-(3*h+c+24*d+4*m))/lists);
  if(own){OwnCaption=new(0,y,width,c);OwnRooms=new(0,y+c,width,list);y=OwnRooms.Bottom+m;}
  RecentCaption=new(0,y,width,c);RecentRooms=new(0,y+c,width,list);y=RecentRooms.Bottom+m;
  var join=Math.Min(width*.35,Math.Max(94,112*d));Code=new(0,y,width-join-m,h);Join=new(width-join,y,join,h);y+=h+m;
  CreateCaption=new(0,y,width,c);y+=c+m;PresetLabel=new(0,y,label,h);Preset=new(label+m,y,width-label-m,h);y+=h+m;Create=new(0,y,width,h);y+=h+m;Status=new(0,y,width,Math.Max(0,height-y));
 }
 /// <summary>The preset list opens upwards from the preset button, one row per preset plus 4d, at most 216d.</summary>
 public PanelRect PresetPopup(int count){var h=Math.Min(216*Density,count*RowHeight+4*Density);return new(Preset.X,Preset.Y-h,Preset.Width,h);}
}
