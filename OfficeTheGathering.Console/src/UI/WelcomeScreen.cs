/*
 * Shows a full-screen welcome window with a banner while the employee's user is loaded from the
 * server in the background, then waits for Enter. After that it returns the loaded user or
 * rethrows the load error. The background task stores its outcome in captured locals and posts the
 * status text update through app.Invoke.
 */
using OfficeTheGathering.Client;
using Terminal.Gui.Input;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;

namespace OfficeTheGathering.Console.UI;

internal static class WelcomeScreen
{
    /// <summary>
    /// Mostra il benvenuto e carica l'utente del dipendente sul server.
    /// Ritorna l'utente caricato (o eccezione oppure vuoto in caso di uscita forzata).
    /// </summary>
    public static User ShowAndLoad(
        Terminal.Gui.App.IApplication app,
        UsersClient usersClient,
        CancellationToken cancellationToken)
    {
        var window = new Window
        {
            X = 0,
            Y = 0,
            Width = Dim.Fill(),
            Height = Dim.Fill(),
            Title = "Office The Gathering"
        };

		var logo = new Label
		{
			X = Pos.Center(),
			Y = Pos.Center(),
			Width = AsciiArt.Width,
			Height = AsciiArt.Height,
			TextAlignment = Alignment.Center,
			Text = AsciiArt.Banner,				
		};

        window.Add(logo);

        var status = new Label
        {
            X = Pos.Center(),
            Y = Pos.Bottom(logo) + 1,
            Text = "Caricamento..."
        };
        window.Add(status);

        User? user = null;
        Exception? failure = null;

        // Runs the load off the UI loop. The task is not awaited, so its outcome is seen only
        // through user and failure.
        _ = Task.Run(async () =>
        {
            try
            {
                user = await usersClient.EnsureUserForCurrentIdentityAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            // The status label is changed through app.Invoke so the update runs on the UI loop.
            app.Invoke(() =>
            {
                status.Text = failure is null
                    ? $"Bentornato/a, {user!.DisplayName}! Premi INVIO per continuare."
                    : $"Errore: {failure.Message} (premi INVIO per uscire)";
            });
        }, cancellationToken);

        window.KeyDown += (_, key) =>
        {
            // Enter is ignored until the load has produced a user or an error.
            if (key == Key.Enter && (user is not null || failure is not null))
            {
                app.RequestStop();
            }
        };

        app.Run(window);
        window.Dispose();

        // Once the window closes, a load error is rethrown to the caller. If the loop ended before
        // the load finished, both values are still null and the null user is returned.
        if (failure is not null)
        {
            throw failure;
        }

        return user!;
    }
}
