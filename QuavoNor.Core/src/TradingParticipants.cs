/*
 * The two seats of a trading room as the panel shows them: name, readiness, money and what each
 * has won so far. Balance is what the player may still bid (totalLimit plus the opponent's total
 * minus their own); Net is the gold the player ends with relative to the opponent. Winnings come
 * from completed slots (winner and value), random assignments (randomState.<role>Value) and the
 * log's choose and pick entries; a value is a colour (red or blue), a faction (one character) or
 * a hero, and a hero without a faction takes its faction from the assets. Player is the owner the
 * won colour gives (red 1, blue 2), as a draft numbers its players, and the seat number until then.
 */
using System.Text.Json;
namespace QuavoNor.DraftBridge;
public sealed record TradingParticipant(string Role,int Player,string Name,int Balance,int Net,string Color,string Faction,string Hero,bool Ready);
/// <summary>Slot types of a trading room, named as the server names them.</summary>
public enum TradeSlot{color,factions,strike_factions,heroes,bid_hero,random_hero,random_faction,random_faction_hero,draft_factions,draft_faction_hero}
public static class TradeParticipantRoles{public static bool Contains(string role,string vote,TradeSlot slot)=>vote==role;}
public static class TradingParticipants
{
 public static TradingParticipant[] Build(JsonElement data,JsonElement assets)
 {
  var room=TradeJson.Get(data,"room");if(room.ValueKind!=JsonValueKind.Object)return [];var state=TradeJson.Get(room,"bid_state");var totals=TradeJson.Get(state,"totals");
  var won=new Dictionary<string,string>();
  void Win(string role,string value){if(role is not("player1"or"player2")||value.Length==0)return;var kind=value is"red"or"blue"?"color":value.Length==1?"faction":"hero";won[role+kind]=value;if(kind=="color")won.TryAdd((role=="player1"?"player2":"player1")+kind,value=="red"?"blue":"red");}
  foreach(var slot in TradeJson.Items(TradeJson.Get(state,"slots"))){Win(TradeJson.Str(slot,"winner"),TradeJson.Str(slot,"value"));foreach(var role in new[]{"player1","player2"})Win(role,TradeJson.Str(TradeJson.Get(slot,"randomState"),role+"Value"));}
  foreach(var entry in TradeJson.Items(TradeJson.Get(state,"log")))if(TradeJson.Str(entry,"action")is"choose"or"choose_pool"or"pick"or"draft_pick"or"draftfh_pick")Win(TradeJson.Str(entry,"player"),TradeJson.Str(entry,"value") is{Length:>0}v?v:TradeJson.Str(entry,"heroId"));
  TradingParticipant Seat(int player){var role="player"+player;var opp=player==1?"player2":"player1";var net=TradeJson.Num(totals,opp)-TradeJson.Num(totals,role);var hero=won.GetValueOrDefault(role+"hero","");
   var faction=won.GetValueOrDefault(role+"faction")??TradeJson.Str(TradeJson.Items(TradeJson.Get(assets,"heroes")).FirstOrDefault(h=>TradeJson.Str(h,"id")==hero.Split('|')[0].Split(':')[0]),"factionId");
   var color=won.GetValueOrDefault(role+"color","");
   return new(role,color switch{"red"=>1,"blue"=>2,_=>player},TradeJson.Str(room,role+"_name"),TradeJson.Num(TradeJson.Get(room,"settings"),"totalLimit")+net,net,color,faction,hero,TradeJson.Yes(room,role+"_ready"));}
  return [Seat(1),Seat(2)];
 }
}
