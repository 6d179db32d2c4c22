/*
 * Startup for the console client: reads appsettings.json, sets up NLog with an optional Sentry
 * target, signs the user in with a device code flow, then wires API clients and a SignalR game hub
 * to that sign-in before running the terminal UI. Every API client and the hub take tokens from
 * the same auth service, and one cancellation token, fired by Ctrl+C, flows through sign-in, hub
 * start, welcome screen and main menu. The welcome screen must yield a user before the main menu
 * runs.
 */
using NLog;
using OfficeTheGathering.Client;
using OfficeTheGathering.Console.Auth;
using OfficeTheGathering.Console.UI;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Terminal.Gui.App;
using Terminal.Gui.Configuration;
using Console = System.Console;

internal class Program
{
    private static async Task Main(string[] args)
    {
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .Build();

        // The Sentry target is switched to LogLevel.Off when no DSN is configured, so an empty DSN
        // disables Sentry logging rather than failing.
        new Cloud.Dralenex.Shared.Shared.Helpers.NLogBuilder()
            .WithApplicationName("OfficeTheGathering.Console")
            .WithSentry(configuration["Sentry:Dsn"] ?? "", string.IsNullOrEmpty(configuration["Sentry:Dsn"]) ? LogLevel.Off : LogLevel.Info, true)
            .Build(null);

        var logger = LogManager.GetCurrentClassLogger();
        logger.Info("NLog started");

        // The `!` only silences nullable warnings, so appsettings.json is expected to contain an
        // Oidc section and an Api:BaseUri value.
        var oidcOpts = configuration.GetSection("Oidc").Get<OidcOptions>()!;
        var apiBaseUri = configuration["Api:BaseUri"]!;

        using var cancellationSource = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive after Ctrl+C; the cancelled token then surfaces
        // as OperationCanceledException and reaches the catch that prints the cancellation
        // message.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancellationSource.Cancel(); };

        try
        {
            User user;
            UsersClient usersClient;
            MessageTypesClient messageTypesClient;
            using var httpClient = new HttpClient();
            var authService = new DeviceCodeAuthService(httpClient, oidcOpts);
            // A token is obtained up front, so sign-in finishes before any API call or UI; the
            // same method is then handed to every client and the hub as their token source.
            await authService.GetAccessTokenAsync(cancellationSource.Token);
            var isAdministrator = await authService.IsAdministratorAsync(cancellationSource.Token);
            // A second HttpClient is shared by all five API clients, separate from the one the
            // auth service uses.
            using var apiHttpClient = new HttpClient();

            usersClient = new UsersClient(apiBaseUri, apiHttpClient);
            usersClient.AccessTokenProvider = authService.GetAccessTokenAsync;
            messageTypesClient = new MessageTypesClient(apiBaseUri, apiHttpClient);
            messageTypesClient.AccessTokenProvider = authService.GetAccessTokenAsync;
            var perkTypesClient = new PerkTypesClient(apiBaseUri, apiHttpClient);
            perkTypesClient.AccessTokenProvider = authService.GetAccessTokenAsync;
            var settingsClient = new SettingsClient(apiBaseUri, apiHttpClient);
            settingsClient.AccessTokenProvider = authService.GetAccessTokenAsync;
            var gamesClient = new GamesClient(apiBaseUri, apiHttpClient);
            gamesClient.AccessTokenProvider = authService.GetAccessTokenAsync;

            // TrimEnd avoids a doubled slash, so both "api" and "api/" become "api/hubs/game".
            var hubConnection = new HubConnectionBuilder()
                .WithUrl(apiBaseUri.TrimEnd('/') + "/hubs/game", options =>
                {
                    options.AccessTokenProvider = () => authService.GetAccessTokenAsync(cancellationSource.Token);
                })
                .WithAutomaticReconnect()
                .Build();
            try
            {
                try
                {
                    // A failed start is swallowed, so the UI still opens without a live hub
                    // connection; automatic reconnect only covers connections that had been
                    // established.
                    await hubConnection.StartAsync(cancellationSource.Token);
                }
                catch
                {
                }
                using var app = Application.Create().Init();
                ConsoleTheme.Apply();
                // Flat borders and no drop shadows for the whole UI.
                WindowSettings.Current = WindowSettings.Current with
                {
                    DefaultBorderStyle = Terminal.Gui.Drawing.LineStyle.None,
                    DefaultShadow = Terminal.Gui.ViewBase.ShadowStyles.None,
                };
                DialogSettings.Current = DialogSettings.Current with
                {
                    DefaultShadow = Terminal.Gui.ViewBase.ShadowStyles.None,
                };
                // A null user means the welcome screen closed without loading one; returning here
                // still runs the finally block below.
                user = WelcomeScreen.ShowAndLoad(app, usersClient, cancellationSource.Token)!;
                if (user == null)
                    return;

                MainMenuWindow.Run(app, isAdministrator, messageTypesClient, perkTypesClient, settingsClient, usersClient, gamesClient, hubConnection, user, authService, cancellationSource.Token);
            }
            finally
            {
                // Disposal runs on every exit from the block above, including cancellation and the
                // early return.
                if (hubConnection != null)
                {
                    await hubConnection.DisposeAsync();
                }
            }
            
        }
        catch (OperationCanceledException)
        {
            // Cancellation at any stage, not only during sign-in, ends up here.
            Console.WriteLine("Login annullato.");
        }
        catch (Exception ex)
        {
            // Only the exception message is printed; no stack trace reaches the console.
            Console.WriteLine("Errore: " + ex.Message);
        }
    }
}
