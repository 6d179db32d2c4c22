/*
 * Renders one game as a terminal screen and rebuilds it from server data in a loop until the
 * player goes back. Each pass fetches the full game and the current turn holder. It then lays out
 * the player's ready message cards, unspent perks and stats, the other players and a newest-first
 * log, and runs the window modally. Ending the turn, refreshing, or a SignalR event for this game
 * stops the window, and the loop rebuilds it with fresh data; back and Esc set a flag that ends
 * the loop. The selected perk, the log entries and the count of entries already shown live outside
 * the loop, so they survive each rebuild, and new entries are typed in word by word by a timer.
 */
using System.Text;
using Microsoft.AspNetCore.SignalR.Client;
using OfficeTheGathering.Client;
using Terminal.Gui.Drawing;
using Terminal.Gui.App;
using Terminal.Gui.Input;
using Terminal.Gui.Views;
using Terminal.Gui.ViewBase;

namespace OfficeTheGathering.Console.UI;

/// <summary>
/// Schermata di gioco: carte e perk del turno a sinistra, giocatori e log a destra. Gli eventi degli
/// altri giocatori arrivano in tempo reale da SignalR e ricaricano la schermata.
/// </summary>
internal static class GameWindow
{
    /// <summary>
    /// Nomi dei livelli (GameUser.Level intero dalla WebApi): Junior = 0 ... Founder = 4.
    /// </summary>
    private static readonly string[] LevelNames = ["Junior", "Mid/Senior", "Senior", "Master", "Founder"];

    /// <summary>GameUser.Role e' un intero: il valore per un invitato che deve ancora accettare.</summary>
    private const int RoleInvited = 0;

    /// <summary>Evento SignalR che arriva quando un giocatore ha fatto il proprio turno.</summary>
    private const string TurnPlayedEvent = "TurnPlayed";

    /// <summary>Larghezza di una card messaggio.</summary>
    private const int MessageCardWidth = 22;

    /// <summary>
    /// Width of a perk card, also passed to Card.ArrangeGrid as the column width of the perk grid.
    /// </summary>
    private const int PerkCardWidth = 22;

    /// <summary>Altezza della card di un giocatore.</summary>
    private const int PlayerCardHeight = 3;

    /// <summary>Cadenza della rivelazione parola per parola del log (~50 parole al secondo).</summary>
    private const int LogWordRevealIntervalMs = 20;

    /// <summary>Pausa al termine di ciascun evento del log.</summary>
    private const int LogEntryPauseMs = 350;

    /// <summary>Separatore tra le entry del log.</summary>
    private const string LogEntrySeparator = "\n";

