/*
 * Typed HTTP clients for the game's REST API, all sending through JsonApiClientBase.SendAsync.
 * That method takes a fresh request from the inherited CreateHttpRequestMessageAsync and sets the
 * method and an absolute URI made of the base URL and a relative path. It writes any body as JSON
 * and throws ApiException with the status code and body text on any non-success answer. The
 * generic overload then reads the body as JSON into the result type and disposes the response.
 * CrudClientBase maps list, create, update and delete onto one route, and the concrete clients
 * only fix that route or add the game-specific endpoints.
 */
namespace OfficeTheGathering.Client
{
    using System = global::System;

    /// <summary>
    /// Sends JSON requests relative to the base URL, each built through CreateHttpRequestMessageAsync
    /// so it carries the bearer token.
    /// </summary>
    public abstract class JsonApiClientBase : ApiClientBase
    {
        /// <summary>
        /// Web defaults mean camelCase property names and case-insensitive reading, so the JSON
        /// matches the models' JsonPropertyName attributes even on a property that has none.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);

        private readonly string _baseUrl;
        private readonly System.Net.Http.HttpClient _httpClient;

        protected JsonApiClientBase(string baseUrl, System.Net.Http.HttpClient httpClient)
        {
            _baseUrl = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
            _httpClient = httpClient;
        }

        protected async System.Threading.Tasks.Task<T> SendAsync<T>(System.Net.Http.HttpMethod method, string path, object? body, System.Threading.CancellationToken cancellationToken)
        {
            using var response = await SendAsync(method, path, body, cancellationToken).ConfigureAwait(false);
            // A non-success status never reaches this line, because the other overload has already
            // thrown.
            return (await System.Net.Http.Json.HttpContentJsonExtensions.ReadFromJsonAsync<T>(response.Content, JsonOptions, cancellationToken).ConfigureAwait(false))!;
        }

        /// <summary>Returns the successful response; any other status throws ApiException.</summary>
        protected async System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpMethod method, string path, object? body, System.Threading.CancellationToken cancellationToken)
        {
            // The request is disposed when this method ends; the returned response is a separate
            // object left to the caller.
            using var request = await CreateHttpRequestMessageAsync(cancellationToken).ConfigureAwait(false);
            request.Method = method;
            request.RequestUri = new System.Uri(_baseUrl + path);
            // The body's runtime type drives serialization, so all properties of the concrete type
            // are written; with no body the request carries no content.
            if (body is not null)
                request.Content = System.Net.Http.Json.JsonContent.Create(body, body.GetType(), options: JsonOptions);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The failed response is disposed even as the exception leaves, after its text has
                // been read into the ApiException.
                using (response)
                    throw new ApiException((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            }
            // From here the caller owns the response and must dispose it, as SendAsync<T>,
            // DeleteAsync and PlayCurrentTurnAsync do.
            return response;
        }

        /// <summary>
        /// Ids are escaped as a single path segment, so a "/" inside one becomes "%2F" and cannot
        /// reach another route.
        /// </summary>
        protected static string Escape(string value) => System.Uri.EscapeDataString(value);
    }

    /// <summary>List, create, update and delete of one table.</summary>
    public abstract class CrudClientBase<T> : JsonApiClientBase
    {
        private readonly string _route;

        protected CrudClientBase(string baseUrl, System.Net.Http.HttpClient httpClient, string route) : base(baseUrl, httpClient)
        {
            _route = route;
        }

        /// <summary>
        /// List and create use the route itself, while update and delete use route/id, for example
        /// "api/settings/ab12".
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.ICollection<T>> GetAllAsync(System.Threading.CancellationToken cancellationToken = default) =>
            SendAsync<System.Collections.Generic.ICollection<T>>(System.Net.Http.HttpMethod.Get, _route, null, cancellationToken);

        public System.Threading.Tasks.Task<T> CreateAsync(T item, System.Threading.CancellationToken cancellationToken = default) =>
            SendAsync<T>(System.Net.Http.HttpMethod.Post, _route, item, cancellationToken);

        public System.Threading.Tasks.Task<T> UpdateAsync(string id, T item, System.Threading.CancellationToken cancellationToken = default) =>
            SendAsync<T>(System.Net.Http.HttpMethod.Put, _route + "/" + Escape(id), item, cancellationToken);

