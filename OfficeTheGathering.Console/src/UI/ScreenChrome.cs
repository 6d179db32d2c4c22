using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;

namespace OfficeTheGathering.Console.UI;

internal static class ScreenChrome
{
    // Finestra a schermo intero con il breadcrumb centrato in alto e
    // l'area dei contenuti due righe più sotto.
    public static Window CreateFunctionalWindow(string breadcrumb, out View contentArea)
    {
        var window = new Window
        {
            X = 0,
            Y = 0,
            Width = Dim.Fill(),
            Height = Dim.Fill()
        };

        var breadcrumbLabel = new Label
        {
            X = 0,
            Y = 0,
            Width = Dim.Fill(),
            Text = breadcrumb,
            TextAlignment = Alignment.Center
        };
        window.Add(breadcrumbLabel);

        contentArea = new View
        {
            X = 0,
            Y = 2,
            Width = Dim.Fill(),
            Height = Dim.Fill(),
            CanFocus = true
        };
        window.Add(contentArea);

        return window;
    }
}
