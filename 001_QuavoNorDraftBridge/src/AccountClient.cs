/*
 * Holds the sign-in tokens with their expiry times, and the signed-in user's profile.
 */
namespace QuavoNor.DraftBridge;
public sealed record AccountTokens(string AccessToken,string RefreshToken,DateTimeOffset AccessExpiresAt,DateTimeOffset RefreshExpiresAt,string Scope="profile:read");
public sealed record AccountProfile(int Id,string Name,string AvatarUrl,string GameNickname,string? AvatarImageUrl=null);
