/*
 * Checks two console pieces on their own. The menu font must draw a word as three box-drawing rows
 * that also appear in the banner art. The token cache must round-trip a token, keep it out of
 * plain text on disk, and refuse a file whose bytes have changed.
 */
using System.Text;
using OfficeTheGathering.Console.Auth;
using OfficeTheGathering.Console.UI;
using OfficeTheGathering.Tests.Support;
using Xunit;

namespace OfficeTheGathering.Tests;

public class ConsoleTests
{
    [Fact]
    public void MenuArtRendersTheBannerRowsWithTheEmbeddedFont()
    {
        // Rows are split on newlines and trimmed at the end, so only the drawn glyphs are
        // compared.
        var rows = MenuArt.Render("OFFICE").Split('\n').Select(o => o.TrimEnd()).ToArray();
        Assert.Equal(["╭─╮╭─╴╭─╴╷╭─╴╭─╴", "│ │├╴ ├╴ ││  ├╴", "╰─╯╵  ╵  ╵╰─╴╰─╴"], rows);
        Assert.All(rows, row => Assert.Contains(row, AsciiArt.Banner));
    }

    [Fact]
    public void TokenCacheKeepsATokenAndDropsAChangedFile()
    {
        var token = new CachedToken { AccessToken = "accesso", RefreshToken = "rinnovo", ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) };
        TokenCache.Save(token);
        var loaded = TokenCache.Load()!;
        Assert.Equal(("accesso", "rinnovo", token.ExpiresAt), (loaded.AccessToken, loaded.RefreshToken, loaded.ExpiresAt));

        var file = Path.Combine(TestFolders.Root, "local", "OfficeTheGathering", "auth.dat");
        var bytes = File.ReadAllBytes(file);
        Assert.DoesNotContain("accesso", Encoding.UTF8.GetString(bytes));
        // Flipping every bit of the last byte makes the file differ from what was saved, and Load
        // then returns null rather than throwing.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(file, bytes);
        Assert.Null(TokenCache.Load());
        TokenCache.Clear();
    }
}
