/*
 * Orders results by parsed update time, newest first, with unparsable times last, then by room
 * code in descending ordinal order.
 */
namespace QuavoNor.DraftBridge;

public static class SearchResults
{
    /// <summary>Newest update time first, then room code in descending ordinal order.</summary>
    public static SearchItem[] LatestFirst(IEnumerable<SearchItem> source)
        => source.OrderByDescending(item => DateTimeOffset.TryParse(item.UpdatedAt, out var time) ? time : DateTimeOffset.MinValue)
            .ThenByDescending(item => item.RoomCode, StringComparer.Ordinal).ToArray();
}
