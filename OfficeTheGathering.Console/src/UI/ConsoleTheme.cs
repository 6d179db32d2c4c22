using Terminal.Gui.Configuration;
using Terminal.Gui.Drawing;
using Attribute = Terminal.Gui.Drawing.Attribute;

namespace OfficeTheGathering.Console.UI;

/// <summary>
/// The project's fixed theme: bright green on black, inverted for focus, bright yellow hot keys and a grey
/// disabled state.
/// </summary>
internal static class ConsoleTheme
{
    /// <summary>Scheme for log card rows: white text on a black background.</summary>
    public static readonly Scheme LogScheme = new()
    {
        Normal = new(ColorName16.White, ColorName16.Black),
        Focus = new(ColorName16.White, ColorName16.Black),
        HotNormal = new(ColorName16.White, ColorName16.Black),
        HotFocus = new(ColorName16.White, ColorName16.Black),
        Disabled = new(ColorName16.White, ColorName16.Black),
        Active = new(ColorName16.White, ColorName16.Black),
        HotActive = new(ColorName16.White, ColorName16.Black),
        Highlight = new(ColorName16.White, ColorName16.Black),
        Editable = new(ColorName16.White, ColorName16.Black),
        ReadOnly = new(ColorName16.White, ColorName16.Black),
    };

    /// <summary>
    /// Registers the colour scheme over every scheme name <see cref="SchemeManager"/> already knows.
    /// </summary>
    public static void Apply()
    {
        var normal = new Attribute(ColorName16.BrightGreen, ColorName16.Black);
        var focus = new Attribute(ColorName16.Black, ColorName16.BrightGreen);
        var hotNormal = new Attribute(ColorName16.BrightYellow, ColorName16.Black);
        var hotFocus = new Attribute(ColorName16.Black, ColorName16.BrightYellow);
        var disabled = new Attribute(ColorName16.Gray, ColorName16.Black);
        // Active, HotActive and Highlight reuse the focus colours. ReadOnly reuses the grey
        // disabled colour.
        var scheme = new Scheme
        {
            Normal = normal,
            Focus = focus,
            HotNormal = hotNormal,
            HotFocus = hotFocus,
            Disabled = disabled,
            Active = focus,
            HotActive = hotFocus,
            Highlight = focus,
            Editable = normal,
            ReadOnly = disabled,
        };
        // Only scheme names known at call time are overwritten. Schemes registered later keep
        // their own colours.
        foreach (var name in SchemeManager.GetSchemeNames())
            SchemeManager.AddScheme(name, scheme);
    }
}
