/*
 * Uses reflection to find out whether any entry of a list-like catalog has a bwsz value equal to
 * code. It walks indices 0 to Count-1 through the catalog's Item indexer.
 */
using System.Reflection;

namespace QuavoNor.DraftBridge;

public static class SpeedCatalog {
	public static bool ContainsCode(object catalog, int code) {
		var count = Convert.ToInt32(MetadataPatcher.Read(catalog, "Count"));
		var indexer = catalog.GetType().GetProperty("Item") ?? throw new MissingMemberException("speed_catalog_indexer");
		// Single throws unless the indexer takes exactly one parameter; each index is converted to
		// that parameter's type.
		var indexType = indexer.GetIndexParameters().Single().ParameterType;
		for (var index = 0; index < count; index++) {
			var entry = indexer.GetValue(catalog, [Convert.ChangeType(index, indexType)]);
			if (entry is not null && Convert.ToInt32(MetadataPatcher.Read(entry, "bwsz")) == code) return true;
		}
		return false;
	}
}
