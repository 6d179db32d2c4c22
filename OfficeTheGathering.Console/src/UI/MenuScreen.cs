/*
 * Shows the menu items as stacked ascii-art buttons to the right of a banner. Returns the accepted
 * item, or null when Esc closes the screen. A button's Accepting handler records the item and
 * stops the run loop. The item's action is not invoked here; the caller runs OnSelect.
 */
using Terminal.Gui.App;
using Terminal.Gui.Input;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;

namespace OfficeTheGathering.Console.UI;

internal static class MenuScreen
{
    public static MenuItem? Show(IApplication app, IReadOnlyList<MenuItem> items, string breadcrumb)
    {
        var window = ScreenChrome.CreateFunctionalWindow(breadcrumb, out var contentArea);

        // Decoro ascii-art nella metà sinistra dello schermo.
        var mug = new Label
        {
            X = 0,
            Y = 0,
            Width = Dim.Percent(50),
            Height = Dim.Fill(),
            TextAlignment = Alignment.Center,
            Text = AsciiArt.Banner
        };
        contentArea.Add(mug);

        var menuItemsArea = new View
        {
            X = Pos.Right(mug),
            Y = 0,
            Width = Dim.Fill(),
            Height = Dim.Fill(),
            CanFocus = true
        };
        contentArea.Add(menuItemsArea);

        // Stays null unless a button is accepted, which is how callers tell Esc from a choice.
        MenuItem? selected = null;
        // Stack verticale: ogni voce viene posizionata in relazione alla
        // precedente, così l'altezza reale del testo renderizzato non si
        // sovrappone alla voce successiva.
        View? previousItem = null;
        foreach (var item in items)
        {
            // The first button goes on row 1; each later one goes one row below the previous
            // button's bottom.
            var button = new Button
            {
                X = Pos.Center(),
                Y = previousItem is null ? 1 : Pos.Bottom(previousItem) + 1,
                NoDecorations = true
            };
            // Multi-line text without wrapping keeps the rendered art rows intact.
            button.TextFormatter.MultiLine = true;
            button.TextFormatter.WordWrap = false;
            button.Text = MenuArt.Render(item.Label);
            button.Accepting += (_, _) =>
            {
                // Each foreach iteration has its own item variable, so every button records its
                // own entry.
                selected = item;
                app.RequestStop();
            };
            menuItemsArea.Add(button);
            previousItem = button;
        }

        window.KeyDown += (_, key) =>
        {
            if (key == Key.Esc)
            {
                app.RequestStop();
                key.Handled = true;
            }
        };

        app.Run(window);
        window.Dispose();
        // Read after app.Run returns, so it holds the last item accepted before the stop.
        return selected;
    }
}
