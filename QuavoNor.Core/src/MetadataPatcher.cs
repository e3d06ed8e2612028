/*
 * Copies drafted factions and heroes from template JSON into the two player spawns of a metadata
 * object through reflection, matching players to spawns by owner. It returns false when the JSON
 * has no picks and throws FormatException when the title or spawns do not match. Old values are
 * recorded before any write so that a failed write can be undone.
 */
using System.Reflection; namespace QuavoNor.DraftBridge; public static class MetadataPatcher{public static bool Apply(string json,object metadata){var picks=TemplateDocument.ReadPicks(json);if(picks is null)return false;
var title=Read(metadata,"title") as string;if(title is null||title!=TemplateDocument.ReadInfo(json).Name)throw new FormatException("metadata_title_mismatch");
// There must be exactly two spawns whose owners sort to 1 and 2, so owners 2,1 pass and 1,1 fail.
var spawns=Elements(Read(Read(metadata,"spawns")??throw new FormatException("missing_spawns"),"spawns")??throw new FormatException("missing_spawns"));if(spawns.Length!=2||!spawns.Select(s=>Convert.ToInt32(Read(s,"owner"))).OrderBy(x=>x).SequenceEqual(new[]{1,2}))throw new FormatException("invalid_player_order");
// Single throws when a player's owner matches no spawn, and every member is resolved here before
// any write, so a missing member aborts with nothing changed.
var rollback=new List<(object,MemberInfo,object?,object?)>();foreach(var player in picks.Players){var spawn=spawns.Single(s=>Convert.ToInt32(Read(s,"owner"))==player.Owner);foreach(var (name,value) in new[]{("factionSid",(object?)(player.FactionSid??"")),("heroSid",player.HeroSid??""),("isCityDefined",false),("isHeroDefined",false)}){var member=Member(spawn.GetType(),name);rollback.Add((spawn,member,Get(member,spawn),value));}}
// The writes already done are undone newest first, and then the original exception is rethrown.
var done=0;try{foreach(var item in rollback){Set(item.Item2,item.Item1,item.Item4);done++;}}catch{for(var i=done-1;i>=0;i--)Set(rollback[i].Item2,rollback[i].Item1,rollback[i].Item3);throw;}return true;}
public static object? Read(object target,string name)=>Get(Member(target.GetType(),name),target);
static MemberInfo Member(Type type,string name)=>type.GetProperty(name,BindingFlags.Instance|BindingFlags.Public) as MemberInfo??type.GetField(name,BindingFlags.Instance|BindingFlags.Public)??throw new MissingMemberException(type.FullName,name);
static object? Get(MemberInfo member,object target)=>member is PropertyInfo property?property.GetValue(target):((FieldInfo)member).GetValue(target);
static void Set(MemberInfo member,object target,object? value){if(member is PropertyInfo property)property.SetValue(target,value);else((FieldInfo)member).SetValue(target,value);}
/// <summary>
/// A value that is not an array is read through its Length and indexer, with each index converted
/// to the indexer's parameter type.
/// </summary>
static object[] Elements(object array){if(array is Array elements)return elements.Cast<object>().ToArray();var length=Convert.ToInt32(Read(array,"Length"));if(length!=2)throw new FormatException("invalid_player_order");if(array.GetType().GetProperty("Item") is not{} item)throw new MissingMemberException("array.Item");var index=item.GetIndexParameters().Single().ParameterType;return Enumerable.Range(0,length).Select(i=>item.GetValue(array,new[]{Convert.ChangeType(i,index)})??throw new FormatException("missing_spawn")).ToArray();}}
