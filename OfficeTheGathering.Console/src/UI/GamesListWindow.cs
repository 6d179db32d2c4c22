/*
 * Lists the current user's games in a Terminal.Gui window and opens the chosen one in GameWindow.
 * It loops so that every return from a game rebuilds the list. Each pass fetches the user, builds
 * a new window, runs it until RequestStop, and disposes it. openGameId, which only the Accepting
 * handler sets, decides whether to open a game or leave.
 */
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.SignalR.Client;
using OfficeTheGathering.Client;
using Terminal.Gui.App;
using Terminal.Gui.Input;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;

namespace OfficeTheGathering.Console.UI;

// Elenco delle partite dell'utente corrente: con INVIO si apre la partita
// selezionata, con "Indietro" (o Esc) si torna al menu.
internal static class GamesListWindow
{
    public static void Show(IApplication app, UsersClient usersClient, GamesClient gamesClient, PerkTypesClient perkTypesClient,
        HubConnection hubConnection, User currentUser, CancellationToken cancellationToken)
    {
        // The list is loaded again after each game screen closes, so it shows the games' new state.
        while (true)
        {
            List<Game> games = [];
            string? error = null;
            try
            {
                // The user is read again because its games carry the state shown in the list.
                var user = usersClient.EnsureUserForCurrentIdentityAsync(cancellationToken).GetAwaiter().GetResult();
                // Game users without a game are dropped, so list indexes line up with games; a
                // user with no game users gives an empty list.
                games = (user.GameUsers ?? []).Select(o => o.Game).Where(o => o is not null).ToList();
            }
            catch (Exception ex)
            {
                // A failed load still shows the window, with an empty list and the message in the
                // label, so the user can go back.
                error = ex.Message;
            }

            var window = ScreenChrome.CreateFunctionalWindow("Office The Gathering > Partite", out var contentArea);

            var gamesList = new ListView { X = 0, Y = 0, Width = Dim.Fill(), Height = Dim.Fill(3) };
            gamesList.SetSource(new ObservableCollection<string>(games.Select(DescribeGame)));
            if (games.Count > 0)
                gamesList.SelectedItem = 0;
            contentArea.Add(gamesList);

            var info = new Label
            {
                X = 0,
                Y = Pos.Bottom(gamesList),
                Width = Dim.Fill(),
                Text = error is not null ? $"Errore: {error}" : games.Count == 0 ? "Nessuna partita." : string.Empty
            };
            contentArea.Add(info);

            string? openGameId = null;
            gamesList.Accepting += (_, e) =>
            {
                // The pattern fails when nothing is selected, and the bound check covers an empty
                // list; Handled is set either way.
                if (gamesList.SelectedItem is int index && index < games.Count)
                {
                    openGameId = games[index].Id;
                    app.RequestStop();
                }
                e.Handled = true;
            };

            var backButton = new Button { Text = "< Indietro", X = Pos.Align(Alignment.End), Y = Pos.Bottom(info) + 1 };
            backButton.Accepting += (_, _) => app.RequestStop();
            contentArea.Add(backButton);

            window.KeyDown += (_, key) =>
            {
                if (key == Key.Esc)
                {
                    app.RequestStop();
                    key.Handled = true;
                }
            };

            gamesList.SetFocus();
            app.Run(window);
            window.Dispose();

            // Back, Esc or closing the window leave openGameId null and end the loop.
            if (openGameId is null)
                return;

            GameWindow.Show(app, gamesClient, perkTypesClient, hubConnection, currentUser, openGameId, cancellationToken);
        }
    }

    /// <summary>
    /// Over is tested before Ready, so a finished game reads "terminata" whatever Ready holds; a
    /// ready game at turn 5 reads "in corso, turno 5".
    /// </summary>
    private static string DescribeGame(Game game) =>
        $"{game.DisplayName} — {(game.Over ? "terminata" : game.Ready ? $"in corso, turno {game.CurrentTurn}" : "in attesa")}";
}
