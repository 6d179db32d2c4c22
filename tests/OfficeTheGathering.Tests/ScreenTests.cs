/*
 * Drives the console's Terminal.Gui screens end to end against live API clients from the shared
 * fixture. Each test chains scripted steps on the Ui helper: expected text, key presses, button
 * presses, field fills, row selections and predicates over the top view. The chain ends with Run,
 * which hands the application to the screen under test and returns whatever that screen returns.
 * Server state is re-read through the same clients after UI steps, so each check tests what was
 * actually saved, not what the screen shows.
 */
using OfficeTheGathering.Client;
using OfficeTheGathering.Console.Auth;
using OfficeTheGathering.Console.UI;
using OfficeTheGathering.Tests.Support;
using Terminal.Gui.Input;
using Terminal.Gui.Testing;
using Terminal.Gui.Views;
using Xunit;

namespace OfficeTheGathering.Tests;

/// <summary>Each job of the console through the screens MainMenuWindow and TablesMenuWindow open.</summary>
[Collection(nameof(StandInFixture))]
public class ScreenTests(StandInFixture server)
{
    /// <summary>
    /// Admin is the fixture's administrator session; most tests drive screens with its clients.
    /// </summary>
    private Session Admin => server.Admin;

    [Fact]
    public void WelcomeLoadsTheUserAndThrowsAServerErrorBackAfterClosing()
    {
        using (var ui = new Ui())
        {
            // Enter dismisses the greeting, and Run returns the user the screen loaded from the
            // server.
            var user = ui.Expect("Bentornato/a, Alice! Premi INVIO per continuare.").Send(Key.Enter)
                .Run(app => WelcomeScreen.ShowAndLoad(app, Admin.Users, CancellationToken.None));
            Assert.Equal(Admin.User.Id, user.Id);
        }

        using (var ui = new Ui())
        {
            // A client built over a bare HttpClient sends no token, so the server answers 401.
            var anonymous = new UsersClient(server.Authority + "/", new HttpClient());
            // The screen shows the error first, and only after Enter does the ApiException come
            // out of Run.
            var error = Assert.Throws<ApiException>(() => ui.Expect("Errore: HTTP 401").Send(Key.Enter)
                .Run(app => WelcomeScreen.ShowAndLoad(app, anonymous, CancellationToken.None)));
            Assert.Equal(401, error.StatusCode);
        }
    }

    [Fact]
    public async Task MainMenuShowsTablesOnlyToAnAdministratorAndLogsOutOnYes()
    {
        // An administrator sees the Tabelle button; Esc leaves the menu without choosing anything.
        using (var ui = new Ui())
            ui.Expect(MenuArt.Render("Tabelle")).Send(Key.Esc).Run(app => RunMainMenu(app, Admin, true));

        // A separate non-administrator session, so the administrator's cached token is not the one
        // cleared on logout.
        var session = await server.SessionAsync("Giada", "giada@example.com", false);
        using (var ui = new Ui())
        {
            // Declining the logout prompt must keep the cached token. Confirming it must clear the
            // token and close the menu, which is checked after Run returns.
            ui.Expect(MenuArt.Render("Partite"))
                .Then("niente Tabelle", top => Ui.Find<Button>(top, o => o.Text == MenuArt.Render("Tabelle")) is null)
                .Press(MenuArt.Render("Logout")).Press("No")
                .Expect(MenuArt.Render("Partite"))
                .Then("login tenuto", _ => TokenCache.Load() is not null)
                .Press(MenuArt.Render("Logout")).Press("Sì")
                .Run(app => RunMainMenu(app, session, false));
        }
        Assert.Null(TokenCache.Load());
    }

    /// <summary>
    /// Passes every client of the session to the menu, so the menu reaches the same server state
    /// the test reads back.
    /// </summary>
    private static void RunMainMenu(Terminal.Gui.App.IApplication app, Session session, bool isAdministrator) =>
        MainMenuWindow.Run(app, isAdministrator, session.MessageTypes, session.PerkTypes, session.Settings, session.Users,
            session.Games, session.Hub, session.User, session.Auth, CancellationToken.None);

