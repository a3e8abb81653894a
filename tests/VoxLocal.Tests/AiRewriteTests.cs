/*
 * Exercises AiRewriteService through two providers aimed at a LoopbackServer: the
 * OpenAI-compatible one through its custom BaseUrl, and the Anthropic one through the
 * ANTHROPIC_BASE_URL variable. Each canned reply carries the provider's normal message envelope,
 * and its text is itself the JSON object {"text": ...}, which the service unwraps into
 * result.Text. The tests check what was sent (path, model, prompt, schema, API key). They also
 * check how HTTP errors and a slow server map to AiRewriteStatus, and the power self test's
 * requests and report.
 */
using System.Text.Json;
using VoxLocal.Models;
using VoxLocal.Services;
using Xunit;

namespace VoxLocal.Tests;

public class AiRewriteTests
{
    /// <summary>
    /// Shared setup: AI enabled, with settings and the credential file both stored under the
    /// temporary folder.
    /// </summary>
    private static (SettingsService Settings, CredentialStore Credentials, Logger Log) Setup(TempDir dir)
    {
        var log = new Logger(dir.File("logs"));
        var settings = new SettingsService(log, dir.Path);
        settings.Current.Ai.Enabled = true;
        return (settings, new CredentialStore(log, dir.File("credentials")), log);
    }

    /// <summary>
    /// BaseUrl is the server URL plus v1, so the chat call lands on /v1/chat/completions. Settings
    /// come back through out so a test can change them after construction; the timeout test depends
    /// on the value being read per call.
    /// </summary>
    private static AiRewriteService Compat(TempDir dir, LoopbackServer server, out SettingsService settings)
    {
        var (s, credentials, log) = Setup(dir);
        s.Current.Ai.Provider = "openai-compat";
        s.Current.Ai.Compat.Preset = "custom";
        s.Current.Ai.Compat.BaseUrl = server.Url + "v1";
        s.Current.Ai.Compat.Model = "local-model";
        settings = s;
        return new AiRewriteService(log, s, credentials, new IAiProvider[] { new OpenAiCompatProvider(log, s, credentials) });
    }

    /// <summary>
    /// Builds an OpenAI chat completion with one stop choice. For "Bonjour, le monde." the
    /// assistant content is the string {"text":"Bonjour, le monde."}.
    /// </summary>
    private static string ChatReply(string text) => JsonSerializer.Serialize(new
    {
        choices = new[] { new { message = new { role = "assistant", content = JsonSerializer.Serialize(new { text }) }, finish_reason = "stop" } },
    });

    [Fact]
    public async Task ARewriteGoesThroughTheCompatServiceAndReturnsItsText()
    {
        using var dir = new TempDir();
        using var server = new LoopbackServer((ctx, _) => LoopbackServer.Reply(ctx, 200, ChatReply("Bonjour, le monde.")));
        var service = Compat(dir, server, out _);

        var result = await service.RewriteAsync("bonjour le monde", "ajoute la ponctuation", CancellationToken.None);

        Assert.Equal(AiRewriteStatus.Ok, result.Status);
        Assert.Equal("Bonjour, le monde.", result.Text);
        // Exactly one request is expected. The path, the model and the last message are checked,
        // and that message must carry both the text and the instruction.
        var (path, body, _) = Assert.Single(server.Requests);
        Assert.Equal("/v1/chat/completions", path);
        var sent = JsonDocument.Parse(body).RootElement;
        Assert.Equal("local-model", sent.GetProperty("model").GetString());
        var user = sent.GetProperty("messages").EnumerateArray().Last().GetProperty("content").GetString();
        Assert.Contains("bonjour le monde", user);
        Assert.Contains("ajoute la ponctuation", user);
    }

    /// <summary>
    /// 401 maps to NoKey, 429 to RateLimited and 503 to the generic Failed, each with no text.
    /// </summary>
    [Theory]
    [InlineData(401, AiRewriteStatus.NoKey)]
    [InlineData(429, AiRewriteStatus.RateLimited)]
    [InlineData(503, AiRewriteStatus.Failed)]
    public async Task AnErrorStatusGivesTheStatusItMapsTo(int code, AiRewriteStatus expected)
    {
        using var dir = new TempDir();
        using var server = new LoopbackServer((ctx, _) => LoopbackServer.Reply(ctx, code, "{\"error\":{\"message\":\"non\"}}"));
        var service = Compat(dir, server, out _);

        var result = await service.RewriteAsync("texte", "instruction", CancellationToken.None);

        Assert.Equal(expected, result.Status);
        Assert.Null(result.Text);
    }

