/*
 * Exercises the shared library the app depends on. It covers the NLog builder's file and
 * Application Insights sinks, the trace activity scope, the manifest update checker, the image
 * helper, localization, the string and password rules, and the collection and resource helpers.
 * HTTP parts run against in-process ASP.NET Core servers bound to port 0, so the operating system
 * picks a free port and web.Urls gives the real address after start. Tests that change
 * process-wide state, such as culture or the NLog configuration, restore it in finally blocks.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Cloud.Dralenex.Shared.Models;
using Cloud.Dralenex.Shared.Services;
using Cloud.Dralenex.Shared.Shared.Helpers;
using ImageMagick;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using NLog;
using NLog.Targets;
using Xunit;

namespace OfficeTheGathering.Tests;

public class SharedLibraryTests
{
    [Fact]
    public void NLogBuilderFileSinkWritesTheLine()
    {
        // A fresh Guid keeps lines written by earlier runs to the same file from matching.
        var line = "riga di prova " + Guid.NewGuid();
        new NLogBuilder().WithApplicationName("Tests").WithFile(LogLevel.Info).Build();
        LogManager.GetLogger("Tests").Info(line);
        LogManager.Flush();

        // ReadWrite sharing lets the file open while the logger still holds it.
        using var file = new FileStream(Path.Combine(AppContext.BaseDirectory, "logs", "app.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        Assert.Contains("INFO  Tests " + line, new StreamReader(file).ReadToEnd());
    }

    [Fact]
    public async Task NLogFlushSendsTheApplicationInsightsTraceAtOnce()
    {
        var received = new ConcurrentQueue<string>();
        var web = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        // The handler decompresses gzip bodies, so the trace text can be searched whether or not
        // the SDK compressed the batch.
        web.MapPost("/v2.1/track", async (HttpRequest request) =>
        {
            var body = request.Headers.ContentEncoding == "gzip" ? new GZipStream(request.Body, CompressionMode.Decompress) : request.Body;
            received.Enqueue(await new StreamReader(body).ReadToEndAsync());
            return Results.Ok();
        });
        await web.StartAsync();
        try
        {
            var id = Guid.NewGuid();
            // The connection string points ingestion at the local server.
            new NLogBuilder().WithApplicationName("Tests")
                .WithApplicationInsights($"InstrumentationKey=00000000-0000-0000-0000-000000000001;IngestionEndpoint={web.Urls.First()}/", LogLevel.Info).Build();
            LogManager.GetLogger("Tests").Info("Partita {0} creata", id);
            LogManager.Flush();

            // The SDK's flush returns once its batch is taken, so the send may land a moment later;
            // unflushed, the trace would wait for the next batch, 5 s on.
            Assert.True(SpinWait.SpinUntil(() => received.Any(o => o.Contains($"Partita {id} creata")), TimeSpan.FromSeconds(2)));
        }
        finally
        {
            // LogManager is static, so shutting it down stops the sink from sending to the
            // disposed server and leaves no configuration behind for later tests.
            LogManager.Shutdown();
            await web.DisposeAsync();
        }
    }

    [Fact]
    public void TraceActivityScopeWritesItsCheckpointsOnlyPastItsThreshold()
    {
        var memory = new MemoryTarget { Layout = "${message}" };
        // Every level from Trace up goes to the memory target, so anything the scope writes is
        // captured.
        LogManager.Setup().LoadConfiguration(config => config.ForLogger().FilterMinLevel(LogLevel.Trace).WriteTo(memory));

        // A 60-second threshold is never reached by this scope, so its checkpoint is never
        // written.
        using (var scope = new TraceActivityScope("veloce", LogLevel.Info, writeLogThresholdMs: 60_000))
            scope.AddCheckpoint("mai scritto");
        Assert.Empty(memory.Logs);

        // With a zero threshold and a 5 ms sleep, the elapsed time is past the threshold.
        using (var scope = new TraceActivityScope("lento", LogLevel.Info, writeLogThresholdMs: 0))
        {
            Thread.Sleep(5);
            scope.AddCheckpoint("a metà");
        }
        // The scope writes one entry that holds each checkpoint name in quotes, including a
        // closing Finished checkpoint.
        var written = Assert.Single(memory.Logs);
        Assert.Contains("\"a metà\"", written);
        Assert.Contains("\"Finished\"", written);
    }

    /// <summary>
    /// The subclass only exposes the base's protected check, so the test can call it.
    /// </summary>
    private sealed class UpdateChecker(string manifestUri, decimal currentVersion) : ManifestUpdateCheckerBase(manifestUri, currentVersion)
    {
        public Task<Manifest?> CheckAsync() => GetAvailableUpdateAsync();
    }

    [Fact]
    public async Task UpdateCheckFindsOnlyAHigherVersionAndSkipsAMissingOrUnreachableManifest()
    {
        var web = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        // The null options cast selects the Results.Json overload that uses the default serializer
        // settings.
        web.MapGet("/manifest.json", () => Results.Json(new Manifest { DisplayName = "Office The Gathering", Version = "1.5", PackageUri = "otg-1.5.zip" }, (System.Text.Json.JsonSerializerOptions?)null));
        await web.StartAsync();
        var address = web.Urls.First();
        var previousCulture = CultureInfo.CurrentCulture;
        // A comma-decimal culture: the manifest's "1.5" still reads as 1.5.
        CultureInfo.CurrentCulture = new CultureInfo("it-IT");
        try
        {
            // The checker returns the manifest only when its version is higher than the current
            // one: 1.2 gets the manifest, while 1.5 and 2 get null.
            var update = await new UpdateChecker(address + "/manifest.json", 1.2m).CheckAsync();
            Assert.Equal(("Office The Gathering", "1.5", "otg-1.5.zip"), (update!.DisplayName, update.Version, update.PackageUri));
            Assert.Null(await new UpdateChecker(address + "/manifest.json", 1.5m).CheckAsync());
            Assert.Null(await new UpdateChecker(address + "/manifest.json", 2m).CheckAsync());
            // A path the server does not map, and later a port with no listener, both give null
            // instead of an exception.
            Assert.Null(await new UpdateChecker(address + "/missing.json", 1m).CheckAsync());

            // Binding to port 0 and stopping at once yields a port with nothing listening on it,
            // so the connection is refused.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Assert.Null(await new UpdateChecker($"http://127.0.0.1:{port}/manifest.json", 1m).CheckAsync());
        }
        finally
        {
            CultureInfo.CurrentCulture = previousCulture;
            await web.DisposeAsync();
        }
    }

    [Fact]
    public void ImageHelperFitsTheImageInsideMaxSizeAsJpeg()
    {
        using var input = new MemoryStream();
        // The source is 400 by 200, so fitting it inside 100 keeps the 2:1 ratio and gives 100 by
        // 50.
        using (var image = new MagickImage(MagickColors.SteelBlue, 400, 200))
            image.Write(input, MagickFormat.Png);
        // The stream is rewound so the helper reads the PNG from its start.
        input.Position = 0;
        using var output = new MemoryStream();

        ImageHelper.ResizeAndSaveAsJpg(input, output, 100);

        using var resized = new MagickImage(output.ToArray());
        Assert.Equal((100u, 50u, MagickFormat.Jpeg), (resized.Width, resized.Height, resized.Format));

        // Over a larger file, each overload that takes a path leaves the JPEG alone in it.
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path + ".png", input.ToArray());
        foreach (var resize in new Action[] { () => ImageHelper.ResizeAndSaveAsJpg(path + ".png", path, 100),
            () => ImageHelper.ResizeAndSaveAsJpg(new MemoryStream(input.ToArray()), path, 100), () => ImageHelper.ResizeAndSaveAsJpg(input.ToArray(), path, 100) })
        {
            // Each run first fills the target with 100,000 zero bytes, more than the JPEG takes.
            // Byte-equality with the stream output then shows both that the file was truncated and
            // that every overload produces the same JPEG.
            File.WriteAllBytes(path, new byte[100_000]);
            resize();
            Assert.Equal(output.ToArray(), File.ReadAllBytes(path));
        }
    }

    [Fact]
    public void LocalizeRendersNestedKeysFallsBackToItalianAndGivesMissingKeysBack()
    {
        var files = new Dictionary<string, JsonNode>
        {
            ["it"] = JsonNode.Parse("""{ "menu": { "saluto": "Ciao {{nome}}" } }""")!,
            ["en"] = JsonNode.Parse("""{ "menu": { "saluto": "Hello {{nome}}" } }""")!,
        };
        var previousCulture = CultureInfo.CurrentUICulture;
        try
        {
            // en-GB has no file of its own and resolves to the en text. A missing key comes back
            // as the key itself.
            CultureInfo.CurrentUICulture = new CultureInfo("en-GB");
            Assert.Equal("Hello Ada", LocalizeHelper.Localize(files, "menu.saluto", new { nome = "Ada" }));
            Assert.Equal("menu.assente", LocalizeHelper.Localize(files, "menu.assente"));
            // With no de file, the Italian text is used.
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Assert.Equal("Ciao Ada", LocalizeHelper.Localize(files, "menu.saluto", new { nome = "Ada" }));
            // A dictionary holding only Italian shows that the fallback reads the dictionary
            // passed in.
            var others = new Dictionary<string, JsonNode> { ["it"] = JsonNode.Parse("""{ "menu": { "saluto": "Salve {{nome}}" } }""")! };
            Assert.Equal("Salve Ada", LocalizeHelper.Localize(others, "menu.saluto", new { nome = "Ada" }));
        }
        finally
        {
            CultureInfo.CurrentUICulture = previousCulture;
        }
    }

    [Fact]
    public void StringRulesHashDecodeAndCheckEmails()
    {
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", "abc".Hash());
        // The stream overload must give the same digest as the string overload for the same bytes.
        Assert.Equal("abc".Hash(), new MemoryStream("abc"u8.ToArray()).Hash());
        Assert.Equal("ciao", new StreamReader("data:text/plain;base64,Y2lhbw==".DataUriToStream()).ReadToEnd());
        Assert.True("giulia@example.com".IsValidEmail());
        // A display-name form, a bare word and a blank string are all rejected.
        Assert.False("Giulia <giulia@example.com>".IsValidEmail());
        Assert.False("giulia".IsValidEmail());
        Assert.False(" ".IsValidEmail());
    }

    [Fact]
    public void PasswordRulesRejectAWeakPasswordWithTheirMessagesAndAcceptAStrongOne()
    {
        Assert.False("abc".IsValidPassword(out var messages));
        // Messages come in a fixed order: length, digit, uppercase, entropy.
        Assert.Collection(messages,
            o => Assert.Contains("almeno 8 caratteri", o),
            o => Assert.Contains("cifra", o),
            o => Assert.Contains("maiuscola", o),
            o => Assert.Contains("entropia", o));

        // Every class is there, but eight characters of three classes are still too easy.
        Assert.False("Abcdefg1".IsValidPassword(out messages));
        Assert.Contains("entropia", Assert.Single(messages));

        Assert.True("Scrivania-Verde-42".IsValidPassword(out messages));
        Assert.Empty(messages);
    }

    [Fact]
    public void CollectionAndResourceHelpersKeepTheirContracts()
    {
        IList<int> ordered = [1, 3, 5];
        // The list is updated in place, and 4 lands between 3 and 5 by the given ordering.
        ordered.InsertElementAtPositionByOrder(4, list => list.OrderBy(o => o), (a, b) => a == b);
        Assert.Equal([1, 3, 4, 5], ordered);

        Assert.Equal("predefinito", new Dictionary<string, string>().GetValueByKeyOrDefault("chiave", "predefinito"));
        // A null dictionary returns the default instead of throwing.
        Assert.Equal("predefinito", ((IDictionary<string, string>)null!).GetValueByKeyOrDefault("chiave", "predefinito"));

        var file = Path.GetTempFileName();
        File.WriteAllText(file, "ciao");
        // Given a file path, the helper returns the Base64 of the file's bytes.
        Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("ciao")), ResourceHelper.ResourceAsBase64Async(file).Result);
        // A resource name the assembly does not embed raises KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => ResourceHelper.EmbeddedStringResource("Non.Esiste.txt", typeof(ResourceHelper).Assembly));
    }
}