    /// <param name="gameId">Id della partita da visualizzare.</param>
    public static void Show(
        IApplication app, GamesClient gamesClient, PerkTypesClient perkTypesClient,
        HubConnection hubConnection, User currentUser, string gameId, CancellationToken cancellationToken)
    {
        // Called once, before the first load, so reloads inside the loop never repeat the warning.
        WarnIfTerminalTooSmall(app);

        // Perk selezionato per il prossimo turno.
        string? selectedPerkId = null;

        // Log degli eventi della partita, tenuto in memoria finche' la schermata resta aperta.
        List<string> log = [];

        // Set only by the back button and Esc; every other stop of the window leads to a rebuild
        // with freshly loaded data.
        bool backRequested = false;
        // Lets each rebuild split the log into text already seen and entries still to animate. It
        // only advances when an animation runs to its end, so entries whose animation is cut short
        // by a reload are typed again on the next pass.
        int shownLogCount = 0;  // quante entry del log sono gia' state mostrate nel riquadro log

        // One iteration per displayed window: load, build, run, dispose.
        while (!backRequested)
        {
            Game game;

            try
            {
                // The call is waited on synchronously, so nothing is drawn until the server
                // answers.
                game = gamesClient.GetFullGameModelAsync(gameId, cancellationToken).GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                MessageBox.ErrorQuery(app, "Partita", "Impossibile caricare la partita: " + exception.Message, "OK");
                // A load failure leaves the screen entirely, not just this pass.
                break;
            }

            // GameUser dell'utente corrente nella partita.
            var myGameUser = game.GameUsers!.FirstOrDefault(o => o.UserId == currentUser.Id);

            // Checked again on every reload, so a user no longer listed in the game also has the
            // screen closed.
            if (myGameUser is null)
            {
                MessageBox.ErrorQuery(app, "Partita", "Non partecipi a questa partita.", "OK");

                return;
            }

            // Il perk scelto non e' piu' disponibile: si azzera.
            if (selectedPerkId is not null && myGameUser.GameUserPerks!.All(o => o.Id != selectedPerkId || o.Spent))
            {
                // The condition above is true when no unspent perk carries the selected id.
                // Keeping the id would send that perk with the next turn, because the end-turn
                // handler reads selectedPerkId.
                selectedPerkId = null;
            }

            // L'utente gioca il proprio turno solo quando tocca a lui, la partita e' ancora in corso
            // e non e' in burn out.
            GameUser? currentTurnGameUser = null;

            // The turn holder is only requested while the game is ready and not over; otherwise it
            // stays null and nobody is marked as playing.
            if (game.Ready && !game.Over)
            {
                try
                {
                    // A failure is swallowed: currentTurnGameUser stays null, so the turn cannot
                    // be played and no player card gets the rounded border.
                    currentTurnGameUser = gamesClient.GetCurrentGameUserAsync(gameId, cancellationToken).GetAwaiter().GetResult();
                }
                catch (Exception)
                {
                    // Giocatore di turno non disponibile.
                }
            }

            var isMyTurn = currentTurnGameUser is not null && currentTurnGameUser.Id == myGameUser.Id;
            // Drives both the Enabled state of the perk toggles and the end-turn button and
            // whether the end-turn handler is attached at all.
            var canPlayTurn = game.Ready && !game.Over && !myGameUser.BurnedOut && isMyTurn;

            // A new window is created on every pass and disposed after it closes; workspace is the
            // area inside it that receives the content.
            var window = ScreenChrome.CreateFunctionalWindow("Office The Gathering > Partite > " + game.DisplayName, out var workspace);

            // Ordine di navigazione con Tab e frecce.
            var focusOrder = new List<View>();

            // Area di gioco: carte e perk a sinistra, giocatori e log a destra.
            var playerArea = new View { X = 0, Y = 0, Width = Dim.Fill(), Height = Dim.Fill(1), CanFocus = true };
            // Fill(1) keeps the last row of the workspace free for the refresh and back buttons
            // placed at Pos.Bottom(playerArea).
            workspace.Add(playerArea);

            // The left column takes 60 percent of the width, and the right column starts at its
            // right edge and fills the rest.
            var playerLeft = new View { X = 0, Y = 0, Width = Dim.Percent(60, DimPercentMode.Position), Height = Dim.Fill(), CanFocus = true };
            playerArea.Add(playerLeft);

            var playerRight = new View { X = Pos.Right(playerLeft), Y = 0, Width = Dim.Fill(), Height = Dim.Fill() };
            playerArea.Add(playerRight);

            // Carte del turno: i messaggi non consumati fino al turno corrente, disposti a griglia.
            var turnMessages = myGameUser.GameUserMessages!
                .Where(o => !o.Consumed && o.AtTurn <= game.CurrentTurn)
                .OrderBy(o => o.AtTurn)
                .ToList();

            var selfTurnArea = new View { X = 0, Y = 0, Width = Dim.Fill(), Height = Dim.Percent(45, DimPercentMode.Position) };
            playerLeft.Add(selfTurnArea);

            var selfTurnBar = new Label { X = 0, Y = 0, Width = Dim.Fill(), Text = $"Le tue carte — turno {myGameUser.CurrentTurn}/40" };
            selfTurnArea.Add(selfTurnBar);

            var turnCardsViewport = new View { X = 0, Y = Pos.Bottom(selfTurnBar), Width = Dim.Fill(), Height = Dim.Fill(), CanFocus = true };
            selfTurnArea.Add(turnCardsViewport);

            // Every message card gets the tallest title among them, so the grid rows are uniform.
            // For example, titles measuring 1 and 2 rows give 2 for all cards, and turnCardHeight
            // becomes 2 + 1 + 2 + 2 = 7; with no messages the title height defaults to 1.
            var turnCardTitleHeight = turnMessages.Count == 0 ? 1 : turnMessages.Max(o => Card.MeasureTitleHeight(o.MessageType?.DisplayName, 20));
            var turnCardHeight = turnCardTitleHeight + 1 + 2 + 2;

            var turnWidgets = new List<View>();

            foreach (var message in turnMessages)
            {
                var card = BuildMessageCard(message, MessageCardWidth, turnCardTitleHeight, game.Difficulty);

                // Set here because BuildMessageCard fixes only the width.
                card.Height = turnCardHeight;

                turnCardsViewport.Add(card);
                turnWidgets.Add(card);
            }

            Card.ArrangeGrid(turnCardsViewport, turnWidgets, MessageCardWidth, turnCardHeight, 1);

            if (turnMessages.Count == 0)
            {
                turnCardsViewport.Add(new Label { X = 0, Y = 0, Width = Dim.Fill(), Text = "Nessuna carta pronta per questo turno." });
            }

            // Perk: card con il pulsante "?" per i dettagli e "+"/"-" per la selezione.
            var perks = myGameUser.GameUserPerks!.Where(o => !o.Spent).ToList();

            // Fill(3) leaves exactly the three rows of statsBox, which is placed at Pos.Bottom of
            // this area.
            var yourPerksArea = new View { X = 0, Y = Pos.Bottom(selfTurnArea), Width = Dim.Fill(), Height = Dim.Fill(3), CanFocus = true };

            playerLeft.Add(yourPerksArea);

            var perkCardsBar = new Label { X = 0, Y = 0, Width = Dim.Fill(), Text = "Perk disponibili" };
            yourPerksArea.Add(perkCardsBar);

            var perkDetailsButton = new Button { Text = "?", X = Pos.AnchorEnd(), Y = 0 };
            // The list of every perk type is fetched on each press, not kept. A failure shows an
            // error and opens no dialog.
            perkDetailsButton.Accepting += (_, _) =>
            {
                List<PerkType> allPerkTypes;

                try
                {
                    allPerkTypes = perkTypesClient.GetAllAsync(cancellationToken).GetAwaiter().GetResult().ToList();
                }
                catch (Exception exception)
                {
                    MessageBox.ErrorQuery(app, "Perk", "Impossibile caricare l'elenco perk: " + exception.Message, "OK");

                    return;
                }

                // Entries are sorted by display name and separated by a blank line, each with
                // name, description and effects on their own lines.
                var perkDetails = string.Join("\n\n", allPerkTypes.OrderBy(o => o.DisplayName).Select(o =>
                    $"{o.DisplayName}\n{o.Description}\n{o.EffectsSummary}"));

                var perkDetailsDialog = new Dialog
                {
                    Title = "Tutti i perk",
                    Width = Dim.Percent(60, DimPercentMode.Position),
                    Height = Dim.Percent(70, DimPercentMode.Position),
                    ShadowStyle = ShadowStyles.None
                };

                perkDetailsDialog.ButtonAlignment = Alignment.End;
                perkDetailsDialog.Padding!.Thickness = new(1);
                var perkDetailsText = new TextView { X = 0, Y = 0, Width = Dim.Fill(), Height = Dim.Fill(1), ReadOnly = true, WordWrap = true, Text = perkDetails };
                perkDetailsText.SetScheme(ConsoleTheme.LogScheme);

                perkDetailsDialog.Add(perkDetailsText);
                var perkDetailsCloseButton = new Button { Text = "OK", IsDefault = true };
                // This RequestStop runs while the dialog is the running top-level, so it closes
                // the dialog and the game window keeps running.
                perkDetailsCloseButton.Accepting += (_, _) => app.RequestStop();
                perkDetailsDialog.AddButton(perkDetailsCloseButton);
                app.Run(perkDetailsDialog);
                // app.Run returns only when the dialog closes, so the dialog is disposed after it
                // is gone from the screen.
                perkDetailsDialog.Dispose();
            };

            yourPerksArea.Add(perkDetailsButton);
            // focusOrder is the sequence walked by OnTabNavigation. The order of the Add calls
            // defines it: this button, each perk's ? and +/- pair, then end turn, refresh and
            // back.
            focusOrder.Add(perkDetailsButton);

            var yourPerksViewport = new View { X = 0, Y = Pos.Bottom(perkCardsBar), Width = Dim.Fill(), Height = Dim.Fill(), CanFocus = true };
            yourPerksArea.Add(yourPerksViewport);

            var perkCardTitleHeight = perks.Count == 0 ? 1 : perks.Max(o => Card.MeasureTitleHeight(o.PerkType.DisplayName, 20));
            // Same approach as the message cards: a tallest title of 2 rows gives 2 + 1 + 1 + 1 +
            // 1 + 2 = 8 rows for each perk card.
            var perkCardHeight = perkCardTitleHeight + 1 + 1 + 1 + 1 + 2;

            // Keyed by perk id so a toggle press can restyle every perk card in place without
            // rebuilding the window.
            var perkWidgets = new Dictionary<string, (FrameView Card, Button Toggle, Action Apply)>();
            var perkCards = new List<View>();

            for (var index = 0; index < perks.Count; index++)
            {
                var perk = perks[index];

                var perkCard = Card.Create(perk.PerkType.DisplayName, perkCardTitleHeight, out var perkBody, out var perkFields, out var applyPerkStyle);

                perkCard.Width = PerkCardWidth;
                perkCard.Height = perkCardHeight;
                // The rounded border marks the selected perk; it is set at build time from
                // selectedPerkId, which survives reloads.
                perkCard.BorderStyle = perk.Id == selectedPerkId ? LineStyle.Rounded : LineStyle.Single;
                // Reapplies the card style after the border change; the toggle handler repeats
                // this pair for each card.
                applyPerkStyle();
                // Neither the card nor its field area takes a Tab stop; the ? and +/- buttons are
                // reached through focusOrder.
                perkCard.TabStop = TabBehavior.NoStop;
                perkFields.CanFocus = true;
                perkFields.TabStop = TabBehavior.NoStop;

                perkBody.Add(new Label { X = 1, Y = 0, Width = Dim.Fill(), Text = $"Costo E:{perk.PerkType.Cost:00}" });

                var details = new Button { Text = "?", X = 1, Y = 0 };
                // The closure captures this iteration's perk, because the variable is declared
                // inside the loop body.
                details.Accepting += (_, _) => MessageBox.Query(app, perk.PerkType.DisplayName,
                    $" {perk.PerkType.Description} \n\n {perk.PerkType.EffectsSummary} ", "OK");

                perkFields.Add(details);
                focusOrder.Add(details);

                // Disabled outside the player's turn, so a perk can only be selected when it could
                // be played.
                var toggle = new Button { Text = perk.Id == selectedPerkId ? "-" : "+", X = Pos.Right(details) + 1, Y = 0, Enabled = canPlayTurn };

                toggle.Accepting += (_, _) =>
                {
                    // Pressing the selected perk's button clears the selection; pressing another
                    // perk's button moves it there, so at most one perk is selected.
                    selectedPerkId = selectedPerkId == perk.Id ? null : perk.Id;

                    // Si aggiornano sul posto bordo e simbolo di tutte le card dei perk.
                    foreach (var (perkId, widgets) in perkWidgets)
                    {
                        // Recomputed for every card, so the previously selected card loses its
                        // rounded border and "-" in the same pass.
                        var isSelected = perkId == selectedPerkId;

                        widgets.Card.BorderStyle = isSelected ? LineStyle.Rounded : LineStyle.Single;
                        widgets.Toggle.Text = isSelected ? "-" : "+";
                        widgets.Apply();
                    }
                };

                perkFields.Add(toggle);
                focusOrder.Add(toggle);

                yourPerksViewport.Add(perkCard);
                perkCards.Add(perkCard);
                perkWidgets[perk.Id] = (perkCard, toggle, applyPerkStyle);
            }

            Card.ArrangeGrid(yourPerksViewport, perkCards, PerkCardWidth, perkCardHeight, 1);

            if (perks.Count == 0)
            {
                yourPerksViewport.Add(new Label { X = 0, Y = 0, Width = Dim.Fill(), Text = "Nessun perk disponibile." });
            }

            // Riquadro delle proprie statistiche con il bottone Fine turno.
            var statsBox = new FrameView { X = 0, Y = Pos.Bottom(yourPerksArea), Width = Dim.Fill(), Height = 3, BorderStyle = LineStyle.Single };

            playerLeft.Add(statsBox);

            // Stats are zero-padded to three digits, so a stamina of 7 reads E:007.
            var statsLabel = new Label
            {
                X = 1,
                Y = 0,
                Width = Dim.Fill(),
                Text = $"E:{myGameUser.Stamina:000} | N:{myGameUser.Boredom:000} | R:{myGameUser.Aggravation:000} | X:{myGameUser.Experience:000} | Livello: {DescribeLevel(myGameUser.Level)}"
            };

            statsBox.Add(statsLabel);

            var playTurnButton = new Button { Text = "Fine turno", X = Pos.AnchorEnd(), Y = 0, Enabled = canPlayTurn };

            // The handler is attached only when the turn can be played; outside the player's turn
            // the button is both disabled and unwired.
            if (canPlayTurn)
            {
                playTurnButton.Accepting += (_, _) =>
                {
                    // Both values are read before the server call, and playedTurn is then used to
                    // ask for the result of that same turn.
                    var perkId = selectedPerkId;
                    var playedTurn = myGameUser.CurrentTurn;
                    var played = false;

                    // Gli errori del server vengono mostrati e la schermata resta aperta.
                    try
                    {
                        // Sends the selected perk id, or null when no perk is selected.
                        gamesClient.PlayCurrentTurnAsync(new PlayTurnParameters { GameUserId = myGameUser.Id, GameUserPerkId = perkId }, cancellationToken).GetAwaiter().GetResult();
                        played = true;
                    }
                    catch (Exception exception)
                    {
                        MessageBox.ErrorQuery(app, "Fine turno", "Errore: " + exception.Message, "OK");
                    }

                    // On failure played stays false: the selection is kept and the window stays
                    // open, so the player can try again.
                    if (played)
                    {
                        // Cleared only after a successful turn, so a failed attempt keeps the
                        // player's choice.
                        selectedPerkId = null;

                        try
                        {
                            var result = gamesClient.GetTurnResultAsync(myGameUser.Id, playedTurn, cancellationToken).GetAwaiter().GetResult();

                            // Passing null as playerName makes the entry use the second-person
                            // wording.
                            log.Add(DescribeTurnResult(playedTurn, result, null));
                        }
                        catch (Exception)
                        {
                            // If the result cannot be read, a short fallback entry still records
                            // that the turn was played.
                            log.Add($"— Turno {playedTurn} (tu) —\nGiocato.");
                        }

                        // Stops the window without setting backRequested, so the loop reloads the
                        // game and the new log entry is animated.
                        app.RequestStop();
                    }
                };
            }

            statsBox.Add(playTurnButton);
            focusOrder.Add(playTurnButton);

            // Invited players who have not joined are not listed; the rest are sorted by their
            // Order value.
            var playerGameUsers = game.GameUsers!.Where(o => o.Role != RoleInvited).OrderBy(o => o.Order).ToList();

            var playersArea = new View { X = 0, Y = 0, Width = Dim.Fill(), Height = Dim.Percent(45, DimPercentMode.Position) };

            playerRight.Add(playersArea);

            var playersBar = new Label { X = 0, Y = 0, Width = Dim.Fill(), Text = "Giocatori" };
            playersArea.Add(playersBar);

            var playerCardsViewport = new View { X = 0, Y = Pos.Bottom(playersBar), Width = Dim.Fill(), Height = Dim.Fill(), CanFocus = true };

            playersArea.Add(playerCardsViewport);

            for (var index = 0; index < playerGameUsers.Count; index++)
            {
                var gameUser = playerGameUsers[index];
                // Only the turn holder gets the rounded border; when the holder is unknown no card
                // is marked.
                var isTurn = currentTurnGameUser is not null && gameUser.Id == currentTurnGameUser.Id;
                var isSelf = gameUser.Id == myGameUser.Id;

                var playerCard = BuildPlayerCard(gameUser, isTurn, isSelf);

                // Cards are stacked by hand at fixed rows: the third player, at index 2, starts at
                // row 2 × 3 = 6.
                playerCard.Y = index * PlayerCardHeight;
                playerCard.Height = PlayerCardHeight;
                playerCardsViewport.Add(playerCard);
            }

            // Gets the same row height used for placement and the number of cards stacked.
            Card.EnableVerticalScroll(playerCardsViewport, PlayerCardHeight, playerGameUsers.Count);

            // The +1 leaves an empty row between the players area and the log frame.
            var logBox = new FrameView { Title = "Log", X = 0, Y = Pos.Bottom(playersArea) + 1, Width = Dim.Fill(), Height = Dim.Fill() };

            playerRight.Add(logBox);

            var logView = new TextView { X = 0, Y = 0, Width = Dim.Fill(), Height = Dim.Fill(), ReadOnly = true, WordWrap = true };

            logView.SetScheme(ConsoleTheme.LogScheme);
            logBox.Add(logView);

            // The log list is oldest first, while the view shows newest first. With log [A, B, C]
            // and shownLogCount 2, the old text is "B\nA" and C is pending.
            var oldLogText = shownLogCount == 0 ? null : string.Join(LogEntrySeparator, log.Take(shownLogCount).Reverse());
            var pendingEntries = log.Skip(shownLogCount).ToList();

            // Effetto di scrittura solo per le entry aggiunte dall'ultima visualizzazione.
            object? logAnimationTimeout = null;

            if (pendingEntries.Count == 0)
            {
                // With nothing new, the view shows the old text or, when the log is still empty, a
                // placeholder.
                logView.Text = oldLogText ?? "In attesa di eventi.";
            }
            else
            {
                // The old text appears at once; the animation then writes the new entries above
                // it.
                logView.Text = oldLogText ?? "";
                // The returned timer handle is kept so the finally block can remove it if the
                // window closes mid-animation.
                logAnimationTimeout = AnimateLogEntries(app, logView, pendingEntries, oldLogText, OnAnimationComplete);
            }

            // A local function so it can update shownLogCount and logAnimationTimeout, which
            // belong to this pass. The timer calls it after the last entry and its pause.
            void OnAnimationComplete()
            {
                // Marks the whole log as seen, counted at the moment the animation finishes.
                shownLogCount = log.Count;
                logAnimationTimeout = null;
            }

            // Pulsanti globali in fondo alla finestra.
            var refreshButton = new Button { Text = "Aggiorna", X = Pos.Align(Alignment.End, AlignmentModes.AddSpaceBetweenItems), Y = Pos.Bottom(playerArea) };
            // Stops without the back flag, so the loop reloads.
            refreshButton.Accepting += (_, _) => app.RequestStop();

            var backButton = new Button { Text = "< Indietro", X = Pos.Align(Alignment.End, AlignmentModes.AddSpaceBetweenItems), Y = Pos.Bottom(playerArea) };
            // Both back and Esc set the flag before stopping, so the loop ends after this window
            // is disposed.
            backButton.Accepting += (_, _) => { backRequested = true; app.RequestStop(); };

            workspace.Add(refreshButton);
            workspace.Add(backButton);
            focusOrder.Add(refreshButton);
            focusOrder.Add(backButton);
            // Marked handled so Esc is not processed again after this handler.
            window.KeyDown += (_, key) => { if (key == Key.Esc) { backRequested = true; app.RequestStop(); key.Handled = true; } };

            // Registered after the Esc handler on the same event.
            window.KeyDown += OnTabNavigation;

            void OnTabNavigation(object? sender, Key key)
            {
                // Arrow keys act like Tab, so the buttons in focusOrder can be walked with either.
                var forward = key == Key.Tab || key == Key.CursorDown || key == Key.CursorRight;
                var backward = key == Key.Tab.WithShift || key == Key.CursorUp || key == Key.CursorLeft;

                // Other keys pass through untouched.
                if ((!forward && !backward) || focusOrder.Count == 0)
                {
                    return;
                }

                var currentIndex = focusOrder.FindIndex(o => o.HasFocus);
                // Wraps around in both directions: with 5 entries, moving back from index 0 gives
                // (0 − 1 + 5) % 5 = 4, and moving forward from 4 gives 0. When no entry has focus,
                // the first one is chosen.
                var nextIndex = currentIndex < 0 ? 0 : (currentIndex + (forward ? 1 : -1) + focusOrder.Count) % focusOrder.Count;

                focusOrder[nextIndex].SetFocus();
                // Marked handled so the default focus movement does not also act on the key.
                key.Handled = true;
            }

            // Aggiornamenti in tempo reale: SignalR segnala i turni giocati nella partita e la schermata viene ricaricata.
            IDisposable? turnPlayedSubscription = null;

            // Without a hub connection, the screen changes only through refresh and the player's
            // own actions.
            if (hubConnection is not null)
            {
                // A handler is registered on every pass and its subscription is disposed in the
                // finally block, so handlers from earlier windows do not pile up on the shared
                // connection.
                turnPlayedSubscription = hubConnection.On<string, string, string, int?>("DigestWellKnownEvent",
                    (eventName, eventGameId, eventGameUserId, turn) =>
                {
                    // Events for other games arrive on the same hub method and are ignored.
                    if (eventGameId != gameId)
                    {
                        return;
                    }

                    // Il proprio turno e' gia' registrato nel log da chi lo ha giocato.
                    if (eventName == TurnPlayedEvent && eventGameUserId == myGameUser.Id)
                    {
                        return;
                    }

                    string? logEntry = null;

                    // Only turn-played events with a turn number build a log entry; any other
                    // event for this game only triggers the reload.
                    if (eventName == TurnPlayedEvent && turn is not null)
                    {
                        try
                        {
                            // The result is fetched inside the hub callback, before work is handed
                            // to the UI thread.
                            var result = gamesClient.GetTurnResultAsync(eventGameUserId, turn.Value, cancellationToken).GetAwaiter().GetResult();
                            // The name comes from the game loaded for this window; a player not
                            // found there, or without a display name, becomes "Un altro
                            // giocatore".
                            var playerName = game.GameUsers!.FirstOrDefault(o => o.Id == eventGameUserId)?.User?.DisplayName ?? "Un altro giocatore";

                            logEntry = DescribeTurnResult(turn.Value, result, playerName);
                        }
                        catch (Exception)
                        {
                            // Risultato non disponibile: la schermata viene ricaricata comunque.
                        }
                    }

                    // The log list and the window belong to the UI thread. A reload is requested
                    // even when no entry could be built, so the screen still shows the new state.
                    // The stop names this window: a dialog open on top of it stays open, and the
                    // reload follows once it is closed.
                    app.Invoke(() =>
                    {
                        if (logEntry is not null)
                        {
                            log.Add(logEntry);
                        }

                        app.RequestStop(window);
                    });
                });
            }

            try
            {
                // Returns when the window stops, whether by a button, Esc, the end of the turn or
                // a hub event.
                app.Run(window);
            }
            finally
            {
                // Disposed before the next pass registers a new handler.
                turnPlayedSubscription?.Dispose();

                // Si ferma l'animazione del log ancora in corso.
                if (logAnimationTimeout is not null)
                {
                    // Removing the timer stops further writes to this window's log view.
                    // onComplete then never runs, so shownLogCount keeps its old value.
                    app.RemoveTimeout(logAnimationTimeout);
                }
            }

            // Each pass's window is disposed before the loop builds the next one.
            window.Dispose();
        }
    }