    [Fact]
    public async Task AServiceThatDoesNotAnswerInTimeTimesOut()
    {
        using var dir = new TempDir();
        // The handler sleeps four seconds against a one-second timeout. Its late Reply may throw
        // once the client has gone, and LoopbackServer catches that.
        using var server = new LoopbackServer((ctx, _) => { Thread.Sleep(4000); LoopbackServer.Reply(ctx, 200, ChatReply("trop tard")); });
        var service = Compat(dir, server, out var settings);
        settings.Current.Ai.TimeoutSeconds = 1;

        var result = await service.RewriteAsync("texte", "instruction", CancellationToken.None);

        Assert.Equal(AiRewriteStatus.TimedOut, result.Status);
    }

    /// <summary>Runs <paramref name="test"/> with the Anthropic API at a loopback server
    /// (ANTHROPIC_BASE_URL) that answers every message with <paramref name="text"/>.</summary>
    private static void WithAnthropic(string text, Action<TempDir, LoopbackServer, AiRewriteService, SettingsService, CredentialStore> test)
    {
        using var dir = new TempDir();
        // Echoes the request's model into a Messages-API-shaped reply whose text block is the JSON
        // object holding the given text.
        using var server = new LoopbackServer((ctx, body) =>
        {
            var model = JsonDocument.Parse(body).RootElement.GetProperty("model").GetString();
            LoopbackServer.Reply(ctx, 200, JsonSerializer.Serialize(new
            {
                id = "msg_1", type = "message", role = "assistant", model,
                content = new[] { new { type = "text", text = JsonSerializer.Serialize(new { text }) } },
                stop_reason = "end_turn", stop_sequence = (string?)null,
                usage = new { input_tokens = 10, output_tokens = 5 },
            }));
        });
        var previous = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", server.Url.TrimEnd('/'));
        try
        {
            var (settings, credentials, log) = Setup(dir);
            // The key is saved under anthropic so that the x-api-key header on every request can
            // be checked.
            credentials.Save("anthropic", "sk-test");
            test(dir, server, new AiRewriteService(log, settings, credentials), settings, credentials);
        }
        finally { Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", previous); }
    }

    [Fact]
    public void AQuestionAsksTheAnthropicProviderForTheAnswerSchemaAndReturnsTheAnswer() =>
        WithAnthropic("Paris.", (_, server, service, _, _) =>
        {
            // Blocked on with GetResult because WithAnthropic takes a synchronous Action.
            var result = service.AskAsync("Quelle est la capitale de la France ?", null, CancellationToken.None).GetAwaiter().GetResult();

            Assert.Equal(AiRewriteStatus.Ok, result.Status);
            Assert.Equal("Paris.", result.Text);
            var sent = JsonDocument.Parse(Assert.Single(server.Requests).Body).RootElement;
            // A question must request structured output whose schema requires exactly one
            // property, text.
            var schema = sent.GetProperty("output_config").GetProperty("format").GetProperty("schema");
            Assert.Equal("text", Assert.Single(schema.GetProperty("required").EnumerateArray()).GetString());
        });

    /// <summary>The power self test drives the Anthropic provider through each level.</summary>
    [Fact]
    public void ThePowerSelfTestRunsEachLevelAgainstTheServiceAndWritesItsReport() =>
        WithAnthropic("Texte retouché.", (dir, server, service, settings, credentials) =>
        {
            var report = dir.File("puissance.md");

            // Run returns 0 against this server, which answers every request successfully, and
            // writes its Markdown report to the given path.
            Assert.Equal(0, PowerSelfTest.Run(service, settings, credentials, report));

            var models = server.Requests.Select(r => JsonDocument.Parse(r.Body).RootElement.GetProperty("model").GetString()).ToList();
            // Ten requests in all, and the model of each of the five power rungs appears among
            // them.
            Assert.Equal(10, models.Count);
            for (var level = 1; level <= 5; level++)
                Assert.Contains(AiPower.Rung(level).Model, models);
            Assert.All(server.Requests, r => Assert.Equal("sk-test", r.Headers["x-api-key"]));
            var text = File.ReadAllText(report);
            // The report holds table rows, such as the level 1 row and an Ok status cell.
            Assert.Contains("| 1 |", text);
            Assert.Contains("| Ok |", text);
            // After the run, the configured model equals SettingsBounds.DefaultModel.
            Assert.Equal(SettingsBounds.DefaultModel, settings.Current.Ai.Model);
        });
}
