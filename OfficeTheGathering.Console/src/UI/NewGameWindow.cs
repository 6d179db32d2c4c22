using Terminal.Gui.App;
using Terminal.Gui.Input;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;
using OfficeTheGathering.Client;
using System.Collections.ObjectModel;

namespace OfficeTheGathering.Console.UI;

internal static class NewGameWindow
{
    // Restituisce true se la partita è stata creata, così il chiamante può
    // passare direttamente alla lista partite senza un giro extra.
    public static bool Show(IApplication app, UsersClient usersClient, GamesClient gamesClient, User currentUser,
        CancellationToken cancellationToken)
    {
        // On a load error the dialog is never shown and the method returns false.
        List<User> invitableUsers;
        try
        {
            // Il creatore è già giocatore: viene escluso dagli invitabili.
            invitableUsers = usersClient.GetAllUsersAsync(cancellationToken).GetAwaiter().GetResult()
                .Where(o => o.Id != currentUser.Id)
                .ToList();
        }
        catch (Exception ex)
        {
            MessageBox.ErrorQuery(app, "Nuova partita", $"Impossibile caricare l'elenco utenti: {ex.Message}", "OK");
            return false;
        }

        var dialog = new Dialog
        {
            Title = "Nuova partita",
            ButtonAlignment = Alignment.End,
            Width = Dim.Auto(DimAutoStyle.Auto, Dim.Percent(50), Dim.Percent(90)),
            Height = Dim.Auto(DimAutoStyle.Auto, Dim.Percent(50), Dim.Percent(90)),
            ShadowStyle = ShadowStyles.None
        };

        var nameLabel = new Label { X = 1, Y = 1, Text = "Nome partita" };
        dialog.Add(nameLabel);
        var nameField = new TextField { X = 1, Y = Pos.Bottom(nameLabel), Width = Dim.Fill(2) };
        dialog.Add(nameField);

        var playersLabel = new Label
        {
            X = 1,
            Y = Pos.Bottom(nameField) + 1,
            Text = "Invita giocatori (barra spaziatrice per selezionare)"
        };
        dialog.Add(playersLabel);
        var playersList = new ListView
        {
            X = 1,
            Y = Pos.Bottom(playersLabel),
            Width = Dim.Fill(2),
            Height = 8,
            ShowMarks = true,
            MarkMultiple = true
        };
        // Rows keep the same order as invitableUsers, so list index i maps to invitableUsers[i]
        // when gathering marks.
        playersList.SetSource(new ObservableCollection<string>(
            invitableUsers.Select(o => $"{o.DisplayName} <{o.Email}>")));
        // The cursor is set only when there is at least one row, so an empty list never gets an
        // index.
        if (invitableUsers.Count > 0)
            playersList.SelectedItem = 0;
        dialog.Add(playersList);

        // Etichetta per avvisi ed errori del dialogo.
        var errorLabel = new Label
        {
            X = 1,
            Y = Pos.Bottom(playersList) + 1,
            Width = Dim.Fill(2),
            Text = invitableUsers.Count == 0 ? "Nessun altro utente disponibile da invitare." : string.Empty
        };
        dialog.Add(errorLabel);

        var created = false;

        var createButton = new Button { Text = "Crea", IsDefault = true };
        createButton.Accepting += (_, e) =>
        {
            // Handled keeps the dialog from closing itself on any button; only RequestStop below
            // closes it, so a failed check leaves it open.
            e.Handled = true;
            // The name check happens before any call to the server, so an empty name never reaches
            // it.
            if (string.IsNullOrWhiteSpace(nameField.Text))
            {
                errorLabel.Text = "Errore: il nome della partita è obbligatorio.";
                return;
            }

            // An empty selection is allowed; the game is created with no invited players.
            var selectedPlayerIds = Enumerable.Range(0, invitableUsers.Count)
                .Where(i => playersList.Source.IsMarked(i))
                .Select(i => invitableUsers[i].Id)
                .ToList();

            try
            {
                gamesClient.CreateGameAsync(new CreateGameParameters
                {
                    DisplayName = nameField.Text,
                    PlayerIds = selectedPlayerIds
                }, cancellationToken).GetAwaiter().GetResult();
                // The flag is set only after the call has returned without error, so a failure
                // leaves the dialog open.
                created = true;
                app.RequestStop();
            }
            catch (Exception ex)
            {
                // On error the dialog stays open so the user can fix the input and retry.
                errorLabel.Text = $"Errore: {ex.Message}";
            }
        };

        var cancelButton = new Button { Text = "Annulla" };
        cancelButton.Accepting += (_, _) => app.RequestStop();

        dialog.AddButton(createButton);
        dialog.AddButton(cancelButton);
        // AddButton makes the last button added (Annulla) the default, and a Dialog closes on an
        // Enter that a field leaves unhandled: Crea stays the default and takes the fields' Enter.
        cancelButton.IsDefault = false;
        createButton.IsDefault = true;
        foreach (var field in new View[] { nameField, playersList })
            field.Accepting += (_, e) => { e.Handled = true; createButton.InvokeCommand(Command.Accept); };

        app.Run(dialog);
        dialog.Dispose();
        return created;
    }
}
