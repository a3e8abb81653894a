using VoxLocal.Services;
using Xunit;

namespace VoxLocal.Tests;

/// <summary>Reading an answer aloud through the compatible service's speech endpoint. No audio
/// output opens here, so each answer ends once its body is read.</summary>
public class SpeechTests
{
    /// <summary>A second answer cancels the first one, which is still streaming; the first one's
    /// cleanup must leave the second to be read in full.</summary>
    [Fact]
    public async Task ASecondAnswerIsReadInFullWhileTheFirstEnds()
    {
        using var dir = new TempDir();
        var firstReading = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var server = new LoopbackServer((ctx, body) => _ = Task.Run(async () =>
        {
            ctx.Response.StatusCode = 200;
            ctx.Response.SendChunked = true;
            var output = ctx.Response.OutputStream;
            if (body.Contains("alpha"))
            {
                await output.WriteAsync(new byte[100]);
                await output.FlushAsync();
                firstReading.SetResult();
                await Task.Delay(5000);
            }
            else
            {
                await Task.Delay(300);
                await output.WriteAsync(new byte[1000]);
            }
            try { ctx.Response.Close(); } catch (Exception) { }
        }));
        var log = new Logger(dir.File("logs"));
        var settings = new SettingsService(log, dir.Path);
        var ai = settings.Current.Ai;
        (ai.Enabled, ai.Provider, ai.Compat.Preset, ai.Compat.BaseUrl, ai.Compat.SpeakAnswer) = (true, "openai-compat", "openai", server.Url + "v1", true);
        var credentials = new CredentialStore(log, dir.File("credentials"));
        credentials.Save("openai-compat", "sk-test");
        using var speech = new SpeechService(log, settings, credentials);

        var first = speech.SpeakAsync("alpha", CancellationToken.None);
        await firstReading.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var second = await speech.StreamAsync("beta", SpeechService.BuildSpeechEndpoint(ai.Compat.BaseUrl), "sk-test", CancellationToken.None);
        await first;

        Assert.Equal(1000, second);
        Assert.Equal("/v1/audio/speech", server.Requests[0].Path);
    }
}
