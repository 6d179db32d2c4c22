/*
 * This NLog target forwards log events to Application Insights through a TelemetryClient tagged
 * with the application name and the machine name. For each event, the configured context
 * properties are rendered into a string map, the NLog level is mapped to an Insights severity, and
 * the event is sent as a trace, plus an exception record when it carries one.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using NLog.Targets;

namespace Cloud.Dralenex.Shared.Shared.Helpers;

[Target("AzureInsights")]
public sealed class AzureInsightsLogger : AsyncTaskTarget
{
    private readonly TelemetryClient? _telemetryClient;

    public AzureInsightsLogger(string connectionString, string applicationName)
    {
        IncludeScopeProperties = true;
        var _insightsConfig = new TelemetryConfiguration { ConnectionString = connectionString };
        _telemetryClient = new TelemetryClient(_insightsConfig);
        _telemetryClient.Context.Cloud.RoleName = applicationName;
        _telemetryClient.Context.Cloud.RoleInstance = Environment.MachineName;
    }

    // Once NLog's queue is written, the client sends what it still holds, so the last seconds
    // before exit are not lost.
    protected override void FlushAsync(NLog.Common.AsyncContinuation asyncContinuation) =>
        base.FlushAsync(error => { _telemetryClient?.Flush(); asyncContinuation(error); });

    protected override async Task WriteAsyncTask(NLog.LogEventInfo logEvent, CancellationToken cancellationToken)
    {
        if (_telemetryClient is null) return;

        var properties = new Dictionary<string, string>();
        foreach (var p in ContextProperties.Where(o => !string.IsNullOrEmpty(o?.Name)))
        {
            var value = p.Layout != null ? this.RenderLogEvent(p.Layout, logEvent) : string.Empty;
            properties[p.Name] = value;
        }

        properties["LoggerName"] = logEvent.LoggerName;

        // NLog ordinals run from Trace 0 to Fatal 5, so Trace, Debug and Info all become
        // Information, and Fatal (5) becomes Critical.
        var level = logEvent.Level.Ordinal switch
        {
            3 => SeverityLevel.Warning,
            4 => SeverityLevel.Error,
            5 => SeverityLevel.Critical,
            _ => SeverityLevel.Information
        };

        // An Info event that carries an exception is raised to Error, while a Critical one stays
        // Critical.
        if (logEvent.Exception is not null && level < SeverityLevel.Error)
            level = SeverityLevel.Error;

        await Task.Run(() =>
        {
            if (logEvent.Exception is not null)
            {
                // When there is an exception, the trace text is the exception's message, not the
                // formatted log message.
                _telemetryClient.TrackTrace(logEvent.Exception.Message, level, properties);
                _telemetryClient.TrackException(logEvent.Exception, properties);
            }
            else
            {
                _telemetryClient.TrackTrace(logEvent.FormattedMessage, level, properties);
            }

        }, cancellationToken);
    }
}
