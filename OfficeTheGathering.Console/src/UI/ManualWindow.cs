/*
 * Shows the embedded user manual as read-only, word-wrapped text in a full-screen window until "<
 * Indietro" or Esc stops it. The text is read from the assembly's manifest resource every time the
 * window opens. Before display, heading prefixes are stripped and "**" markers are removed.
 */
using System.Reflection;
using Terminal.Gui.App;
using Terminal.Gui.Input;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;

namespace OfficeTheGathering.Console.UI;

// Viewer di sola lettura del manuale utente, caricato da una copia
// incorporata nell'app e convertito in testo semplice.
internal static class ManualWindow
{
    private const string ResourceName = "OfficeTheGathering.Console.Resources.manual.md";

    public static void Show(IApplication app)
    {
        var window = ScreenChrome.CreateFunctionalWindow(
            "Office The Gathering > Il gioco", out var contentArea);

        // Fill(1) keeps the last row of the content area free for the back button, which sits at
        // Pos.Bottom(manualText).
        var manualText = new TextView
        {
            X = 0,
            Y = 0,
            Width = Dim.Fill(),
            Height = Dim.Fill(1),
            ReadOnly = true,
            WordWrap = true,
            Text = LoadManualText()
        };
        manualText.SetScheme(ConsoleTheme.LogScheme);
        contentArea.Add(manualText);

        var backButton = new Button
        {
            Text = "< Indietro",
            X = Pos.Align(Alignment.End),
            Y = Pos.Bottom(manualText)
        };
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

        // Blocks until RequestStop is called from the button or Esc; only then is the window
        // disposed.
        app.Run(window);
        window.Dispose();
    }

    private static string LoadManualText()
    {
        // A missing resource throws before the window is run, so Show fails instead of opening an
        // empty viewer.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
                           ?? throw new FileNotFoundException(
                               $"Risorsa manuale non trovata: {ResourceName}");
        using var reader = new StreamReader(stream);
        return ToPlainText(reader.ReadToEnd());
    }

    // Le righe con prefisso "#" di qualunque livello vengono stampate senza
    // prefisso e TUTTO MAIUSCOLO; i marcatori "**" vengono rimossi.
    private static string ToPlainText(string markdown)
    {
        // CRLF is normalized first so split lines keep no trailing '\r'. Example: "## Regole"
        // trims to " Regole", which is shorter, so it becomes "REGOLE"; "testo **forte**" is
        // unchanged until the final Replace gives "testo forte".
        var lines = markdown.Replace("\r\n", "\n").Split('\n')
            .Select(line =>
            {
                var withoutPrefix = line.TrimStart('#');
                // Same length means the line had no leading '#', so it is returned untouched,
                // including its spacing.
                if (withoutPrefix.Length == line.Length)
                    return line;
                return withoutPrefix.Trim().ToUpperInvariant();
            });
        return string.Join("\n", lines).Replace("**", "");
    }
}
