/*
 * Obtains and keeps an OIDC access token for the console through the OAuth 2.0 device
 * authorization grant, and tells whether the signed-in user has the administrator role.
 * GetAccessTokenAsync is the single way in. It returns the in-memory token while more than 30
 * seconds of it remain. Otherwise, under a one-slot lock, it reads the provider's discovery
 * document, tries the refresh token, and falls back to an interactive device login. Each new token
 * replaces the in-memory one and is written through TokenCache, which keeps it DPAPI-encrypted for
 * the current Windows user, so a session survives restarts until Logout deletes it.
 */
using Duende.IdentityModel.Client;
using System.Text.Json;

namespace OfficeTheGathering.Console.Auth;

/// <summary>
/// Parametri OIDC configurabili.
/// </summary>
internal sealed class OidcOptions
{
    /// <summary>
    /// Authority, ClientId and Scope are dereferenced with ! when requests are built, so they must
    /// be set before any token is requested; Audience is optional and is sent only when non-empty.
    /// </summary>
    public string? Authority { get; set; }
    public string? ClientId { get; set; }
    public string? Audience { get; set; }
    public string? Scope { get; set; }
}

/// <summary>
/// Login headless della console tramite OAuth 2.0 Device Authorization Grant:
/// l'utente apre un link su qualsiasi browser (anche su un'altra macchina) e inserisce
/// un codice, così come avviene su una consolle di gestione di uno switch.
/// Il token di accesso viene messo in cache cifrato con DPAPI, e viene rinnovato
/// in automatico finché la sessione non scade.
/// </summary>
internal sealed class DeviceCodeAuthService
{
    private readonly HttpClient _httpClient;
    private readonly OidcOptions _options;
    /// <summary>
    /// Lets only one caller at a time refresh or run the device flow, so concurrent callers holding
    /// an expired token do not each start a login.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// The current session, null before the first login or after Logout; it is always replaced as a
    /// whole object.
    /// </summary>
    private CachedToken? _current;

    public DeviceCodeAuthService(HttpClient httpClient, OidcOptions options)
    {
        _httpClient = httpClient;
        _options = options;
        // Starts from the on-disk session, so a token that is still valid or refreshable avoids a
        // new login after a restart.
        _current = TokenCache.Load();
    }
	
	/// <summary>
	/// Gets a token first, which may trigger a login, then reads the user's claims from the
	/// userinfo endpoint. Returns true only when the first claim of type "application/role" has the
	/// value "administrator", and false when that claim is absent; discovery or userinfo errors
	/// throw InvalidOperationException.
	/// </summary>
	public async Task<bool> IsAdministratorAsync(CancellationToken cancellationToken)
	{
		var accessToken = await GetAccessTokenAsync(cancellationToken);

		var disco = await _httpClient.GetDiscoveryDocumentAsync(_options.Authority!, cancellationToken);
		if (disco.IsError)
		{
			throw new InvalidOperationException($"Impossibile leggere il discovery document del provider OIDC: {disco.Error}");
		}

		var userInfo = await _httpClient.GetUserInfoAsync(new UserInfoRequest
		{
			Address = disco.UserInfoEndpoint,
			Token = accessToken
		}, cancellationToken);

		if (userInfo.IsError)
		{
			throw new InvalidOperationException($"Impossibile leggere le informazioni utente dal provider OIDC: {userInfo.Error}");
		}

		var roleClaim = userInfo.Claims.FirstOrDefault(c => c.Type == "application/role");

		return roleClaim?.Value == "administrator";
	}

    /// <summary>
    /// Clears both the in-memory token and the cache file, so the next GetAccessTokenAsync has no
    /// refresh token and goes straight to the device flow.
    /// </summary>
    public void Logout()
    {
        _current = null;
        TokenCache.Clear();
    }

    /// <summary>
    /// Ritorna un access token valido: dalla cache se ancora utilizzabile,
    /// rinnovato col refresh token se scaduto, oppure avviando un nuovo
    /// login se non è possibile rinnovarlo.
    /// </summary>
    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        // Fast path without the lock. A token counts as usable only with more than 30 seconds
        // left: with ExpiresAt at 10:00:20 and now at 10:00:00 it is already renewed, so it cannot
        // expire while a request is in flight.
        if (_current is not null && _current.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(30))
        {
            return _current.AccessToken;
        }

        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            // Checked again after taking the lock, because a caller that waited may find the token
            // already renewed by the caller that held it.
            if (_current is not null && _current.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(30))
            {
                return _current.AccessToken;
            }

