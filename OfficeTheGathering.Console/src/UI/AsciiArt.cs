/*
 * Holds the welcome banner text and derives its size in character cells from the text itself, so
 * Width and Height follow any edit to the banner.
 */
using System.Linq;

namespace OfficeTheGathering.Console.UI;

/// <summary>
/// The welcome banner: an "Office The Gathering" box drawn with box-drawing characters, with its measured width and height.
/// </summary>
internal static class AsciiArt
{
    public const string Banner =
"\r\n" +
".---------------------------------.\r\n" +
"|  .---------------------------.  |\r\n" +
"|[]|                           |[]|\r\n" +
"|  |     ╭─╮╭─╴╭─╴╷╭─╴╭─╴      |  |\r\n" +
"|  |     │ │├╴ ├╴ ││  ├╴       |  |\r\n" +
"|  |     ╰─╯╵  ╵  ╵╰─╴╰─╴      |  |\r\n" +
"|  |                           |  |\r\n" +
"|  |      the gathering        |  |\r\n" +
"|  |                           |  |\r\n" +
"|  |                           |  |\r\n" +
"|  |                           |  |\r\n" +
"|  `---------------------------'  |\r\n" +
"|      __________________ _____   |\r\n" +
"|     |   ___            |     |  |\r\n" +
"|     |  |   |           |     |  |\r\n" +
"|     |  |   |           |     |  |\r\n" +
"|     |  |   |           |     |  |\r\n" +
"|     |  |___|           |     |  |\r\n" +
"\\_____|__________________|_____|__|\r\n";

    /// <summary>
    /// Each line is measured after dropping the '\r' of its CRLF ending, so Width is the longest
    /// line's visible length.
    /// </summary>
    public static readonly int Width = Banner.Split('\n').Max(line => line.TrimEnd('\r').Length);
    /// <summary>
    /// The leading and trailing "\r\n" both count: 20 newlines split into 21 pieces, so Height is
    /// 21.
    /// </summary>
    public static readonly int Height = Banner.Split('\n').Length;
}