    /// <summary>
    /// Card di un messaggio del turno: la difficolta' della partita pesa su energia, noia e irritazione,
    /// mentre esperienza e tiro salvezza dipendono solo dal messaggio e dal suo moltiplicatore.
    /// </summary>
    private static FrameView BuildMessageCard(GameUserMessage message, int width, int titleHeight, int difficulty)
    {
        // Uses the Card.Create overload without a field area, unlike the perk cards.
        var card = Card.Create(message.MessageType?.DisplayName ?? "Messaggio", titleHeight, out var body, out var applyStyle);

        card.Width = width;
        card.BorderStyle = LineStyle.Rounded;
        applyStyle();

        // Difficulty is applied before multiplying, and stamina has its sign flipped. Type stamina
        // 5, difficulty 2 and multiplier 3 give (5 − 2) × 3 × −1 = −9; boredom 4 gives (4 + 2) × 3
        // = 18. A missing message type counts every stat as 0, so the card still shows the effect
        // of difficulty.
        var multiplier = message.EffectsMultiplier;
        var stamina = ((message.MessageType?.Stamina ?? 0) - difficulty) * multiplier * -1;
        var boredom = ((message.MessageType?.Boredom ?? 0) + difficulty) * multiplier;
        var aggravation = ((message.MessageType?.Aggravation ?? 0) + difficulty) * multiplier;
        var experience = (message.MessageType?.Experience ?? 0) * multiplier;

        // The "00" format pads to two digits and keeps the sign, so −9 reads "-09".
        body.Add(new Label
        {
            X = 1,
            Y = 0,
            Width = Dim.Fill(),
            Text = $"E:{stamina:00}  N:{boredom:00}  R:{aggravation:00}"
        });

        body.Add(new Label
        {
            X = 1,
            Y = 1,
            Width = Dim.Fill(),
            Text = $"X:{experience:00}  S:{message.MessageType?.SavingThrow ?? 0:00}"
        });

        return card;
    }