    [Fact]
    public void MessageTypesAreCreatedEditedAndDeletedAndABadNumberSavesNothing()
    {
        var client = Admin.MessageTypes;
        // Both helpers query the server afresh on every call, blocking on Result. IndexOf assumes
        // the table lists rows in the same order the client returns them.
        MessageType? Row(string name) => client.GetAllAsync().Result.SingleOrDefault(o => o.DisplayName == name);
        int IndexOf(string name) => client.GetAllAsync().Result.ToList().FindIndex(o => o.DisplayName == name);

        using var ui = new Ui();
        // The chain creates a row, renames it with Enter as the save key, and opens a second form
        // where a non-numeric Esperienza shows a validation message instead of saving. That form
        // is then fixed and cancelled, and finally the renamed row is deleted.
        ui.Press(MenuArt.Render("Message Types"))
            .Press("Nuovo").Fill("Nome", "Stampante inceppata").Fill("Esperienza", "4").Fill("Quantità", "2").Press("OK")
            .Then("creato", _ => Row("Stampante inceppata") is { Experience: 4, Quantity: 2 })
            .SelectRow<TableView>(_ => IndexOf("Stampante inceppata"))
            .Press("Modifica").Fill("Nome", "Stampante ferma").Send(Key.Enter)
            .Then("modificato", _ => Row("Stampante ferma") is { Experience: 4 } && Row("Stampante inceppata") is null)
            .Press("Nuovo").Fill("Nome", "Fax").Fill("Esperienza", "molta").Send(Key.Enter)
            .Expect("Valore non valido per 'Esperienza'").Fill("Esperienza", "1").Fill("Quantità", "1").Press("Annulla")
            .SelectRow<TableView>(_ => IndexOf("Stampante ferma"))
            .Press("Elimina").Press("Sì")
            .Then("eliminato", _ => Row("Stampante ferma") is null)
            .Press("< Indietro").Send(Key.Esc)
            .Run(app => TablesMenuWindow.Run(app, client, Admin.PerkTypes, Admin.Settings, CancellationToken.None));
        // Cancelling after the fixed values must still save nothing.
        Assert.Null(Row("Fax"));
    }

