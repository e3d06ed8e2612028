using System.Reflection;

namespace QuavoNor.DraftBridge;

public static class SpeedCatalog
{
    public static bool ContainsCode(object catalog, int code)
    {
        var count = Convert.ToInt32(MetadataPatcher.Read(catalog, "Count"));
        var indexer = catalog.GetType().GetProperty("Item") ?? throw new MissingMemberException("speed_catalog_indexer");
        var key = indexer.GetIndexParameters().Single().ParameterType;
        for (var index = 0; index < count; index++)
        {
            var item = indexer.GetValue(catalog, [Convert.ChangeType(index, key)]);
            if (item is not null && Convert.ToInt32(MetadataPatcher.Read(item, "bwsz")) == code)
                return true;
        }
        return false;
    }
}
