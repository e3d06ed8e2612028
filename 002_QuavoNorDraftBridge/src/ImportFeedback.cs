namespace QuavoNor.DraftBridge;

internal sealed record ImportFeedback(bool LobbyUpdated, string? Warning);
