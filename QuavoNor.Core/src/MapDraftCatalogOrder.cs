/*
 * Groups catalog faces by Group, ordering groups by highest cost descending, then by group number
 * ascending.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuavoNor.DraftBridge;

public sealed record MapDraftCatalogFace(int Id, int Group, int Cost);
public static class MapDraftCatalogOrder {
    public static IEnumerable<IGrouping<int, MapDraftCatalogFace>> Groups(IEnumerable<MapDraftCatalogFace> faces) =>
        faces.GroupBy(c => c.Group)
            .OrderByDescending(g => g.Max(c => c.Cost))
            .ThenBy(g => g.Key);
}
