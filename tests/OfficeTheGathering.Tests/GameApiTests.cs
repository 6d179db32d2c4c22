/*
 * Runs one game through the games API and the SignalR hub, using the administrator and player
 * sessions shared by the collection fixture. The administrator creates a game with one other
 * player, and the test checks how the game was dealt. It then checks that only the player whose
 * turn it is may play. After a turn is played, the test checks the stored result, the hub
 * announcement, the move to the next player and that the perk is spent.
 */
using Microsoft.AspNetCore.SignalR.Client;
using OfficeTheGathering.Client;
using OfficeTheGathering.Tests.Support;
using Xunit;

namespace OfficeTheGathering.Tests;

/// <summary>
/// Tests in one xUnit collection share a single fixture instance and do not run in parallel with
/// each other.
/// </summary>
[Collection(nameof(StandInFixture))]
public class GameApiTests(StandInFixture server)
{
    [Fact]
    public async Task AGameIsCreatedPlayedAndAnnouncedOnTheHub()
    {
        var admin = server.Admin;
        var created = await admin.Games.CreateGameAsync(new CreateGameParameters { DisplayName = "Trimestrale", PlayerIds = [server.Player.User.Id] });
        // The handler is filtered on this game's id because the hub connection is shared with
        // other tests that also create games. TrySetResult keeps only the first matching event.
        var announced = new TaskCompletionSource<(string, string, string, int?)>();
        using var subscription = server.Player.Hub.On<string, string, string, int?>("DigestWellKnownEvent",
            (name, gameId, gameUserId, turn) => { if (gameId == created.Id) announced.TrySetResult((name, gameId, gameUserId, turn)); });

        var game = await admin.Games.GetFullGameModelAsync(created.Id);
        Assert.True(game.Ready);
        // The creator is seated first and the invited player second, which is why the
        // administrator opens turn 1.
        Assert.Equal([admin.User.Id, server.Player.User.Id], game.GameUsers.OrderBy(o => o.Order).Select(o => o.UserId));
        var mine = game.GameUsers.Single(o => o.UserId == admin.User.Id);
        // Each player is dealt 40 messages, matching the 40 turns the screens show, with exactly
        // one perk and 100 stamina.
        Assert.Equal(40, mine.GameUserMessages.Count);
        Assert.All(mine.GameUserMessages, o => Assert.NotNull(o.MessageType));
        var perk = Assert.Single(mine.GameUserPerks);
        Assert.Equal(100, mine.Stamina);

        var current = await admin.Games.GetCurrentGameUserAsync(game.Id);
        Assert.Equal(mine.Id, current.Id);

        var other = game.GameUsers.Single(o => o.UserId == server.Player.User.Id);
        // The player submits their own game user while it is still the administrator's turn, so
        // the server refuses with its Italian error text.
        var refused = await Assert.ThrowsAsync<ApiException>(() => server.Player.Games.PlayCurrentTurnAsync(new PlayTurnParameters { GameUserId = other.Id }));
        Assert.Contains("Non è il tuo turno.", refused.Message);

        await admin.Games.PlayCurrentTurnAsync(new PlayTurnParameters { GameUserId = mine.Id, GameUserPerkId = perk.Id });
        var result = await admin.Games.GetTurnResultAsync(mine.Id, 1);
        Assert.Equal(perk.PerkType.DisplayName, result.PerkType!.DisplayName);
        Assert.NotNull(result.PerkSucceeded);
        // The turn 1 result holds exactly the one message dealt for turn 1.
        Assert.Equal(mine.GameUserMessages.Single(o => o.AtTurn == 1).Id, Assert.Single(result.Messages!).Id);
        Assert.Equal(2, result.GameUser!.CurrentTurn);
        // The wait is bounded at 10 seconds, so a missing hub event fails the test instead of
        // hanging it.
        Assert.Equal(("TurnPlayed", game.Id, mine.Id, (int?)1), await announced.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        // The other player, still on turn 1, is now the one to play.
        Assert.Equal(other.Id, (await admin.Games.GetCurrentGameUserAsync(game.Id)).Id);
        Assert.True((await admin.Games.GetFullGameModelAsync(game.Id)).GameUsers.Single(o => o.Id == mine.Id).GameUserPerks.Single().Spent);
    }
}