    /// <summary>
    /// Card di un giocatore con il suo stato, con il bordo arrotondato se e' il giocatore che
    /// sta giocando il proprio turno.
    /// </summary>
    private static FrameView BuildPlayerCard(GameUser gameUser, bool isCurrentTurn, bool isSelf)
    {
        // A missing user shows "?". The suffixes add up, so the current user who won reads "(tu)
        // ★" after the name.
        var title = gameUser.User?.DisplayName ?? "?";

        if (isSelf)
        {
            title += " (tu)";
        }

        if (gameUser.Winner)
        {
            title += " ★";
        }

        var card = new FrameView
        {
            Title = title,
            Width = Dim.Fill(),
        };

        // The rounded border marks the turn holder, the same convention used for the selected
        // perk.
        card.BorderStyle = isCurrentTurn ? LineStyle.Rounded : LineStyle.Single;

        // Burn out replaces the level, experience and turn details entirely.
        var details = gameUser.BurnedOut
            ? "BURN OUT"
            : $"Liv. {DescribeLevel(gameUser.Level)}   X:{gameUser.Experience}   Turno {gameUser.CurrentTurn}/40";

        card.Add(new Label
        {
            X = 1,
            Y = 0,
            Width = Dim.Fill() - 1,
            Text = details
        });

        return card;
    }

