/*
 * Shows the main menu in a loop and rebuilds the item list on each pass. The "Tabelle" item is
 * added only for administrators. The chosen item's action runs to completion before the menu is
 * shown again. When "Nuova partita" reports a created game, the games list opens straight away.
 * The loop ends when the menu is closed without a choice, or when the user confirms logout, which
 * also calls authService.Logout.
 */
using OfficeTheGathering.Client;
using OfficeTheGathering.Console.Auth;
using Microsoft.AspNetCore.SignalR.Client;
using Terminal.Gui.App;
using Terminal.Gui.Input;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;

namespace OfficeTheGathering.Console.UI;

internal static class MainMenuWindow
{
    public static void Run(IApplication app, bool isAdministrator, MessageTypesClient messageTypesClient, PerkTypesClient perkTypesClient, SettingsClient settingsClient, UsersClient usersClient, GamesClient gamesClient, HubConnection hubConnection, User currentUser, DeviceCodeAuthService authService, CancellationToken cancellationToken)
    {
        bool loggedOut;
        do
        {
            // Reset on every pass, so only a logout confirmed during this iteration stops the
            // loop.
            loggedOut = false;
            var items = new List<MenuItem>();
            if (isAdministrator)
                items.Add(new("Tabelle", () => TablesMenuWindow.Run(app, messageTypesClient, perkTypesClient, settingsClient, cancellationToken)));
            items.Add(new("Nuova partita", () =>
            {
                if (NewGameWindow.Show(app, usersClient, gamesClient, currentUser, cancellationToken))
                    GamesListWindow.Show(app, usersClient, gamesClient, perkTypesClient, hubConnection, currentUser, cancellationToken);
            }));
            items.Add(new("Partite", () => GamesListWindow.Show(app, usersClient, gamesClient, perkTypesClient, hubConnection, currentUser, cancellationToken)));
            items.Add(new("Il gioco", () => ManualWindow.Show(app)));
            // The lambda assigns the captured local, so the while condition sees the result after
            // OnSelect returns.
            items.Add(new("Logout", () => loggedOut = ConfirmLogout(app, authService)));

            var selected = MenuScreen.Show(app, items, "Office The Gathering");
            // Null means the menu screen was closed with Esc, which leaves the whole method.
            if (selected is null)
                return;

            selected.OnSelect();
        } while (!loggedOut);
    }

    /// <summary>
    /// Returns true only for result 0, the first button "Sì"; any other result keeps the session.
    /// </summary>
    private static bool ConfirmLogout(IApplication app, DeviceCodeAuthService authService)
    {
        // "Uscita" logica, diversa dall'esci del MenuScreen main, che chiude
        // l'intera applicazione: qui l'utente sceglie di chiudere solo la sessione.
        if (MessageBox.Query(app, "Logout", "Uscire e forzare un nuovo login al prossimo avvio?",
                "Sì", "No") != 0)
            return false;

        authService.Logout();
        return true;
    }
}
