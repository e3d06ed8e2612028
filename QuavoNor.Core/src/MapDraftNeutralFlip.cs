/*
 * Sends a draft action through the supplied send delegate; when neutralFlip is set and the action
 * is a flip, it first cycles that card out of the pending list up to twice and then flips it. Each
 * reply becomes the state for the next step, and the local check stops early and returns the
 * latest state once the round, slot, status or hand has moved on.
 */
using System.Linq; using System.Text.Json; namespace QuavoNor.DraftBridge; public static class MapDraftNeutralFlip{public static async Task<JsonElement> Send(JsonElement initial,object action,bool neutralFlip,Func<JsonElement,object,Task<JsonElement>> send,CancellationToken ct){var body=JsonSerializer.SerializeToElement(action);var uid=TradeJson.Str(body,"cardUid");if(!neutralFlip||TradeJson.Str(body,"type")!="flip")return await send(initial,action);var data=initial;var r=TradeJson.Num(initial,"round");var slot=TradeJson.Num(initial,"mySlot");
for(var i=0;i<2;i++){ct.ThrowIfCancellationRequested();if(!Current(data))return data;if(TradeJson.Items(TradeJson.Get(data,"pending")).Any(x=>TradeJson.Str(x,"uid")==uid))data=await send(data,new{type="cycle",cardUid=uid});else break;}
// A card still pending after two cycles is not flipped; the caller gets the last reply instead.
ct.ThrowIfCancellationRequested();if(!Current(data)||TradeJson.Items(TradeJson.Get(data,"pending")).Any(x=>TradeJson.Str(x,"uid")==uid))return data;return await send(data,action);
// The slot index must be within the slots array and that slot must be neither confirmed nor ended.
bool Current(JsonElement current){var slots=TradeJson.Items(TradeJson.Get(current,"slots"));return !TradeJson.Yes(current,"conflict")&&TradeJson.Str(current,"status")=="drafting"&&TradeJson.Num(current,"round")==r&&TradeJson.Num(current,"mySlot")==slot&&slot>=0&&slot<slots.Length&&!TradeJson.Yes(slots[slot],"confirmed")&&!TradeJson.Yes(slots[slot],"ended")&&TradeJson.Items(TradeJson.Get(current,"hand")).Any(card=>TradeJson.Str(card,"uid")==uid);}}}
