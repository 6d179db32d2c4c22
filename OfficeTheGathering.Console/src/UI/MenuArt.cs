using System.Reflection;
using Figgle;

namespace OfficeTheGathering.Console.UI;

// Rendering ascii-art delle voci del menu principale con il font Future_Smooth.
internal static class MenuArt
{
    private const string FontResourceFolder = "OfficeTheGathering.Console.Resources.Flf.";
    private const string FontName = "Future_Smooth";

    // Caricato una sola volta al primo utilizzo e riusato per tutti i render.
    private static readonly Lazy<FiggleFont> _font = new(() => LoadFont(FontName));

    /// <summary>
    /// Trailing line breaks are removed so the rendered height has no empty rows at the end.
    /// </summary>
    public static string Render(string text)
    {
        return _font.Value.Render(text).TrimEnd('\n', '\r');
    }

    private static FiggleFont LoadFont(string fontName)
    {
        // Il nome della risorsa .flf usa spazi al posto degli underscore
        // (Future_Smooth -> Future Smooth.flf).
        var resourceName = FontResourceFolder + fontName.Replace('_', ' ') + ".flf";
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
                           ?? throw new FileNotFoundException($"Risorsa font non trovata: {resourceName}");

        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // Un'intestazione "tlf" viene corretta in "flf" prima del parse.
        var bytes = memory.ToArray();
        // The length check keeps short data from being read past its end; only the first byte is
        // rewritten.
        if (bytes.Length > 5 && bytes[0] == 't' && bytes[1] == 'l' && bytes[2] == 'f')
            bytes[0] = (byte)'f';

        using var fontStream = new MemoryStream(bytes);
        // The stream is parsed only after the header fix, so the parser always sees the corrected
        // bytes.
        return FiggleFontParser.Parse(fontStream, new StringPool());
    }
}
