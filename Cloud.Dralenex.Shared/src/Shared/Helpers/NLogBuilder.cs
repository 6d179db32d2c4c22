/*
 * Assembles an NLog configuration fluently: the With methods record which outputs to enable and at
 * what minimum level, and Build turns each enabled output into a target and installs the
 * configuration globally. Every output starts as Off, so only the configured ones are added. Each
 * target is wrapped in an async queue and gets a catch-all rule for its level. The application
 * name and the context properties given to Build are passed to the Application Insights and Sentry
 * targets.
 */
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace Cloud.Dralenex.Shared.Shared.Helpers;

public class NLogBuilder
{
    private readonly LoggingConfiguration _config = new();
    private LogLevel _consoleLevel = LogLevel.Off;
    private LogLevel _fileLevel = LogLevel.Off;
    private LogLevel _insightsLevel = LogLevel.Off;
    private LogLevel _sentryLevel = LogLevel.Off;
    /// <summary>
    /// This is passed into Sentry's options, and by default it lets the Sentry target initialize
    /// the SDK itself.
    /// </summary>
    private bool _sentryInitializeSdk = true;

    private string? _insightsConnectionString;
    private string? _sentryDsn;
    private Dictionary<string, string> _contextProperties = [];
    private string? _applicationName;

    public NLogBuilder WithApplicationName(string applicationName)
    {
        _applicationName = applicationName;
        return this;
    }

    public NLogBuilder WithConsole(LogLevel minLevel)
    {
        _consoleLevel = minLevel;
        return this;
    }

    public NLogBuilder WithFile(LogLevel minLevel)
    {
        _fileLevel = minLevel;
        return this;
    }

    public NLogBuilder WithApplicationInsights(string connectionString, LogLevel minLevel)
    {
        _insightsConnectionString = connectionString;
        _insightsLevel = minLevel;
        return this;
    }

    public NLogBuilder WithSentry(string dsn, LogLevel minLevel, bool initializeSdk = true)
    {
        _sentryDsn = dsn;
        _sentryLevel = minLevel;
        _sentryInitializeSdk = initializeSdk;
        return this;
    }

    public void Build(Dictionary<string, string>? contextProperties = null)
    {
        // A null argument keeps the properties already held, which start out empty.
        _contextProperties = contextProperties ?? _contextProperties;

        // Logging failures are not thrown into callers, while NLog's own diagnostics from Info
        // upward are written to the console.
        LogManager.ThrowExceptions = false;
        NLog.Common.InternalLogger.LogLevel = LogLevel.Info;
        NLog.Common.InternalLogger.LogToConsole = true;

        if (_consoleLevel != LogLevel.Off) AddConsoleTarget();
        if (_fileLevel != LogLevel.Off) AddFileTarget();
        if (_insightsLevel != LogLevel.Off) AddApplicationInsightsTarget();
        if (_sentryLevel != LogLevel.Off) AddSentryTarget();

        // Assigning Configuration replaces any earlier NLog setup, and ReconfigExistingLoggers
        // updates loggers that were created before this call.
        LogManager.Configuration = _config;
        LogManager.ReconfigExistingLoggers();
    }

    private void AddConsoleTarget()
    {
        var _target = new ConsoleTarget("console") 
        {
            Layout = "${date:format=HH\\:mm\\:ss\\.fff} ${logger} ${message}"
        };
        
        var _wrapper = WrapAsync(_target);
        _config.AddTarget(_wrapper);
        _config.LoggingRules.Add(new LoggingRule("*", _consoleLevel, _wrapper));
    }

    private void AddFileTarget()
    {
        // The log rolls over at 1 MiB (1048576 bytes) into numbered app.N.log files, keeping at
        // most ten archives.
        var _target = new FileTarget("file")
        {
            Layout = "${date:format=yyyy-MM-dd HH\\:mm\\:ss.fff} ${level:uppercase=true:padding=-5} ${logger} ${message}${exception:format=ToString}",
            FileName = "${basedir}/logs/app.log",
            ArchiveAboveSize = 1048576L,
            MaxArchiveFiles = 10,
            ArchiveFileName = "${basedir}/logs/app.{#}.log",
            KeepFileOpen = true,
            Encoding = System.Text.Encoding.UTF8
        };

        var _wrapper = WrapAsync(_target);
        _config.AddTarget(_wrapper);
        _config.LoggingRules.Add(new LoggingRule("*", _fileLevel, _wrapper));
    }

    private void AddApplicationInsightsTarget()
    {
        var _target = new AzureInsightsLogger(_insightsConnectionString!, _applicationName!) 
        { 
            Name = "applicationInsight",
          
        };

        // The target renders each property layout per event, and Scope reads the scope property
        // named "scope".
        _target.ContextProperties.Add(new("Scope", "${scopeproperty:scope}"));
        foreach (var _prop in _contextProperties)
            _target.ContextProperties.Add(new(_prop.Key, _prop.Value));

        var _wrapper = WrapAsync(_target);
        _config.AddTarget(_wrapper);
        _config.LoggingRules.Add(new LoggingRule("*", _insightsLevel, _wrapper));
    }

    private void AddSentryTarget()
    {
        // Unlike the Insights target, Sentry's minimum level is also set inside its own options,
        // in addition to the logging rule.
        var _target = SentryLogger.Create(_sentryDsn!, _applicationName!, _sentryLevel, _sentryInitializeSdk);
        _target.Name = "sentry";
        
        _target.ContextProperties.Add(new("Scope", "${scopeproperty:scope}"));
        foreach (var _prop in _contextProperties)
            _target.ContextProperties.Add(new(_prop.Key, _prop.Value));

        var _wrapper = WrapAsync(_target);
        _config.AddTarget(_wrapper);
        _config.LoggingRules.Add(new LoggingRule("*", _sentryLevel, _wrapper));
    }

    /// <summary>
    /// Each target buffers up to 5000 events; when the queue is full, events are discarded instead
    /// of blocking the caller.
    /// </summary>
    private static AsyncTargetWrapper WrapAsync(Target target) => new(target) 
    { 
        QueueLimit = 5000,
        OverflowAction = AsyncTargetWrapperOverflowAction.Discard
    };
}
