/*
 * Shows a placeholder screen whose breadcrumb ends with the given suffix, with a centered notice
 * and a back button. It blocks in app.Run until the button or Esc requests a stop, then disposes
 * the window.
 */
using Terminal.Gui.App;
using Terminal.Gui.Input;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;

namespace OfficeTheGathering.Console.UI;

// Segnaposto per le voci di menu non ancora implementate: con "Indietro"
// (o Esc) si torna al menu appena lasciato.
internal static class StubWindow
{
    public static void Show(IApplication app, string breadcrumbSuffix)
    {
        var window = ScreenChrome.CreateFunctionalWindow(
            $"Office The Gathering > {breadcrumbSuffix}", out var contentArea);

        var placeholderLabel = new Label
        {
            X = Pos.Center(),
            Y = Pos.Center(),
            Text = "Funzionalità in arrivo."
        };
        contentArea.Add(placeholderLabel);

        var backButton = new Button
        {
            Text = "< Indietro",
            X = Pos.Center(),
            Y = Pos.Bottom(placeholderLabel) + 1
        };
        backButton.Accepting += (_, _) => app.RequestStop();
        contentArea.Add(backButton);

        window.KeyDown += (_, key) =>
        {
            if (key == Key.Esc)
            {
                app.RequestStop();
                // Marking Esc handled stops the key from propagating further once the stop has
                // been requested.
                key.Handled = true;
            }
        };

        app.Run(window);
        window.Dispose();
    }
}
