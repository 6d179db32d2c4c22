/*
 * Builds a Sentry NLog target tagged with the application and machine name, using one minimum
 * level for both events and breadcrumbs. Only log entries that carry an exception become Sentry
 * events, and event properties are attached as tags.
 */
using NLog;
using NLog.Layouts;
using Sentry.NLog;

namespace Cloud.Dralenex.Shared.Shared.Helpers;
public static class SentryLogger
{
    public static SentryTarget Create(string dsn, string applicationName, LogLevel minLevel, bool initializeSdk = true)
    {
        var _nlogSentryOptions = new SentryNLogOptions
        {
            Dsn = dsn,
            ServerName = Environment.MachineName,
            InitializeSdk = initializeSdk,
            Debug = false,
            MinimumEventLevel = minLevel,
            MinimumBreadcrumbLevel = minLevel,
            EnableLogs = true,
            IgnoreEventsWithNoException = true
        };
        _nlogSentryOptions.AddTag("application", applicationName);
        
        return new(_nlogSentryOptions)
        {
            IncludeEventPropertiesAsTags = true
        };
    }
}