    [Fact]
    public void PerkTypesSaveTheQueueActionAndSettingsSaveAndClearTheExpiration()
    {
        Setting? Row(string key) => Admin.Settings.GetAllAsync().Result.SingleOrDefault(o => o.Key == key);
        // Saved elsewhere with an offset that isn't this machine's: an unchanged expiration keeps its instant.
        var quarterEnd = new DateTimeOffset(2027, 3, 31, 18, 0, 0, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2027, 3, 31)) + TimeSpan.FromHours(2));
        Admin.Settings.CreateAsync(new Setting { Key = "trimestre", StoredValue = "marzo", Expiration = quarterEnd }).Wait();

        using var ui = new Ui();
        // The typed Scadenza is expected back as that local wall-clock time, since the check
        // builds the DateTimeOffset from a local DateTime. Clearing the field must store a null
        // expiration and keep the value.
        ui.Press(MenuArt.Render("Perk Types"))
            .Press("Nuovo").Fill("Nome", "Delega").Then("Copia a caso", top =>
            {
                // The first option selector on the form is set directly to 2, and the save is then
                // checked through ActionOnQueue equal to 2.
                Ui.Find<OptionSelector>(top, _ => true)!.Value = 2;
                return true;
            }).Press("OK")
            .Then("salvato", _ => Admin.PerkTypes.GetAllAsync().Result.Any(o => o.DisplayName == "Delega" && o.ActionOnQueue == 2))
            .Press("< Indietro")
            .Press(MenuArt.Render("Impostazioni"))
            .SelectRow<TableView>(_ => Admin.Settings.GetAllAsync().Result.ToList().FindIndex(o => o.Key == "trimestre"))
            .Press("Modifica").Fill("Valore", "aprile").Press("OK")
            .Then("stessa scadenza", _ => Row("trimestre") is { StoredValue: "aprile" } row && row.Expiration == quarterEnd)
            .Press("Nuovo").Fill("Chiave", "chiusura").Fill("Valore", "venerdì").Fill("Scadenza", "2027-01-29 18:00").Press("OK")
            .Then("scadenza", _ => Row("chiusura")?.Expiration == new DateTimeOffset(new DateTime(2027, 1, 29, 18, 0, 0)))
            .SelectRow<TableView>(_ => Admin.Settings.GetAllAsync().Result.ToList().FindIndex(o => o.Key == "chiusura"))
            .Press("Modifica").Fill("Scadenza", "").Press("OK")
            .Then("senza scadenza", _ => Row("chiusura") is { Expiration: null, StoredValue: "venerdì" })
            .Press("< Indietro").Press(MenuArt.Render("Indietro"))
            .Run(app => TablesMenuWindow.Run(app, Admin.MessageTypes, Admin.PerkTypes, Admin.Settings, CancellationToken.None));
    }

    [Fact]
    public void NewGameNeedsANameAndCreatesTheGameWithTheMarkedPlayer()
    {
        // Games are counted through the administrator's own game users, so only games the
        // administrator joined are seen.
        IEnumerable<Game> Games() => Admin.Users.EnsureUserForCurrentIdentityAsync().Result.GameUsers.Select(o => o.Game);
        var before = Games().Count();

        using var ui = new Ui();
        // An empty name with Enter must show the error and create nothing. Then one player row is
        // marked with Space, and the named game is submitted.
        var created = ui.Fill("Nome partita", "").Send(Key.Enter).Expect("Errore: il nome della partita è obbligatorio.")
            .Then("nessuna partita", _ => Games().Count() == before)
            .SelectRow<ListView>(list => list.Source!.ToList().Cast<object>().ToList().FindIndex(o => o.ToString()!.StartsWith("Bruno")))
            .Send(Key.Space).Fill("Nome partita", "Chiusura di bilancio").Send(Key.Enter)
            .Run(app => NewGameWindow.Show(app, Admin.Users, Admin.Games, Admin.User, CancellationToken.None));

        // Run returns true once a game has been created.
        Assert.True(created);
        var game = Games().Single(o => o.DisplayName == "Chiusura di bilancio");
        // The creator comes first, then the marked player.
        Assert.Equal([Admin.User.Id, server.Player.User.Id], Admin.Games.GetFullGameModelAsync(game.Id).Result.GameUsers.Select(o => o.UserId));
    }

    [Fact]
    public void AGameFromTheListIsPlayedAndAnotherPlayersTurnReachesTheLog()
    {
        var created = Admin.Games.CreateGameAsync(new CreateGameParameters { DisplayName = "Inventario", PlayerIds = [server.Player.User.Id] }).Result;
        var game = Admin.Games.GetFullGameModelAsync(created.Id).Result;
        var mine = game.GameUsers.Single(o => o.UserId == Admin.User.Id);
        var other = game.GameUsers.Single(o => o.UserId == server.Player.User.Id);
        var perk = mine.GameUserPerks.Single().PerkType.DisplayName;
        // Builds the status-line prefix from fresh server values, padded to three digits; for
        // example, stamina 95 and boredom 3 start with "E:095 | N:003".
        string Stats()
        {
            var me = Admin.Games.GetFullGameModelAsync(game.Id).Result.GameUsers.Single(o => o.Id == mine.Id);
            return $"E:{me.Stamina:000} | N:{me.Boredom:000} | R:{me.Aggravation:000} | X:{me.Experience:000} |";
        }

        // Starting at MaxValue makes the elapsed-time check negative until the other player's play
        // sets the real start time, so that check cannot pass early.
        var played = DateTime.MaxValue;
        using var ui = new Ui();
        // The chain opens the game from the list, plays turn 1 with the dealt perk, and checks the
        // log entry and the move to turn 2 with updated stats. It then opens the perk dialog while
        // another player plays, and expects that player's turn to reach the log once the dialog
        // closes.
        ui.Expect("Inventario — in corso, turno 1")
            .SelectRow<ListView>(list => list.Source!.ToList().Cast<object>().ToList().FindIndex(o => o.ToString()!.StartsWith("Inventario")))
            .Send(Key.Enter)
            .Press("Continua")
            .Expect("Le tue carte — turno 1/40").Expect(mine.GameUserMessages.Single(o => o.AtTurn == 1).MessageType.DisplayName).Expect(perk)
            .Press("+").Press("Fine turno")
            .Expect("— Turno 1 (tu) —").Expect($"Hai usato \"{perk}\"")
            .Expect("Le tue carte — turno 2/40").Then("statistiche nuove", top => Ui.Find<Label>(top, o => o.Text.StartsWith(Stats())) is not null)
            .Then("aprire Tutti i perk", top =>
            {
                // The dialog runs inside the button's handler: the key is only queued, so the loop takes it as a typed one.
                Ui.Find<Button>(top, o => o.Text == "?")!.SetFocus();
                // With the button focused, the queued Enter activates it when the loop reads it;
                // the step returns true at once, so the chain goes on to wait for the dialog.
                ui.App.GetInputInjector().InjectKey(Key.Enter, new InputInjectionOptions { Mode = InputInjectionMode.Pipeline, AutoProcess = false });
                return true;
            }).Expect("Tutti i perk")
            .Then("Bruno gioca", _ => { played = DateTime.UtcNow; return server.Player.Games.PlayCurrentTurnAsync(new PlayTurnParameters { GameUserId = other.Id }) is not null; })
            .Then("il suo turno arriva", _ => DateTime.UtcNow - played > TimeSpan.FromSeconds(1))
            .Then("Tutti i perk resta aperto", top => top.Title == "Tutti i perk").Press("OK")
            .Expect("— Turno 1 — Bruno —")
            .Press("< Indietro").Expect("Inventario — in corso, turno 2").Send(Key.Esc)
            .Run(app => GamesListWindow.Show(app, Admin.Users, Admin.Games, Admin.PerkTypes, Admin.Hub, Admin.User, CancellationToken.None));
    }

    [Fact]
    public void GamesListTellsWhenThereAreNoGamesOrTheyCannotBeLoaded()
    {
        // A freshly signed-in user with no games.
        var newcomer = server.SessionAsync("Ivo", "ivo@example.com", false).Result;
        using (var ui = new Ui())
            ui.Expect("Nessuna partita.").Press("< Indietro")
                .Run(app => GamesListWindow.Show(app, newcomer.Users, newcomer.Games, newcomer.PerkTypes, newcomer.Hub, newcomer.User, CancellationToken.None));

        // A users client without a token fails the load with 401, which the list shows as an
        // error.
        var anonymous = new UsersClient(server.Authority + "/", new HttpClient());
        using (var ui = new Ui())
            ui.Expect("Errore: HTTP 401").Send(Key.Esc)
                .Run(app => GamesListWindow.Show(app, anonymous, Admin.Games, Admin.PerkTypes, Admin.Hub, Admin.User, CancellationToken.None));
    }

    [Fact]
    public void ManualShowsItsHeadingsInUpperCaseWithoutMarkdown()
    {
        using var ui = new Ui();
        // Headings must appear in upper case and followed by a newline, with no '#' or '**' left
        // from the source text.
        ui.Then("manuale", top => Ui.Find<TextView>(top, o => o.Text.Contains("LO SCOPO\n") && o.Text.Contains("I TASTI DELLA SCHERMATA DI GIOCO")
                && !o.Text.Contains('#') && !o.Text.Contains("**")) is not null)
            .Send(Key.Esc)
            .Run(ManualWindow.Show);
    }
}
