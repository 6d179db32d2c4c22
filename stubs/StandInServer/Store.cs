/*
 * Holds all server state in one StandInData object behind one lock. Read runs a function under
 * that lock; Write does the same and then saves the whole object as JSON to the data file, even
 * when the function throws. StandInData keeps flat lists linked by ids and answers with JSON
 * round-trip copies whose navigation properties are filled, so callers never change stored rows.
 * CreateGame deals each player a weighted random message for every turn up to LastTurn, plus one
 * perk. PlayTurn rolls d20 against each due message's saving throw and adjusts stamina, boredom,
 * aggravation and experience. It grants a perk on level-up and ends the game once no player is
 * active.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using OfficeTheGathering.Client;

namespace StandInServer;

/// <summary>A rule the request breaks, answered with its status and the message as plain text.</summary>
public sealed class StandInException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}

public sealed record Identity(string Sub, string Name, string Email, bool Administrator);

public sealed record IssuedToken(string Sub, DateTimeOffset ExpiresAt);

public sealed record TurnRecord(string GameUserId, int Turn, PlayTurnResult Result);

/// <summary>A device login waiting for the form: Sub is set when it is approved.</summary>
public sealed class DeviceGrant(string userCode, DateTimeOffset expiresAt)
{
    public string UserCode { get; } = userCode;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public string? Sub { get; set; }
    public bool Denied { get; set; }
}

/// <summary>
/// Everything the stand-in keeps, as it is written to the data file, and the game's rules as far as
/// the console's screens need them. Stored rows never carry navigation properties: answers are
/// copies with them filled in.
/// </summary>
public sealed class StandInData
{
    public const int LastTurn = 40;
    private const int ExperiencePerLevel = 20;
    private const int MaxLevel = 4;

    public List<Identity> Identities { get; set; } = [];
    public Dictionary<string, IssuedToken> AccessTokens { get; set; } = [];
    public Dictionary<string, string> RefreshTokens { get; set; } = [];
    public List<User> Users { get; set; } = [];
    public List<MessageType> MessageTypes { get; set; } = [];
    public List<PerkType> PerkTypes { get; set; } = [];
    public List<Setting> Settings { get; set; } = [];
    public List<Game> Games { get; set; } = [];
    public List<GameUser> GameUsers { get; set; } = [];
    public List<GameUserMessage> GameUserMessages { get; set; } = [];
    public List<GameUserPerk> GameUserPerks { get; set; } = [];
    public List<TurnRecord> TurnResults { get; set; } = [];

    /// <summary>Pending device logins live only as long as the process.</summary>
    [JsonIgnore]
    public Dictionary<string, DeviceGrant> DeviceGrants { get; } = [];

    public static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    public static T? Copy<T>(T? value) where T : class =>
        value is null ? null : JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value));

    /// <summary>The same e-mail signs in as the same sub; name and role follow the latest answer.</summary>
    public string SignIn(string name, string email, bool administrator)
    {
        var known = Identities.Find(o => string.Equals(o.Email, email, StringComparison.OrdinalIgnoreCase));
        if (known is not null)
            Identities.Remove(known);
        var identity = new Identity(known?.Sub ?? NewId(), name, email, administrator);
        Identities.Add(identity);
        return identity.Sub;
    }

    public Identity? IdentityOf(string? accessToken) =>
        accessToken is not null && AccessTokens.TryGetValue(accessToken, out var issued) && issued.ExpiresAt > DateTimeOffset.UtcNow
            ? Identities.Find(o => o.Sub == issued.Sub)
            : null;

    public User EnsureUser(Identity identity)
    {
        var user = Users.Find(o => o.ProviderKey == identity.Sub);
        if (user is null)
        {
            user = new User { Id = NewId(), ProviderKey = identity.Sub, DisplayName = identity.Name, Email = identity.Email, CreatedAt = DateTimeOffset.UtcNow };
            Users.Add(user);
        }
        return user;
    }

    /// <summary>The user with its game users, each with its game.</summary>
    public User UserView(User user)
    {
        var view = Copy(user)!;
        view.GameUsers = GameUsers.Where(o => o.UserId == user.Id).Select(o =>
        {
            var gameUser = Copy(o)!;
            gameUser.Game = Copy(Games.Find(game => game.Id == o.GameId))!;
            return gameUser;
        }).ToList();
        return view;
    }

    public Game FindGame(string gameId) =>
        Games.Find(o => o.Id == gameId) ?? throw new StandInException(404, "Partita non trovata.");

    /// <summary>The game with its users, their messages with their types and their perks with theirs.</summary>
    public Game FullGame(Game game)
    {
        var view = Copy(game)!;
        view.GameUsers = GameUsers.Where(o => o.GameId == game.Id).OrderBy(o => o.Order).Select(o =>
        {
            var gameUser = Copy(o)!;
            gameUser.User = Copy(Users.Find(user => user.Id == o.UserId))!;
            gameUser.GameUserMessages = GameUserMessages.Where(message => message.GameUserId == o.Id).Select(MessageView).ToList();
            gameUser.GameUserPerks = GameUserPerks.Where(perk => perk.GameUserId == o.Id).Select(perk =>
            {
                var view = Copy(perk)!;
                view.PerkType = Copy(PerkTypes.Find(type => type.Id == perk.PerkTypeId))!;
                return view;
            }).ToList();
            return gameUser;
        }).ToList();
        return view;
    }

    private GameUserMessage MessageView(GameUserMessage message)
    {
        var view = Copy(message)!;
        view.MessageType = Copy(MessageTypes.Find(type => type.Id == message.MessageTypeId))!;
        return view;
    }

    /// <summary>The creator, then the invited users, each with a message for every turn and one perk.</summary>
    public Game CreateGame(User creator, CreateGameParameters parameters)
    {
        if (string.IsNullOrWhiteSpace(parameters.DisplayName))
            throw new StandInException(400, "Il nome della partita è obbligatorio.");

        var game = new Game { Id = NewId(), DisplayName = parameters.DisplayName, Ready = true, CurrentTurn = 1, Difficulty = 1, CreatedById = creator.Id, CreatedAt = DateTimeOffset.UtcNow };
        Games.Add(game);
        var playerIds = (parameters.PlayerIds ?? []).Where(id => Users.Any(user => user.Id == id)).Prepend(creator.Id).Distinct().ToList();
        for (var order = 0; order < playerIds.Count; order++)
        {
            var gameUser = new GameUser { Id = NewId(), GameId = game.Id, UserId = playerIds[order], Order = order, Role = 1, Stamina = 100, CurrentTurn = 1 };
            GameUsers.Add(gameUser);
            for (var turn = 1; turn <= LastTurn; turn++)
            {
                if (Draw(MessageTypes, o => o.Quantity) is { } type)
                    GameUserMessages.Add(new GameUserMessage { Id = NewId(), GameUserId = gameUser.Id, MessageTypeId = type.Id, AtTurn = turn, EffectsMultiplier = 1 });
            }
            GrantPerk(gameUser, null, null);
        }
        return Copy(game)!;
    }

    /// <summary>The player not burned out with the lowest turn up to the last, ties by order.</summary>
    public GameUser? CurrentGameUser(Game game) =>
        ActivePlayers(game).OrderBy(o => o.CurrentTurn).ThenBy(o => o.Order).FirstOrDefault();

    private IEnumerable<GameUser> ActivePlayers(Game game) =>
        GameUsers.Where(o => o.GameId == game.Id && !o.BurnedOut && o.CurrentTurn <= LastTurn);

    public (Game Game, PlayTurnResult Result, int Turn) PlayTurn(User caller, PlayTurnParameters parameters)
    {
        var gameUser = GameUsers.Find(o => o.Id == parameters.GameUserId) ?? throw new StandInException(404, "Giocatore non trovato.");
        var game = FindGame(gameUser.GameId);
        if (gameUser.UserId != caller.Id || CurrentGameUser(game)?.Id != gameUser.Id)
            throw new StandInException(400, "Non è il tuo turno.");

        var turn = gameUser.CurrentTurn;
        PerkType? perkType = null;
        bool? perkSucceeded = null;
        var perkMultiplier = 1;
        if (parameters.GameUserPerkId is not null)
        {
            var perk = GameUserPerks.Find(o => o.Id == parameters.GameUserPerkId && o.GameUserId == gameUser.Id && !o.Spent)
                       ?? throw new StandInException(400, "Perk non disponibile.");
            perkType = PerkTypes.Find(o => o.Id == perk.PerkTypeId);
            perk.Spent = true;
            perk.AtTurn = turn;
            perk.Success = perkSucceeded = Random.Shared.Next(100) < (perkType?.SuccessChance ?? 0);
            if (perkSucceeded == true)
                perkMultiplier = perkType!.EffectsMultiplier;
        }

        // Each message due rolls d20 plus the modifier against its saving throw: failed, the player
        // takes what its card shows; either way the experience is earned.
        var messages = new List<GameUserMessage>();
        foreach (var message in GameUserMessages.Where(o => o.GameUserId == gameUser.Id && !o.Consumed && o.AtTurn <= turn))
        {
            var type = MessageTypes.Find(o => o.Id == message.MessageTypeId);
            var multiplier = message.EffectsMultiplier * perkMultiplier;
            message.SavingThrowFailed = Random.Shared.Next(1, 21) + gameUser.SavingThrowModifier < (type?.SavingThrow ?? 0);
            if (message.SavingThrowFailed)
            {
                gameUser.Stamina += ((type?.Stamina ?? 0) - game.Difficulty) * multiplier * -1;
                gameUser.Boredom += ((type?.Boredom ?? 0) + game.Difficulty) * multiplier;
                gameUser.Aggravation += ((type?.Aggravation ?? 0) + game.Difficulty) * multiplier;
            }
            gameUser.Experience += (type?.Experience ?? 0) * multiplier;
            message.Consumed = true;
            messages.Add(MessageView(message));
        }

        int? leveledUpTo = null;
        var level = Math.Min(MaxLevel, gameUser.Experience / ExperiencePerLevel);
        if (level > gameUser.Level)
        {
            gameUser.Level = level;
            leveledUpTo = level;
            GrantPerk(gameUser, turn, level);
        }
        gameUser.BurnedOut = gameUser.Stamina <= 0 || gameUser.Boredom >= 100 || gameUser.Aggravation >= 100;
        gameUser.CurrentTurn++;

        var active = ActivePlayers(game).ToList();
        if (active.Count > 0)
        {
            game.CurrentTurn = active.Min(o => o.CurrentTurn);
        }
        else
        {
            game.Over = true;
            var winner = GameUsers.Where(o => o.GameId == game.Id && !o.BurnedOut).MaxBy(o => o.Experience);
            if (winner is not null)
                winner.Winner = true;
        }

        var result = new PlayTurnResult { GameUser = Copy(gameUser), PerkType = Copy(perkType), PerkSucceeded = perkSucceeded, Messages = messages, LeveledUpTo = leveledUpTo };
        TurnResults.Add(new TurnRecord(gameUser.Id, turn, result));
        return (game, result, turn);
    }

    public PlayTurnResult TurnResult(string gameUserId, int turn) =>
        TurnResults.Find(o => o.GameUserId == gameUserId && o.Turn == turn)?.Result
        ?? throw new StandInException(404, "Turno non trovato.");

    private void GrantPerk(GameUser gameUser, int? turn, int? level)
    {
        if (Draw(PerkTypes, o => o.Quantity) is { } type)
            GameUserPerks.Add(new GameUserPerk { Id = NewId(), GameUserId = gameUser.Id, PerkTypeId = type.Id, GrantedAtTurn = turn, GrantedForLevel = level });
    }

    /// <summary>A row drawn at random, weighted; none when no row weighs anything.</summary>
    private static T? Draw<T>(List<T> rows, Func<T, int> weight) where T : class
    {
        var pick = Random.Shared.Next(Math.Max(1, rows.Sum(o => Math.Max(0, weight(o)))));
        foreach (var row in rows)
        {
            pick -= Math.Max(0, weight(row));
            if (pick < 0)
                return row;
        }
        return null;
    }
}

/// <summary>The data behind one lock, written to its file after every change.</summary>
public sealed class Store
{
    private readonly string _path;
    private readonly StandInData _data;

    public Store(string path)
    {
        _path = path;
        _data = File.Exists(path) ? JsonSerializer.Deserialize<StandInData>(File.ReadAllText(path))! : Seed();
    }

    public T Read<T>(Func<StandInData, T> read)
    {
        lock (_data)
            return read(_data);
    }

    public T Write<T>(Func<StandInData, T> write)
    {
        lock (_data)
        {
            try
            {
                return write(_data);
            }
            finally
            {
                File.WriteAllText(_path, JsonSerializer.Serialize(_data));
            }
        }
    }

    /// <summary>A few rows so that a new game has cards and perks before an administrator adds more.</summary>
    private static StandInData Seed() => new()
    {
        MessageTypes =
        [
            new() { Id = StandInData.NewId(), DisplayName = "Riunione fiume", Experience = 6, Boredom = 8, Aggravation = 3, SavingThrow = 12, Stamina = 6, Quantity = 3 },
            new() { Id = StandInData.NewId(), DisplayName = "Mail in CC a tutti", Experience = 2, Boredom = 4, Aggravation = 6, SavingThrow = 10, Stamina = 3, Quantity = 5 },
            new() { Id = StandInData.NewId(), DisplayName = "Urgente per ieri", Experience = 8, Boredom = 1, Aggravation = 9, SavingThrow = 14, Stamina = 8, Quantity = 2 },
        ],
        PerkTypes =
        [
            new() { Id = StandInData.NewId(), DisplayName = "Fuori ufficio", Description = "Risposta automatica attiva.", EffectsSummary = "Messaggi del turno senza effetti.", Cost = 5, Quantity = 2, EffectsMultiplier = 0, SuccessChance = 70 },
            new() { Id = StandInData.NewId(), DisplayName = "Straordinario", Description = "Si resta fino a tardi.", EffectsSummary = "Effetti dei messaggi del turno raddoppiati.", Cost = 10, Quantity = 3, EffectsMultiplier = 2, SuccessChance = 80 },
        ],
    };
}
