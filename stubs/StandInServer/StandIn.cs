/*
 * Builds an ASP.NET Core app that serves the client's REST routes, a SignalR hub and an OAuth
 * device-code sign-in, all backed by one Store. A middleware answers 401 to /api and /hubs
 * requests whose access token the store does not know. It also turns StandInException into a
 * plain-text answer with that exception's status. Game routes call StandInData through Store.Read
 * or Store.Write, and a played turn is broadcast on the hub after its write completes.
 */
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;
using OfficeTheGathering.Client;

namespace StandInServer;

/// <summary>Every turn played goes out to all clients as DigestWellKnownEvent.</summary>
public sealed class GameHub : Hub;

public static class StandIn
{
    private const string DeviceCodeGrant = "urn:ietf:params:oauth:grant-type:device_code";
    private const int AccessTokenLifetimeSeconds = 3600;
    private const int DeviceCodeLifetimeSeconds = 300;

    /// <summary>Builds the server; the tests start it in-process, Program runs it.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton(new Store(builder.Configuration["DataFile"] ?? "standin-data.json"));
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            try
            {
                // The API and the hub answer only a valid access token.
                if (context.Request.Path.StartsWithSegments("/api") || context.Request.Path.StartsWithSegments("/hubs"))
                {
                    var identity = context.RequestServices.GetRequiredService<Store>().Read(d => d.IdentityOf(AccessToken(context)));
                    if (identity is null)
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return;
                    }
                    context.Items[nameof(Identity)] = identity;
                }
                await next();
            }
            catch (StandInException ex)
            {
                context.Response.StatusCode = ex.StatusCode;
                context.Response.ContentType = "text/plain; charset=utf-8";
                await context.Response.WriteAsync(ex.Message);
            }
        });

        MapSignIn(app);
        MapApi(app.MapGroup("/api"));
        app.MapHub<GameHub>("/hubs/game");
        return app;
    }

    private static void MapSignIn(WebApplication app)
    {
        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = Issuer(request);
            return Results.Json(new
            {
                issuer,
                device_authorization_endpoint = issuer + "/connect/deviceauthorization",
                token_endpoint = issuer + "/connect/token",
                userinfo_endpoint = issuer + "/connect/userinfo",
                jwks_uri = issuer + "/.well-known/jwks",
                grant_types_supported = new[] { DeviceCodeGrant, "refresh_token" },
            });
        });
        // The key set is always empty: access tokens here are random hex strings looked up in the
        // store, not signed JWTs, so unlike an OpenID provider's keys there is nothing to verify
        // them against.
        app.MapGet("/.well-known/jwks", () => Results.Json(new { keys = Array.Empty<object>() }));

        app.MapPost("/connect/deviceauthorization", (HttpRequest request, Store store) =>
        {
            var deviceCode = NewToken();
            var userCode = RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 8);
            // Pending logins are not written to the data file, so Read's lock is enough.
            store.Read(d => d.DeviceGrants[deviceCode] = new DeviceGrant(userCode, DateTimeOffset.UtcNow.AddSeconds(DeviceCodeLifetimeSeconds)));
            var verificationUri = Issuer(request) + "/device";
            return Results.Json(new
            {
                device_code = deviceCode,
                user_code = userCode,
                verification_uri = verificationUri,
                verification_uri_complete = verificationUri + "?user_code=" + userCode,
                expires_in = DeviceCodeLifetimeSeconds,
                interval = 1,
            });
        });

        app.MapGet("/device", (string? user_code) => Html(
            "<form method=\"post\" action=\"/device\">" +
            $"<p><label>Codice <input name=\"user_code\" value=\"{WebUtility.HtmlEncode(user_code)}\"></label></p>" +
            "<p><label>Nome <input name=\"name\"></label></p>" +
            "<p><label>E-mail <input name=\"email\" type=\"email\"></label></p>" +
            "<p><label><input name=\"administrator\" type=\"checkbox\" value=\"true\"> Amministratore</label></p>" +
            "<button name=\"answer\" value=\"approve\">Approva</button> <button name=\"answer\" value=\"deny\">Rifiuta</button></form>"));

        // The approval form asks for no password: any typed name and e-mail become the identity,
        // and the checkbox alone grants the administrator role, whereas an identity provider
        // authenticates the user first.
        app.MapPost("/device", async (HttpRequest request, Store store) =>
        {
            var form = await request.ReadFormAsync();
            string userCode = form["user_code"].ToString().Trim().ToUpperInvariant(), name = form["name"].ToString().Trim(), email = form["email"].ToString().Trim();
            return store.Write(d =>
            {
                var grant = d.DeviceGrants.Values.FirstOrDefault(o => o.UserCode == userCode && o.Sub is null && !o.Denied && o.ExpiresAt > DateTimeOffset.UtcNow);
                if (grant is null)
                    return Html("Codice non valido o scaduto.", StatusCodes.Status400BadRequest);
                if (form["answer"] == "deny")
                {
                    grant.Denied = true;
                    return Html("Accesso rifiutato.");
                }
                if (name.Length == 0 || email.Length == 0)
                    return Html("Nome ed e-mail sono obbligatori.", StatusCodes.Status400BadRequest);
                grant.Sub = d.SignIn(name, email, form["administrator"] == "true");
                return Html("Accesso approvato: puoi tornare alla console.");
            });
        });

        app.MapPost("/connect/token", async (HttpRequest request, Store store) =>
        {
            var form = await request.ReadFormAsync();
            return store.Write(d =>
            {
                if (form["grant_type"] == "refresh_token")
                    return d.RefreshTokens.Remove(form["refresh_token"].ToString(), out var sub) ? Tokens(d, sub) : OAuthError("invalid_grant");
                if (form["grant_type"] != DeviceCodeGrant)
                    return OAuthError("unsupported_grant_type");

                var deviceCode = form["device_code"].ToString();
                if (!d.DeviceGrants.TryGetValue(deviceCode, out var grant))
                    return OAuthError("invalid_grant");
                if (grant.Sub is null && !grant.Denied && grant.ExpiresAt > DateTimeOffset.UtcNow)
                    return OAuthError("authorization_pending");
                d.DeviceGrants.Remove(deviceCode);
                return grant.Sub is not null ? Tokens(d, grant.Sub) : OAuthError(grant.Denied ? "access_denied" : "expired_token");
            });
        });

        app.MapGet("/connect/userinfo", (HttpContext context, Store store) =>
            store.Read(d => d.IdentityOf(AccessToken(context))) is { } identity
                ? Results.Json(new Dictionary<string, string>
                {
                    ["sub"] = identity.Sub,
                    ["name"] = identity.Name,
                    ["email"] = identity.Email,
                    ["application/role"] = identity.Administrator ? "administrator" : "user",
                })
                : Results.Unauthorized());
    }

    private static void MapApi(RouteGroupBuilder api)
    {
        api.MapPost("/users/me", (HttpContext context, Store store) => store.Write(d => d.UserView(d.EnsureUser(IdentityOf(context)))));
        api.MapGet("/users", (Store store) => store.Read(d => d.Users.Select(StandInData.Copy).ToList()));

        MapTable(api, "/message-types", d => d.MessageTypes, o => o.Id, (o, id) => o.Id = id);
        MapTable(api, "/perk-types", d => d.PerkTypes, o => o.Id, (o, id) => o.Id = id);
        MapTable(api, "/settings", d => d.Settings, o => o.Id, (o, id) => o.Id = id);

        api.MapPost("/games", (CreateGameParameters parameters, HttpContext context, Store store) =>
            store.Write(d => d.CreateGame(d.EnsureUser(IdentityOf(context)), parameters)));
        api.MapGet("/games/{id}", (string id, Store store) => store.Read(d => d.FullGame(d.FindGame(id))));
        api.MapGet("/games/{id}/current-game-user", (string id, Store store) =>
            store.Read(d => StandInData.Copy(d.CurrentGameUser(d.FindGame(id)))) ?? throw new StandInException(404, "Nessun giocatore di turno."));
        api.MapPost("/games/play-turn", async (PlayTurnParameters parameters, HttpContext context, Store store, IHubContext<GameHub> hub) =>
        {
            var (game, result, turn) = store.Write(d => d.PlayTurn(d.EnsureUser(IdentityOf(context)), parameters));
            await hub.Clients.All.SendAsync("DigestWellKnownEvent", "TurnPlayed", game.Id, parameters.GameUserId, turn);
            return result;
        });
        api.MapGet("/game-users/{id}/turns/{turn:int}", (string id, int turn, Store store) => store.Read(d => d.TurnResult(id, turn)));
    }

    /// <summary>List, create, update and delete of one table.</summary>
    private static void MapTable<T>(RouteGroupBuilder api, string route, Func<StandInData, List<T>> table, Func<T, string> idOf, Action<T, string> setId) where T : class
    {
        api.MapGet(route, (Store store) => store.Read(d => table(d).Select(StandInData.Copy).ToList()));
        api.MapPost(route, (T item, Store store) => store.Write(d =>
        {
            setId(item, StandInData.NewId());
            table(d).Add(item);
            return item;
        }));
        api.MapPut(route + "/{id}", (string id, T item, Store store) => store.Write(d =>
        {
            var rows = table(d);
            setId(item, id);
            rows[IndexOf(rows, idOf, id)] = item;
            return item;
        }));
        api.MapDelete(route + "/{id}", (string id, Store store) => store.Write(d =>
        {
            var rows = table(d);
            rows.RemoveAt(IndexOf(rows, idOf, id));
            return Results.NoContent();
        }));
    }

    private static int IndexOf<T>(List<T> rows, Func<T, string> idOf, string id)
    {
        var index = rows.FindIndex(o => idOf(o) == id);
        return index >= 0 ? index : throw new StandInException(404, "Riga non trovata.");
    }

    private static IResult Tokens(StandInData d, string sub)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var expired in d.AccessTokens.Where(o => o.Value.ExpiresAt <= now).Select(o => o.Key).ToList())
            d.AccessTokens.Remove(expired);
        string accessToken = NewToken(), refreshToken = NewToken();
        d.AccessTokens[accessToken] = new IssuedToken(sub, now.AddSeconds(AccessTokenLifetimeSeconds));
        d.RefreshTokens[refreshToken] = sub;
        return Results.Json(new { access_token = accessToken, token_type = "Bearer", expires_in = AccessTokenLifetimeSeconds, refresh_token = refreshToken });
    }

    private static IResult OAuthError(string error) => Results.Json(new { error }, statusCode: StatusCodes.Status400BadRequest);

    private static IResult Html(string body, int statusCode = StatusCodes.Status200OK) => Results.Content(
        $"<!doctype html><html lang=\"it\"><meta charset=\"utf-8\"><title>Office The Gathering: accesso</title><body>{body}</body></html>",
        "text/html; charset=utf-8", statusCode: statusCode);

    private static string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>The bearer header, or the query string where SignalR puts it for WebSockets.</summary>
    private static string? AccessToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..] : context.Request.Query["access_token"].FirstOrDefault();
    }

    private static Identity IdentityOf(HttpContext context) => (Identity)context.Items[nameof(Identity)]!;
}
