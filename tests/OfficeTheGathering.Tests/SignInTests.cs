/*
 * Signs in through the device-code flow against the fixture's identity server. SignInAsync fills
 * the consent form with a name, an email, the administrator box and an answer. The tests check the
 * issued token and role, a refused login, and how the on-disk token cache is reused on a new start
 * or renewed once it has expired.
 */
using OfficeTheGathering.Console.Auth;
using OfficeTheGathering.Tests.Support;
using Xunit;

namespace OfficeTheGathering.Tests;

[Collection(nameof(StandInFixture))]
public class SignInTests(StandInFixture server)
{
    [Fact]
    public async Task DeviceLoginGivesATokenAndTheRoleTheFormTicked()
    {
        // Ticking the administrator box on the form yields a token that carries the administrator
        // role.
        var administrator = await server.SignInAsync("Carla", "carla@example.com", administrator: true);
        Assert.False(string.IsNullOrEmpty(await administrator.GetAccessTokenAsync(CancellationToken.None)));
        Assert.True(await administrator.IsAdministratorAsync(CancellationToken.None));

        var user = await server.SignInAsync("Dario", "dario@example.com", administrator: false);
        Assert.False(await user.IsAdministratorAsync(CancellationToken.None));
    }

    [Fact]
    public async Task RefusedLoginFailsWithAccessDenied()
    {
        // Answering the form with a refusal makes sign-in throw, with the OAuth error code at the
        // start of the message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => server.SignInAsync("Elena", "elena@example.com", false, answer: "Rifiuta"));
        Assert.StartsWith("Login fallito: access_denied", error.Message);
    }

    [Fact]
    public async Task CachedTokenIsReusedAndAnExpiredOneIsRenewed()
    {
        var first = await server.SignInAsync("Franca", "franca@example.com", false);
        var token = await first.GetAccessTokenAsync(CancellationToken.None);

        // A new service, as at the next start: no device flow, or the test would hang on it.
        var cached = await new DeviceCodeAuthService(new HttpClient(), server.Options).GetAccessTokenAsync(new CancellationTokenSource(5000).Token);
        Assert.Equal(token, cached);

        var stored = TokenCache.Load()!;
        // Back-dating the expiry by a minute makes the cached token count as expired, forcing a
        // refresh on the next request.
        stored.ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1);
        TokenCache.Save(stored);
        var renewing = new DeviceCodeAuthService(new HttpClient(), server.Options);
        var renewed = await renewing.GetAccessTokenAsync(new CancellationTokenSource(5000).Token);
        Assert.NotEqual(token, renewed);
        Assert.False(await renewing.IsAdministratorAsync(CancellationToken.None));
        // The renewed token is saved with a new expiry well beyond half an hour, and the role
        // stays non-administrator after renewal.
        Assert.True(TokenCache.Load()!.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(30));
    }
}
