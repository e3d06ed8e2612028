/*
 * Works out, for one player, what they may do in the current slot of a trading draft room,
 * returned as a TradingPhase. Build reads the room state, settings and the current slot from the
 * room JSON, then checks the slot status and type in turn. Each branch that fits the player adds
 * clickable choices or plain commands through the local helpers Command, Choices and Refresh.
 * Refresh also sets the free-refresh count and price. The ban branches set the skip count. All
 * these go into the result.
 */
using System.Text.Json;
namespace QuavoNor.DraftBridge;
public sealed record TradeChoice(string Value,string Kind,string Action,string Field="");
public sealed record TradeCommand(string Key,Dictionary<string,object?> Body);
public sealed record TradingPhase(int Index,string Type,string Status,int Free,int Price,int Multi,TradeChoice[] Choices,TradeCommand[] Commands);
public static class TradingPhases
{
 /// <summary>
 /// Loaded once from the embedded resource when the class is first used, and shared by every call;
 /// a missing or malformed resource fails type initialization.
 /// </summary>
 static readonly HashSet<string> Starters=JsonSerializer.Deserialize<HashSet<string>>(typeof(TradingPhases).Assembly.GetManifestResourceStream("trading-starter-heroes.json")!)!;
 public static TradingPhase Build(JsonElement data,JsonElement assets)
 {var room=TradeJson.Get(data,"room");string role=TradeJson.Str(data,"myRole");var state=TradeJson.Get(room,"bid_state");var cfg=TradeJson.Get(room,"settings");int index=TradeJson.Num(state,"currentSlotIndex");var slots=TradeJson.Items(TradeJson.Get(state,"slots"));if(index<0||index>=slots.Length||role is not("player1"or"player2"))return new(index,"","",0,0,0,Array.Empty<TradeChoice>(),Array.Empty<TradeCommand>());
 var slot=slots[index];string type=TradeJson.Str(slot,"type");string st=TradeJson.Str(slot,"status");string opp=role=="player1"?"player2":"player1";List<TradeCommand>commands=new();List<TradeChoice>choices=new();
 int skip=0,price=0,free=0;
 void Command(string key,string action)=>commands.Add(new(key,new(){["action"]=action,["slotIndex"]=index}));
 void Choices(IEnumerable<string> values,string kind,string action,string? field)=>choices.AddRange(values.Select(v=>new TradeChoice(v,kind,action,field)));
 // The slot type picks the settings suffix: random_hero uses Hero, bid_hero and
 // random_faction_hero use FactionHero, and anything else uses Faction. Without a count setting,
 // random refreshes get one included and others none. For example, with cost 500, increase on and
 // 2 paid refreshes used, the price is 500*3=1500. The command is offered if a free refresh
 // remains. Otherwise the refresh must not be switched off (a missing On setting counts as on) and
 // own total plus price minus the opponent's total must stay within totalLimit.
 void Refresh(JsonElement usage,bool random){string suffix=type=="random_hero"?"Hero":type is"bid_hero"or"random_faction_hero"?"FactionHero":"Faction";JsonElement countSetting=TradeJson.Get(cfg,"freeRefresh"+suffix+"Count");int incl=countSetting.ValueKind==JsonValueKind.Number?countSetting.GetInt32():random?1:0;free=Math.Max(0,incl-TradeJson.Num(usage,role+(random?"RefreshesUsed":"FreeUsed")));price=free>0?0:(TradeJson.Get(cfg,"refresh"+suffix+"Cost").ValueKind==JsonValueKind.Number?TradeJson.Num(cfg,"refresh"+suffix+"Cost"):500)*(TradeJson.Yes(cfg,"refresh"+suffix+"Increase")?TradeJson.Num(usage,role+"PaidUsed")+1:1);var totals=TradeJson.Get(state,"totals");if((free>0||TradeJson.Get(cfg,"refresh"+suffix+"On").ValueKind!=JsonValueKind.False)&&(free>0||(long)TradeJson.Num(totals,role)+price-TradeJson.Num(totals,opp)<=TradeJson.Num(cfg,"totalLimit")))Command("trade_refresh",random?"refresh_free":"refresh");}
 // Only the current decider of a refreshing slot may accept the offer or pay to refresh.
 if(st=="refreshing"&&TradeJson.Str(TradeJson.Get(slot,"refreshState"),"currentDecider")==role){Command("trade_accept","accept");Refresh(TradeJson.Get(slot,"refreshState"),false);}
 if(st=="bidding"&&TradeJson.Str(slot,"currentBidder")==role){Command("trade_raise","raise");Command("trade_pass","pass");}
 // For hero slots each pair offers only its first element as the choice.
 if(st=="choosing"&&TradeJson.Str(slot,"winner")==role){if(type=="color")Choices(new[]{"red","blue"},"color","choose","value");else if(type is"factions"or"strike_factions")Choices(TradeJson.Items(TradeJson.Get(slot,"factions")).Select(v=>TradeJson.Str(v)),"faction","choose","value");else Choices(TradeJson.Items(TradeJson.Get(slot,"heroPairs")).Select(v=>TradeJson.Str(TradeJson.Items(v).FirstOrDefault())),"hero","choose","value");}
 if(st=="striking"&&TradeJson.Str(TradeJson.Get(slot,"strikeState"),"currentStriker")==role)Choices(TradeJson.Items(TradeJson.Get(TradeJson.Get(slot,"strikeState"),"pool")).Select(v=>TradeJson.Str(v)),type=="strike_factions"?"faction":"hero","strike","item");
 // Until this player is done, a slot whose pool is an array offers its items. A slot without a
 // pool array only gets a confirm command.
 if(st=="assigning"){var randomState=TradeJson.Get(slot,"randomState");if(!TradeJson.Yes(randomState,role+"Done")){Refresh(randomState,true);var pool=TradeJson.Get(randomState,role+"Pool");if(pool.ValueKind==JsonValueKind.Array)Choices(TradeJson.Items(pool).Select(v=>TradeJson.Str(v)),type=="random_faction"?"faction":"hero","choose_pool","value");else Command("trade_confirm","done");}}
 // A ban lists heroes of the opponent's faction, and a pick lists heroes of the player's own
 // faction minus the opponent's bans. An empty allowed set lets every hero through.
 if(type=="heroes"&&(st=="banning"||st=="picking")){var d=TradeJson.Get(slot,"heroesDraft");bool ban=st=="banning";if(!TradeJson.Yes(d,role+(ban?"BansDone":"PickDone"))){string f=TradeJson.Str(d,(ban?opp:role)+"Faction");var allowed=TradeJson.Yes(cfg,"useStarterHeroes")?Starters:TradeJson.Items(TradeJson.Get(cfg,"allowedHeroes")).Select(v=>TradeJson.Str(v)).ToHashSet();var banned=TradeJson.Items(TradeJson.Get(d,opp+"Bans")).Select(v=>TradeJson.Str(v)).ToHashSet();Choices(TradeJson.Items(TradeJson.Get(assets,"heroes")).Where(h=>TradeJson.Str(h,"factionId")==f&&(allowed.Count==0||allowed.Contains(TradeJson.Str(h,"id")))&&(ban||!banned.Contains(TradeJson.Str(h,"id")))).Select(h=>TradeJson.Str(h,"id")),"hero",ban?"ban":"pick",ban?"heroIds":"heroId");if(ban)skip=3;}}
 if(type=="draft_factions"&&TradeJson.Str(TradeJson.Get(slot,"factionsDraft"),"currentActor")==role)Choices(TradeJson.Items(TradeJson.Get(TradeJson.Get(slot,"factionsDraft"),"pool")).Select(v=>TradeJson.Str(v)),"faction",st=="banning"?"draft_ban":"draft_pick","factionId");
 // The skip value comes from banFactionHeroCount, or 3 if that is not set. When it is zero, the
 // pool choices are cleared and one confirm command sends an empty ban list instead.
 if(type=="draft_faction_hero"){var s=TradeJson.Get(slot,"draftFactionHeroState");bool ban=st=="banning";if(!TradeJson.Yes(s,role+(ban?"BansDone":"PickDone"))){var pool=TradeJson.Items(TradeJson.Get(s,(ban?opp:role)+"Pool")).Select(v=>TradeJson.Str(v));var banned=TradeJson.Items(TradeJson.Get(s,opp+"Bans")).Select(v=>TradeJson.Str(v)).ToHashSet();Choices(pool.Where(v=>ban||!banned.Contains(v)),"hero",ban?"draftfh_ban":"draftfh_pick",ban?"values":"value");if(ban){skip=TradeJson.Get(cfg,"banFactionHeroCount").ValueKind==JsonValueKind.Number?TradeJson.Num(cfg,"banFactionHeroCount"):3;if(skip==0){choices.Clear();commands.Add(new("trade_confirm",new(){["action"]="draftfh_ban",["values"]=Array.Empty<string>(),["slotIndex"]=index}));}}}}
 return new(index,type,st,free,price,skip,choices.ToArray(),commands.ToArray());
}}
