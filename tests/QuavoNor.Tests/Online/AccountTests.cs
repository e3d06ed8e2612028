using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Online;

/// <summary>Sign-in as the panel does it: the browser stand-in opens the server's page, which redirects to the loopback callback.</summary>
[Collection("online")]
public class AccountTests(LeagueServerFixture server)
{
    [Fact]
    public async Task SignsInRefreshesRestoresAndSignsOut()
    {
        var account = new PluginAccount(server.Http, new WindowsAccountStore());
        var profile = await account.Login("en", UnityEngine.Application.OpenURL, default);
        Assert.Equal((1, "LocalPlayer"), (profile.Id, profile.GameNickname));
        Assert.True(AvatarImage.Safe((await account.Avatar(profile.AvatarImageUrl ?? profile.AvatarUrl, default))!));
        var saved = new WindowsAccountStore().Load()!;
        // A new session reads the protected store; its 30-second access token is renewed before /me.
        Assert.Equal(profile, await new PluginAccount(server.Http, new WindowsAccountStore()).Restore(default));
        var renewed = new WindowsAccountStore().Load()!;
        Assert.NotEqual(saved.RefreshToken, renewed.RefreshToken);
        Assert.Contains("bid:play", renewed.Scope);
        var restored = new PluginAccount(server.Http, new WindowsAccountStore());
        Assert.NotNull(await restored.TradingAccess(default));
        await restored.Logout(default);
        Assert.Null(new WindowsAccountStore().Load());
        Assert.Null(await new PluginAccount(server.Http, new WindowsAccountStore()).Restore(default));
    }
}
