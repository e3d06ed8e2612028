namespace QuavoNor.DraftBridge;

internal sealed partial class ImportWindowState
{
    sealed partial record FantasyRoomEntry(string Code, string Names, string Metadata = "",
        string Status = "", FantasyRoomFamily? Family = null);
}