    /// <summary>
    /// Descrive il risultato di un turno; senza <paramref name="playerName"/> il turno e' dell'utente corrente.
    /// </summary>
    private static string DescribeTurnResult(int turn, PlayTurnResult result, string? playerName)
    {
        // A null playerName is the only signal that the turn is the current user's; it switches
        // every line between second and third person.
        var isCurrentUser = playerName is null;
        var lines = new List<string> { isCurrentUser ? $"— Turno {turn} (tu) —" : $"— Turno {turn} — {playerName} —" };

        if (result.PerkType is not null)
        {
            var perkName = isCurrentUser ? "Hai usato \"" + result.PerkType.DisplayName + "\"" : "Ha usato \"" + result.PerkType.DisplayName + "\"";

            // Only an explicit false gives the failure wording and leaves out the effects line;
            // any other value is reported as success with the effects summary.
            lines.Add(result.PerkSucceeded == false ? perkName + " ma non ha funzionato." : perkName + ".");

            if (result.PerkSucceeded != false)
            {
                lines.Add("» " + result.PerkType.EffectsSummary);
            }
        }

        // A null message list is treated as empty; each message gets one line with the outcome of
        // its saving throw.
        foreach (var message in result.Messages ?? [])
        {
            var verdict = message.SavingThrowFailed ? "fallito" : "superato";

            lines.Add($"» {message.MessageType?.DisplayName ?? "Messaggio"}: tiro salvezza {verdict}.");
        }

        if (result.LeveledUpTo is not null)
        {
            lines.Add(isCurrentUser ? "★ Sei salito di livello: " + DescribeLevel(result.LeveledUpTo.Value) + "!" : "★ È salito di livello: " + DescribeLevel(result.LeveledUpTo.Value) + "!");
        }

        // The ?. and == true checks treat a missing GameUser as neither burned out nor a winner.
        if (result.GameUser?.BurnedOut == true)
        {
            lines.Add(isCurrentUser ? "Sei andato in burn out." : "È andato in burn out.");
        }

        if (result.GameUser?.Winner == true)
        {
            lines.Add(isCurrentUser ? "Hai vinto la partita!" : "Ha vinto la partita!");
        }

        // The first line is always the turn heading, and the perk, message, level, burn-out and
        // win lines follow in that order.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Rivela le nuove entry del log parola per parola, ciascuna sopra quelle precedenti.
    /// </summary>
    private static object AnimateLogEntries(IApplication app, TextView logView, List<string> pendingEntries, string? oldLogText, Action onComplete)
    {
        // These four variables are captured by the timer callback and carry its state from one
        // tick to the next.
        var entryIndex = 0;
        List<string>? currentTokens = null;
        var tokenPos = 0;
        var idleTicksRemaining = 0;

        // Each tick reveals one more token; returning true keeps the timer running and returning
        // false removes it.
        return app.AddTimeout(TimeSpan.FromMilliseconds(LogWordRevealIntervalMs), () =>
        {
            // The pause between entries is spent as skipped ticks rather than as a separate timer.
            if (idleTicksRemaining > 0)
            {
                idleTicksRemaining--;

                return true;
            }

            // The only place completion is signalled: after the last entry and its pause.
            if (entryIndex >= pendingEntries.Count)
            {
                onComplete();

                return false;
            }

            if (currentTokens is null)
            {
                // An entry is tokenized only when its turn to be typed comes.
                currentTokens = TokenizeForReveal(pendingEntries[entryIndex]);
            }

            // An empty entry has no tokens, so it moves straight to its pause.
            if (tokenPos < currentTokens.Count)
            {
                tokenPos++;

                // The whole text is rebuilt on every tick: the partly typed entry on top, then the
                // finished pending entries newest first, then the old text. Empty parts are
                // dropped so no blank separator line appears.
                var typedSoFar = string.Concat(currentTokens.Take(tokenPos));
                var previousEntries = string.Join(LogEntrySeparator, pendingEntries.Take(entryIndex).Reverse());
                var animatedAbove = string.Join(LogEntrySeparator, new[] { typedSoFar, previousEntries }.Where(o => !string.IsNullOrEmpty(o)));

                logView.Text = string.Join(LogEntrySeparator, new[] { animatedAbove, oldLogText }.Where(o => !string.IsNullOrEmpty(o)));
            }
            else
            {
                // Reached on the tick after the last token is shown, so the finished entry stays
                // visible during the pause.
                entryIndex++;
                currentTokens = null;
                tokenPos = 0;
                // Integer division: 350 / 20 = 17 idle ticks, about 340 ms.
                idleTicksRemaining = LogEntryPauseMs / LogWordRevealIntervalMs;
            }

            return true;
        });
    }

    /// <summary>
    /// Divide il testo in token: ogni parola insieme agli spazi che la seguono.
    /// </summary>
    private static List<string> TokenizeForReveal(string text)
    {
        // Whitespace stays attached to the word before it, so joining the tokens gives back the
        // exact text: "ab  cd" gives ["ab  ", "cd"].
        var tokens = new List<string>();
        var current = new StringBuilder();
        var inToken = false;

        foreach (var character in text)
        {
            if (char.IsWhiteSpace(character))
            {
                current.Append(character);
                // The flag records that whitespace has been seen, so the next non-whitespace
                // character starts a new token.
                inToken = true;
            }
            else
            {
                // Leading whitespace becomes its own token: " ab" gives [" ", "ab"].
                if (inToken)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                    inToken = false;
                }

                current.Append(character);
            }
        }

        // Adds the last token; an empty text yields an empty list.
        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
        }

        return tokens;
    }

    /// <summary>
    /// For example, 2 gives "Senior", while −1 or 7 are shown as plain digits.
    /// </summary>
    private static string DescribeLevel(int level) => level >= 0 && level < LevelNames.Length ? LevelNames[level] : level.ToString();

    /// <summary>Avvisa se il terminale e' piu' piccolo di 120x30.</summary>
    private static void WarnIfTerminalTooSmall(IApplication app)
    {
        var screen = app.Screen;

        // Either dimension below the threshold triggers the message, for example 150x25. The only
        // choice is to continue, and the screen opens anyway.
        if (screen.Width < 120 || screen.Height < 30)
        {
            MessageBox.Query(app, "Attenzione", $"Il terminale è {screen.Width}x{screen.Height}: per la visualizzazione ottimale della schermata di gioco servono almeno 120x30.", "Continua");
        }
    }
}