        /// <summary>
        /// Only the status matters here, so the response is disposed at once; failures still
        /// surface as ApiException from SendAsync.
        /// </summary>
        public async System.Threading.Tasks.Task DeleteAsync(string id, System.Threading.CancellationToken cancellationToken = default) =>
            (await SendAsync(System.Net.Http.HttpMethod.Delete, _route + "/" + Escape(id), null, cancellationToken).ConfigureAwait(false)).Dispose();
    }

    public partial class MessageTypesClient : CrudClientBase<MessageType>
    {
        public MessageTypesClient(string baseUrl, System.Net.Http.HttpClient httpClient) : base(baseUrl, httpClient, "api/message-types") { }
    }

    public partial class PerkTypesClient : CrudClientBase<PerkType>
    {
        public PerkTypesClient(string baseUrl, System.Net.Http.HttpClient httpClient) : base(baseUrl, httpClient, "api/perk-types") { }
    }

    public partial class SettingsClient : CrudClientBase<Setting>
    {
        public SettingsClient(string baseUrl, System.Net.Http.HttpClient httpClient) : base(baseUrl, httpClient, "api/settings") { }
    }

    public partial class UsersClient : JsonApiClientBase
    {
        public UsersClient(string baseUrl, System.Net.Http.HttpClient httpClient) : base(baseUrl, httpClient) { }

        /// <summary>Creates on first call the user of the token's identity; returns it with its games.</summary>
        public System.Threading.Tasks.Task<User> EnsureUserForCurrentIdentityAsync(System.Threading.CancellationToken cancellationToken = default) =>
            SendAsync<User>(System.Net.Http.HttpMethod.Post, "api/users/me", null, cancellationToken);

        public System.Threading.Tasks.Task<System.Collections.Generic.ICollection<User>> GetAllUsersAsync(System.Threading.CancellationToken cancellationToken = default) =>
            SendAsync<System.Collections.Generic.ICollection<User>>(System.Net.Http.HttpMethod.Get, "api/users", null, cancellationToken);
    }

    public partial class GamesClient : JsonApiClientBase
    {
        public GamesClient(string baseUrl, System.Net.Http.HttpClient httpClient) : base(baseUrl, httpClient) { }

        public System.Threading.Tasks.Task<Game> CreateGameAsync(CreateGameParameters parameters, System.Threading.CancellationToken cancellationToken = default) =>
            SendAsync<Game>(System.Net.Http.HttpMethod.Post, "api/games", parameters, cancellationToken);

        /// <summary>The game with its users, their messages and perks.</summary>
        public System.Threading.Tasks.Task<Game> GetFullGameModelAsync(string gameId, System.Threading.CancellationToken cancellationToken = default) =>
            SendAsync<Game>(System.Net.Http.HttpMethod.Get, "api/games/" + Escape(gameId), null, cancellationToken);

        public System.Threading.Tasks.Task<GameUser> GetCurrentGameUserAsync(string gameId, System.Threading.CancellationToken cancellationToken = default) =>
            SendAsync<GameUser>(System.Net.Http.HttpMethod.Get, "api/games/" + Escape(gameId) + "/current-game-user", null, cancellationToken);

        public async System.Threading.Tasks.Task PlayCurrentTurnAsync(PlayTurnParameters parameters, System.Threading.CancellationToken cancellationToken = default) =>
            (await SendAsync(System.Net.Http.HttpMethod.Post, "api/games/play-turn", parameters, cancellationToken).ConfigureAwait(false)).Dispose();

        /// <summary>
        /// The turn becomes a plain number segment: game user "ab12" and turn 3 give
        /// "api/game-users/ab12/turns/3".
        /// </summary>
        public System.Threading.Tasks.Task<PlayTurnResult> GetTurnResultAsync(string gameUserId, int turn, System.Threading.CancellationToken cancellationToken = default) =>
            SendAsync<PlayTurnResult>(System.Net.Http.HttpMethod.Get, "api/game-users/" + Escape(gameUserId) + "/turns/" + turn, null, cancellationToken);
    }
}
