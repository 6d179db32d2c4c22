/*
 * Checks a remote JSON manifest for a version newer than the one a derived class passes in. A
 * subclass calls GetAvailableUpdateAsync, which fetches the manifest through FetchManifestAsync,
 * parses its Version as a decimal and compares it with the stored current version. Expected fetch
 * failures are logged as warnings and turned into a null result, so callers treat them as no
 * update: 404, timeouts, gateway errors, an unreachable host or an empty body. Other HTTP status
 * codes and JSON errors propagate.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using Cloud.Dralenex.Shared.Models;

namespace Cloud.Dralenex.Shared.Services;

public abstract class ManifestUpdateCheckerBase
{
    private readonly string _updaterManifestUri;
    private readonly decimal _currentVersion;
    protected readonly NLog.Logger _log;

    /// <summary>
    /// The URI and the current version are set once here and stay fixed for the checker's lifetime.
    /// </summary>
    protected ManifestUpdateCheckerBase(string _updaterManifestUri, decimal _currentVersion)
    {
        this._updaterManifestUri = _updaterManifestUri;
        this._currentVersion = _currentVersion;
        _log = NLog.LogManager.GetCurrentClassLogger();
    }

    protected async Task<Manifest> FetchManifestAsync(CancellationToken cancellationToken = default)
    {
        // A new client is made for each call and disposed in the finally block on every exit path,
        // including the early returns.
        var client = new HttpClient();
        try
        {
            Manifest? _manifest = null;
            try
            {
                _manifest = await client.GetFromJsonAsync<Manifest>(_updaterManifestUri, cancellationToken);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                _log.Warn("Manifest at '" + _updaterManifestUri + "' returned 404. Skipping update check.");
                // These skip paths return null despite the non-nullable return type, and
                // GetAvailableUpdateAsync checks for that null.
                return null!;
            }
            catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout)
            {
                _log.Warn($"Manifest at '" + _updaterManifestUri + $"' temporarily unavailable ({(int)ex.StatusCode.Value} {ex.StatusCode}). Skipping update check.");
                return null!;
            }
            catch (HttpRequestException ex) when (ex.StatusCode is null)
            {
                _log.Warn("Manifest at '" + _updaterManifestUri + "' unreachable (DNS/connection failure). Skipping update check: " + ex.Message);
                return null!;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                _log.Warn("Manifest at '" + _updaterManifestUri + "' request timed out. Skipping update check.");
                return null!;
            }
            if (_manifest == null)
            {
                _log.Warn("Manifest at '" + _updaterManifestUri + "' returned no data. Skipping update check.");
                return null!;
            }

            return _manifest;
        }
        finally
        {
            client.Dispose();
        }
    }

    protected async Task<Manifest?> GetAvailableUpdateAsync(CancellationToken cancellationToken = default)
    {
        var _manifest = await FetchManifestAsync(cancellationToken);
        if (_manifest == null)
        {
            return null;
        }

        var _remoteVersion = _manifest.Version;
        // Throws if the manifest has no Version or it is not a decimal. Parsing uses the invariant
        // culture, so "1.5" reads the same on every locale.
        var _latestVersion = decimal.Parse(_remoteVersion!, CultureInfo.InvariantCulture);

        // Versions compare as decimals, not as dotted segments: a remote "1.10" is 1.1, which is
        // below a current 1.9, so no update is reported.
        if (_latestVersion <= _currentVersion)
        {
            _log.Info($"Remote version: '{_remoteVersion}', current version '{_currentVersion}'. We're up to date.");
            return null;
        }
        _log.Info($"Found update. Remote version: '{_remoteVersion}', current version '{_currentVersion}'.");

        return _manifest;
    }
}
