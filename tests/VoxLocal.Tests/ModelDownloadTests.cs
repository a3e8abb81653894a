/*
 * Builds tar.bz2 model archives in memory and serves them from a LoopbackServer that honours Range
 * requests. ModelDownloader runs through a handler that sends every request to that server. The
 * tests cover the onboarding's download start and a full install that SpeechEngine.Validate
 * accepts. They also cover resuming after a cut connection and refusing corrupt or incomplete
 * archives.
 */
using System.Net;
using System.Text;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Tar;
using VoxLocal.Core;
using VoxLocal.Services;
using Xunit;

namespace VoxLocal.Tests;

/// <summary>ModelDownloader against a loopback server: its transport sends the release addresses
/// to this machine.</summary>
public class ModelDownloadTests
{
    private sealed class ToLoopback(string url) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only the last path segment, the file name, is kept and appended to the server URL,
            // so each file reaches the loopback server under its own name.
            request.RequestUri = new Uri(url + request.RequestUri!.Segments[^1]);
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>
    /// The complete archive holds the four model files under one top folder, and the incomplete one
    /// holds only the encoder. Each file is 20,000 x characters plus its name. Closing the tar and
    /// bzip2 streams before ToArray flushes the compressed data, and IsStreamOwner false keeps the
    /// MemoryStream open for that read.
    /// </summary>
    private static byte[] Archive(bool complete)
    {
        using var buffer = new MemoryStream();
        using (var bz = new BZip2OutputStream(buffer) { IsStreamOwner = false })
        using (var tar = new TarOutputStream(bz, Encoding.UTF8))
        {
            var files = complete ? new[] { "encoder.int8.onnx", "decoder.int8.onnx", "joiner.int8.onnx", "tokens.txt" } : new[] { "encoder.int8.onnx" };
            foreach (var name in files)
            {
                var data = Encoding.UTF8.GetBytes(new string('x', 20000) + name);
                var entry = TarEntry.CreateTarEntry("sherpa-onnx-nemo-parakeet-tdt-0.6b-v3-int8/" + name);
                entry.Size = data.Length;
                tar.PutNextEntry(entry);
                tar.Write(data, 0, data.Length);
                tar.CloseEntry();
            }
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// The VAD file gets a tiny fixed body. Every other request gets ETag "v1" and the archive from
    /// the Range start. For a 1000-byte archive and Range bytes=500-, the reply is 206 with
    /// Content-Range bytes 500-999/1000 and 500 bytes.
    /// </summary>
    private static LoopbackServer Serve(byte[] archive, int cutAtFirstTry = 0)
    {
        var tries = 0;
        return new LoopbackServer((ctx, _) =>
        {
            if (ctx.Request.Url!.AbsolutePath.EndsWith("silero_vad.onnx")) { LoopbackServer.Reply(ctx, 200, "vad", "application/octet-stream"); return; }
            ctx.Response.Headers["ETag"] = "\"v1\"";
            var range = ctx.Request.Headers["Range"];
            // Only the open-ended form bytes=N- is parsed: the prefix is cut and the trailing dash
            // trimmed.
            var from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
            ctx.Response.StatusCode = from > 0 ? 206 : 200;
            if (from > 0) ctx.Response.Headers["Content-Range"] = $"bytes {from}-{archive.Length - 1}/{archive.Length}";
            ctx.Response.ContentLength64 = archive.Length - from;
            // tries counts every archive request across downloads. On the first, only
            // cutAtFirstTry bytes are sent even though the declared length covers the whole
            // archive, and then the connection is aborted.
            if (tries++ == 0 && cutAtFirstTry > 0)
            {
                ctx.Response.OutputStream.Write(archive, 0, cutAtFirstTry);
                ctx.Response.OutputStream.Flush();
                ctx.Response.Abort();
                return;
            }
            ctx.Response.OutputStream.Write(archive, from, archive.Length - from);
            ctx.Response.Close();
        });
    }

    /// <summary>
    /// A fresh downloader for each install, writing to the temporary models folder, with an empty
    /// hash dictionary.
    /// </summary>
    private static ModelDownloader Downloader(TempDir dir, LoopbackServer server) =>
        new(new Logger(dir.File("logs")), new ToLoopback(server.Url), dir.File("models"), null,
            TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(10), hashes: new Dictionary<string, string>());

    private static Task<ModelInstallResult> Install(TempDir dir, LoopbackServer server) =>
        Downloader(dir, server).DownloadAndInstallAsync(new Progress<string>(), new Progress<double>(), CancellationToken.None);

    /// <summary>The onboarding's download screen starts its one attempt from its initial state.</summary>
    [Fact]
    public async Task TheOnboardingStartsTheDownloadFromItsInitialState()
    {
        using var dir = new TempDir();
        using var server = Serve(Archive(complete: true));
        // OnboardingDownload takes the install method as a delegate. Demarrer reports that it
        // started, and Tentative is awaited before Etat is read.
        using var download = new OnboardingDownload(new Logger(dir.File("logs")), Downloader(dir, server).DownloadAndInstallAsync);
        Assert.True(download.Demarrer());
        await download.Tentative!;
        Assert.Equal(TelechargementEtat.Reussi, download.Etat);
        Assert.NotEmpty(server.Requests);
    }

    [Fact]
    public async Task ADownloadInstallsASetTheEngineAccepts()
    {
        using var dir = new TempDir();
        using var server = Serve(Archive(complete: true));
        // The installed folder must pass the engine's own validation, not just report no issue.
        var result = await Install(dir, server);
        Assert.Equal(ModelInstallIssue.None, result.Issue);
        Assert.True(SpeechEngine.Validate(dir.File("models")).IsValid);
    }

    [Fact]
    public async Task AnInterruptedDownloadResumesWhereItStopped()
    {
        using var dir = new TempDir();
        var archive = Archive(complete: true);
        using var server = Serve(archive, cutAtFirstTry: archive.Length / 2);
        // The first attempt is cut halfway and reports a network issue, with nothing valid
        // installed.
        Assert.Equal(ModelInstallIssue.Network, (await Install(dir, server)).Issue);
        Assert.False(SpeechEngine.Validate(dir.File("models")).IsValid);

        Assert.Equal(ModelInstallIssue.None, (await Install(dir, server)).Issue);
        // The second attempt must send exactly one ranged request, starting from the cut point.
        // Any other count compares the expected header against null and fails.
        Assert.Equal("bytes=" + archive.Length / 2 + "-", server.Requests.Count(r => r.Headers["Range"] is not null) == 1
            ? server.Requests.Single(r => r.Headers["Range"] is not null).Headers["Range"] : null);
        Assert.True(SpeechEngine.Validate(dir.File("models")).IsValid);
    }

    [Fact]
    public async Task ACorruptOrIncompleteArchiveIsReportedAndNothingIsActivated()
    {
        using var dir = new TempDir();
        // Plain text is not an archive, and an archive holding only the encoder is incomplete.
        // Neither leaves a valid model in the shared folder.
        using (var corrupt = Serve(Encoding.UTF8.GetBytes("ceci n'est pas une archive")))
            Assert.Equal(ModelInstallIssue.InvalidArchive, (await Install(dir, corrupt)).Issue);
        using (var partial = Serve(Archive(complete: false)))
            Assert.Equal(ModelInstallIssue.Incomplete, (await Install(dir, partial)).Issue);
        Assert.False(SpeechEngine.Validate(dir.File("models")).IsValid);
    }
}
