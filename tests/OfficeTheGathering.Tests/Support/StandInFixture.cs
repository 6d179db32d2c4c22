using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;
using OfficeTheGathering.Client;
using OfficeTheGathering.Console.Auth;
using StandInServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OfficeTheGathering.Tests.Support;

internal static class TestFolders
{
    /// <summary>
    /// Created once per test run under the system temp folder; the data files and the token cache
    /// folder both live beneath it.
    /// </summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("otg-tests-").FullName;

    /// <summary>The token cache (LocalApplicationData) lives in a temporary folder, never the user's own.</summary>
    [ModuleInitializer]
    public static void PointLocalDataAtTemp() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
}

/// <summary>A signed-in user with the clients the console builds for it.</summary>
internal sealed record Session(DeviceCodeAuthService Auth, User User, UsersClient Users, MessageTypesClient MessageTypes,
    PerkTypesClient PerkTypes, SettingsClient Settings, GamesClient Games, HubConnection Hub);

/// <summary>The stand-in server started in-process on a free loopback port, with a fresh data file.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    /// <summary>
    /// Shared by every form post; the API clients each get their own HttpClient instead.
    /// </summary>
    private static readonly HttpClient Http = new();
    private WebApplication _server = null!;

    public string Authority { get; private set; } = null!;
    internal Session Admin { get; private set; } = null!;
    internal Session Player { get; private set; } = null!;

    /// <summary>
    /// A new options object is built on every read, so it always carries the current Authority.
    /// </summary>
    internal OidcOptions Options => new() { Authority = Authority, ClientId = "tests", Scope = "openid profile email offline_access" };

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, and a random file name means every run starts with
        // an empty data file.
        _server = StandIn.Build(["--urls", "http://127.0.0.1:0", "--DataFile", Path.Combine(TestFolders.Root, Path.GetRandomFileName())]);
        await _server.StartAsync();
        // The real address is known only after StartAsync has bound the port.
        Authority = _server.Urls.First();
        Admin = await SessionAsync("Alice", "alice@example.com", true);
        Player = await SessionAsync("Bruno", "bruno@example.com", false);
    }

    /// <summary>Signs in from scratch, answering the form the way a person in the browser would.</summary>
    internal async Task<DeviceCodeAuthService> SignInAsync(string name, string email, bool administrator, string answer = "Approva")
    {
        // Clearing the cache forces a full device-code round trip instead of reusing tokens from
        // an earlier sign-in.
        TokenCache.Clear();
        var auth = new DeviceCodeAuthService(new HttpClient(), Options);
        var printed = new StringWriter();
        var console = System.Console.Out;
        // Synchronized because the flow writes from its own task while this loop reads the text.
        System.Console.SetOut(TextWriter.Synchronized(printed));
        try
        {
            // Deliberately not awaited yet: the token arrives only after the form below is
            // answered.
            var token = auth.GetAccessTokenAsync(CancellationToken.None);
            Match code;
            // Polls every 20 ms until the prompt with the user code has been printed.
            while (!(code = Regex.Match(printed.ToString(), @"inserisci il codice (\w+)")).Success)
                await Task.Delay(20);
            // Only the default "Approva" maps to approve; any other answer denies the request.
            await AnswerFormAsync(code.Groups[1].Value, name, email, administrator, answer == "Approva" ? "approve" : "deny");
            await token;
        }
        finally
        {
            // Restored even when sign-in throws, so later tests still write to the real console.
            System.Console.SetOut(console);
        }
        return auth;
    }

    private async Task AnswerFormAsync(string userCode, string name, string email, bool administrator, string answer)
    {
        var form = new Dictionary<string, string> { ["user_code"] = userCode, ["name"] = name, ["email"] = email, ["answer"] = answer };
        // The field is sent only for administrators; otherwise it is left out of the form.
        if (administrator)
            form["administrator"] = "true";
        (await Http.PostAsync(Authority + "/device", new FormUrlEncodedContent(form))).EnsureSuccessStatusCode();
    }

    internal async Task<Session> SessionAsync(string name, string email, bool administrator)
    {
        var auth = await SignInAsync(name, email, administrator);
        var baseUri = Authority + "/";
        var http = new HttpClient();
        var users = new UsersClient(baseUri, http) { AccessTokenProvider = auth.GetAccessTokenAsync };
        // Built as Program builds it.
        var hub = new HubConnectionBuilder()
            .WithUrl(baseUri.TrimEnd('/') + "/hubs/game", options => options.AccessTokenProvider = () => auth.GetAccessTokenAsync(CancellationToken.None))
            .WithAutomaticReconnect()
            .Build();
        // The hub is started before the user record is ensured, so the connection already exists
        // when the session is returned.
        await hub.StartAsync();
        return new Session(auth, await users.EnsureUserForCurrentIdentityAsync(),
            users,
            new MessageTypesClient(baseUri, http) { AccessTokenProvider = auth.GetAccessTokenAsync },
            new PerkTypesClient(baseUri, http) { AccessTokenProvider = auth.GetAccessTokenAsync },
            new SettingsClient(baseUri, http) { AccessTokenProvider = auth.GetAccessTokenAsync },
            new GamesClient(baseUri, http) { AccessTokenProvider = auth.GetAccessTokenAsync },
            hub);
    }

    /// <summary>
    /// The hubs are disposed before the server so their connections close while it is still
    /// running.
    /// </summary>
    public async Task DisposeAsync()
    {
        await Admin.Hub.DisposeAsync();
        await Player.Hub.DisposeAsync();
        await _server.DisposeAsync();
    }
}

/// <summary>
/// Tests in this collection share one fixture instance, so one server and one pair of sessions
/// serve them all.
/// </summary>
[CollectionDefinition(nameof(StandInFixture))]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>;
