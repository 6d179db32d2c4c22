using Cloud.Dralenex.Shared.Shared.Helpers;
using Xunit;

namespace OfficeTheGathering.Tests;

public class SharedLibraryTests
{
    [Fact]
    public void PasswordRulesRejectAWeakPasswordWithTheirMessagesAndAcceptAStrongOne()
    {
        Assert.False("abc".IsValidPassword(out var messages));
        Assert.Collection(messages,
            o => Assert.Contains("almeno 8 caratteri", o),
            o => Assert.Contains("cifra", o),
            o => Assert.Contains("maiuscola", o),
            o => Assert.Contains("entropia", o));

        // Every class is there, but eight characters of three classes are still too easy.
        Assert.False("Abcdefg1".IsValidPassword(out messages));
        Assert.Contains("entropia", Assert.Single(messages));

        Assert.True("Scrivania-Verde-42".IsValidPassword(out messages));
        Assert.Empty(messages);
    }
}
