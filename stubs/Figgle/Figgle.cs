// Replacement for the Figgle package, which NuGet does not serve here: only the members the console
// calls. It reads a FIGlet font (header, comment lines, the glyphs of ASCII 32-126) and renders text
// by laying the glyphs side by side at full width, hardblanks shown as spaces.
using System.Text;

namespace Figgle;

/// <summary>Shares equal glyph rows between the glyphs of a font.</summary>
public sealed class StringPool
{
    private readonly Dictionary<string, string> _strings = new();

    internal string Pool(string value) => _strings.TryGetValue(value, out var pooled) ? pooled : _strings[value] = value;
}

public sealed class FiggleFont
{
    private readonly IReadOnlyDictionary<char, string[]> _glyphs;
    private readonly char _hardBlank;
    private readonly int _height;

    internal FiggleFont(IReadOnlyDictionary<char, string[]> glyphs, char hardBlank, int height)
    {
        _glyphs = glyphs;
        _hardBlank = hardBlank;
        _height = height;
    }

    /// <summary>Characters the font lacks are left out.</summary>
    public string Render(string message)
    {
        var rows = new StringBuilder[_height];
        for (var row = 0; row < _height; row++)
            rows[row] = new StringBuilder();

        foreach (var character in message)
        {
            if (!_glyphs.TryGetValue(character, out var glyph))
                continue;
            for (var row = 0; row < _height; row++)
                rows[row].Append(glyph[row]);
        }

        var result = new StringBuilder();
        foreach (var row in rows)
            result.Append(row.Replace(_hardBlank, ' ')).Append('\n');
        return result.ToString();
    }
}

public static class FiggleFontParser
{
    private const char FirstCharacter = ' ';
    private const char LastCharacter = '~';

    /// <summary>Parses a UTF-8 FIGlet font; a header that is not "flf2a" throws.</summary>
    public static FiggleFont Parse(Stream stream, StringPool? pool = null)
    {
        pool ??= new StringPool();
        using var reader = new StreamReader(stream, Encoding.UTF8);

        // flf2a<hardblank> <height> <baseline> <max length> <old layout> <comment lines> ...
        var header = reader.ReadLine() ?? throw new InvalidDataException("Font vuoto.");
        if (!header.StartsWith("flf2a") || header.Length < 6)
            throw new InvalidDataException("Intestazione FIGlet non valida: " + header);
        var hardBlank = header[5];
        var values = header[6..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (values.Length < 5)
            throw new InvalidDataException("Intestazione FIGlet incompleta: " + header);
        var height = int.Parse(values[0]);
        var commentLines = int.Parse(values[4]);

        for (var i = 0; i < commentLines; i++)
            reader.ReadLine();

        var glyphs = new Dictionary<char, string[]>();
        for (var character = FirstCharacter; character <= LastCharacter; character++)
        {
            var glyph = new string[height];
            for (var row = 0; row < height; row++)
            {
                var line = reader.ReadLine() ?? throw new InvalidDataException($"Glifo '{character}' incompleto.");
                // The endmark is the line's last character; the last row of a glyph repeats it.
                var endMark = line.Length > 0 ? line[^1] : ' ';
                glyph[row] = pool.Pool(line.TrimEnd(endMark));
            }
            glyphs[character] = glyph;
        }

        return new FiggleFont(glyphs, hardBlank, height);
    }
}
