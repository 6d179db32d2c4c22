// The one short example of Cloud.Dralenex.Shared: each verb calls the library as its users do.
//   dotnet run --project examples/SharedExample -- <verb> ...
using System.Text;
using Cloud.Dralenex.Shared.Models;
using Cloud.Dralenex.Shared.Services;
using Cloud.Dralenex.Shared.Shared.Helpers;
using NLog;

// Runs one library feature chosen by the first argument, and each case also checks how many
// arguments there are. A wrong verb or argument count prints the usage line and returns 1, while a
// matched verb returns 0. Extra verbs are added as new cases above default.
switch (args.FirstOrDefault())
{
    case "log" when args.Length == 2:
        var builder = new NLogBuilder().WithApplicationName("SharedExample").WithConsole(LogLevel.Info).WithFile(LogLevel.Info);
        // The Application Insights and Sentry targets are added only when their environment
        // variables are set and not empty, so "log" works without either one.
        if (Environment.GetEnvironmentVariable("APPLICATIONINSIGHTS_CONNECTION_STRING") is { Length: > 0 } insights)
            builder.WithApplicationInsights(insights, LogLevel.Info);
        if (Environment.GetEnvironmentVariable("SENTRY_DSN") is { Length: > 0 } dsn)
            builder.WithSentry(dsn, LogLevel.Info);
        builder.Build();
        var logger = LogManager.GetLogger("SharedExample");
        using (var scope = new TraceActivityScope("log", LogLevel.Info, writeLogThresholdMs: 0))
        {
            logger.Info(args[1]);
            scope.AddCheckpoint("Messaggio scritto");
            logger.Error(new InvalidOperationException("Eccezione di esempio"), "Errore di esempio");
        }
        // Shutdown flushes the NLog targets before the file path is printed.
        LogManager.Shutdown();
        Console.WriteLine("Log scritto in " + Path.Combine(AppContext.BaseDirectory, "logs", "app.log"));
        break;

    case "update" when args.Length == 3:
        // The version is parsed with the invariant culture, so "1.5" reads as 1.5 on any locale,
        // and text that is not a number throws FormatException.
        var update = await new ExampleUpdateChecker(args[1], decimal.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture)).CheckAsync();
        Console.WriteLine(update is null
            ? "Nessun aggiornamento."
            : $"Aggiornamento disponibile: {update.DisplayName} {update.Version} {update.PackageUri}");
        break;

    case "resize" when args.Length == 4:
        // The library resolves relative paths against its base folder: a command line means the working folder.
        ImageHelper.ResizeAndSaveAsJpg(Path.GetFullPath(args[1]), Path.GetFullPath(args[2]), uint.Parse(args[3]));
        Console.WriteLine("Immagine salvata in " + Path.GetFullPath(args[2]));
        break;

    case "localize" when args.Length >= 2:
        // Each argument after the key is split at its first '=' only, so "a=b=c" gives "a" → "b=c"
        // and a bare "a" gives a null value. A repeated name throws, because ToDictionary rejects
        // duplicate keys.
        var data = args.Skip(2).Select(o => o.Split('=', 2)).ToDictionary(o => o[0], o => (object)o.ElementAtOrDefault(1)!);
        Console.WriteLine(LocalizeHelper.Localize(args[1], data));
        break;

    case "text" when args.Length == 2:
        var value = args[1];
        Console.WriteLine("Hash:          " + value.Hash());
        Console.WriteLine("Hash (stream): " + new MemoryStream(Encoding.UTF8.GetBytes(value)).Hash());
        Console.WriteLine("E-mail valida: " + value.IsValidEmail());
        Console.WriteLine("Password valida: " + value.IsValidPassword(out var failures));
        foreach (var failure in failures)
            Console.WriteLine("  - " + failure);
        Console.WriteLine("Ultimo segmento: " + value.LastSegment('/', '\\'));
        break;

    default:
        Console.WriteLine("Uso: log <messaggio> | update <manifestUri> <versione> | resize <input> <output> <lato> | localize <chiave> [nome=valore ...] | text <valore>");
        // Returning here skips the return 0 below the switch.
        return 1;
}
return 0;

/// <summary>The caller's own update checker: the base does the fetching and the comparing.</summary>
internal sealed class ExampleUpdateChecker(string manifestUri, decimal currentVersion) : ManifestUpdateCheckerBase(manifestUri, currentVersion)
{
    /// <summary>
    /// A null result means no update, and the "update" verb prints "Nessun aggiornamento." for it.
    /// </summary>
    public Task<Manifest?> CheckAsync() => GetAvailableUpdateAsync();
}
