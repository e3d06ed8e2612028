namespace QuavoNor.DraftBridge;
public static class SearchResults{public static SearchItem[] LatestFirst(IEnumerable<SearchItem> source)=>source.OrderByDescending(item=>DateTimeOffset.TryParse(item.UpdatedAt,out var value)?value:DateTimeOffset.MinValue).ThenByDescending(item=>item.RoomCode,StringComparer.Ordinal).ToArray();}