            var disco = await _httpClient.GetDiscoveryDocumentAsync(_options.Authority!, cancellationToken);
            if (disco.IsError)
            {
                throw new InvalidOperationException($"Impossibile leggere il discovery document del provider OIDC: {disco.Error}");
            }

            // Refresh is tried only when a refresh token exists; a failed refresh returns null and
            // falls through to a new device login instead of throwing.
            if (!string.IsNullOrEmpty(_current?.RefreshToken))
            {
                var refreshed = await TryRefreshAsync(disco, cancellationToken);
                if (refreshed is not null)
                {
                    _current = refreshed;
                    // Saved at once so the next process reuses the renewed session.
                    TokenCache.Save(_current);
                    return _current.AccessToken;
                }
            }

            var newToken = await RunDeviceFlowAsync(disco, cancellationToken);
            _current = newToken;
            TokenCache.Save(_current);
            return _current.AccessToken;
        }
        finally
        {
            // Released in finally so a failed login or a cancellation does not leave later callers
            // blocked on the lock.
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Returns null on any error response so the caller can start a new login. It dereferences
    /// _current and its refresh token, which GetAccessTokenAsync has checked before calling.
    /// </summary>
    private async Task<CachedToken?> TryRefreshAsync(DiscoveryDocumentResponse disco, CancellationToken cancellationToken)
    {
        var response = await _httpClient.RequestRefreshTokenAsync(new RefreshTokenRequest
        {
            Address = disco.TokenEndpoint,
            ClientId = _options.ClientId!,
            ClientCredentialStyle = ClientCredentialStyle.PostBody,
            RefreshToken = _current!.RefreshToken!
        }, cancellationToken);

        if (response.IsError)
        {
            return null; // refresh token scaduto o revocato -> serve un nuovo login
        }

        // When the server issues no new refresh token, the previous one is kept. Expiry comes from
        // ExpiresIn: 3600 gives now plus one hour.
        return new CachedToken
        {
            AccessToken = response.AccessToken!,
            RefreshToken = response.RefreshToken ?? _current.RefreshToken,
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(response.ExpiresIn)
        };
    }

    /// <summary>
    /// Asks for a device code and a user code, prints where to enter the code, then polls the token
    /// endpoint until the user finishes, the code expires, or cancellation is requested.
    /// </summary>
    private async Task<CachedToken> RunDeviceFlowAsync(DiscoveryDocumentResponse disco, CancellationToken cancellationToken)
    {
        var deviceAuthRequest = new DeviceAuthorizationRequest
        {
            Address = disco.DeviceAuthorizationEndpoint,
            ClientId = _options.ClientId!,
            ClientCredentialStyle = ClientCredentialStyle.PostBody,
            Scope = _options.Scope!
        };
        if (!string.IsNullOrEmpty(_options.Audience))
        {
            deviceAuthRequest.Parameters.Add("audience", _options.Audience);
        }

        var authorizeResponse = await _httpClient.RequestDeviceAuthorizationAsync(deviceAuthRequest, cancellationToken);
        if (authorizeResponse.IsError)
        {
            // The description, or the raw body when there is none, is appended in parentheses only
            // when non-empty.
            var detail = authorizeResponse.ErrorDescription ?? authorizeResponse.Raw;
            throw new InvalidOperationException($"Impossibile avviare il login: {authorizeResponse.Error}{(string.IsNullOrEmpty(detail) ? "" : $" ({detail})")}");
        }

        System.Console.WriteLine();
        System.Console.WriteLine($"Per accedere apri {authorizeResponse.VerificationUri} e inserisci il codice {authorizeResponse.UserCode}");
        if (!string.IsNullOrEmpty(authorizeResponse.VerificationUriComplete))
        {
            System.Console.WriteLine($"Oppure apri direttamente {authorizeResponse.VerificationUriComplete}");
        }
        System.Console.WriteLine();
        System.Console.WriteLine("In attesa che tu completi l'accesso nel browser...");

        // Uses a 5-second poll interval when the server gives none, and a 300-second code lifetime
        // when expires_in is missing.
        var interval = TimeSpan.FromSeconds(authorizeResponse.Interval > 0 ? authorizeResponse.Interval : 5);
        var expiresAt = DateTimeOffset.UtcNow.AddSeconds(authorizeResponse.ExpiresIn ?? 300);

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The deadline is checked before each wait, so one last poll can still go out up to
            // one interval past it; the next round then throws TimeoutException.
            if (DateTimeOffset.UtcNow >= expiresAt)
            {
                throw new TimeoutException("Il codice di accesso è scaduto prima del completamento del login.");
            }

            // Waiting before the first poll keeps the client within the server's interval from the
            // start.
            await Task.Delay(interval, cancellationToken);

            var tokenResponse = await _httpClient.RequestDeviceTokenAsync(new DeviceTokenRequest
            {
                Address = disco.TokenEndpoint,
                ClientId = _options.ClientId!,
                ClientCredentialStyle = ClientCredentialStyle.PostBody,
                DeviceCode = authorizeResponse.DeviceCode!
            }, cancellationToken);

            if (!tokenResponse.IsError)
            {
                System.Console.WriteLine("Accesso completato.");
                // Unlike the refresh path, there is no earlier refresh token to fall back on here;
                // if none is issued, renewal later means another device login.
                return new CachedToken
                {
                    AccessToken = tokenResponse.AccessToken!,
                    RefreshToken = tokenResponse.RefreshToken,
                    ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(tokenResponse.ExpiresIn)
                };
            }

            // Prefers the "error" field from the raw JSON body and falls back to the library's
            // Error property when it cannot be read.
            var oauthError = GetOAuthErrorCode(tokenResponse) ?? tokenResponse.Error;
            if (oauthError == "authorization_pending")
            {
                continue; // in attesa dell'utente
            }
            // Each slow_down adds 5 seconds to the interval for the rest of the loop: 5 seconds
            // becomes 10, then 15.
            if (oauthError == "slow_down")
            {
                interval += TimeSpan.FromSeconds(5); // richiesto dal server: rallenta il polling
                continue;
            }

            // Any other code, such as a denied or expired grant, ends the loop with an exception.
            var detail = tokenResponse.ErrorDescription ?? tokenResponse.Raw;
            throw new InvalidOperationException($"Login fallito: {oauthError}{(string.IsNullOrEmpty(detail) ? "" : $" ({detail})")}");
        }
    }
	
    /// <summary>
    /// Returns the "error" string from the raw body, or null when the body is empty, is not valid
    /// JSON, or has no "error" property.
    /// </summary>
    private static string? GetOAuthErrorCode(TokenResponse response)
    {
        if (string.IsNullOrEmpty(response.Raw))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(response.Raw);
            return doc.RootElement.TryGetProperty("error", out var el) ? el.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// Token di accesso/refresh ottenuti dal provider OIDC,
/// con la relativa scadenza.
/// </summary>
internal sealed class CachedToken
{
    public string AccessToken { get; set; } = null!;
    public string? RefreshToken { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}

/// <summary>
/// Cache del token di sessione su disco, cifrata con DPAPI (legata all'utente di Windows).
/// </summary>
internal sealed class TokenCache
{
	/// <summary>
	/// The file is auth.dat in an OfficeTheGathering folder under the user's local application
	/// data, and that base folder is created if it is missing.
	/// </summary>
	private static readonly string FilePath = Path.Combine(
	Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
	"OfficeTheGathering", "auth.dat");

    /// <summary>
    /// Returns null when the file is missing or when reading, decrypting or deserializing fails for
    /// any reason, so an unreadable cache only leads to a new login.
    /// </summary>
    public static CachedToken? Load()
    {
        if (!File.Exists(FilePath))
        {
            return null;
        }
        try
        {
            var encrypted = File.ReadAllBytes(FilePath);
            // CurrentUser scope means only the same Windows user account can decrypt the file.
            var data = System.Security.Cryptography.ProtectedData.Unprotect(
                encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<CachedToken>(data);
        }
        catch
        {
            return null; // cache corrotta o illeggibile: si ricomincia
        }
    }

    /// <summary>
    /// Recreates the folder if needed, serializes the token to UTF-8 JSON, encrypts it for the
    /// current user, and overwrites the whole file.
    /// </summary>
    public static void Save(CachedToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var data = JsonSerializer.SerializeToUtf8Bytes(token);
        var encrypted = System.Security.Cryptography.ProtectedData.Protect(
            data, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, encrypted);
    }

    /// <summary>
    /// The existence check lets Logout run when no cache was ever written.
    /// </summary>
    public static void Clear()
    {
        if (File.Exists(FilePath))
        {
            File.Delete(FilePath);
        }
    }
}
