/*
 * The app's end of McpStdioBridge's named pipe. Each connection carries one request line
 * {"op":"dictate","reason":…,"timeoutMs":…} and gets one reply line: {"ok":true,"text":…} or
 * {"ok":false,"reason":"busy|cancelled|timeout|bad_request|failed","error":…}. The dictation goes
 * through DictationBroker, so only one runs at a time and the user's own session is never cut.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using VoxLocal.Core;

namespace VoxLocal.Services;

/// <summary>Serveur du pipe local relayant les questions d'un agent.</summary>
public sealed class McpPipeServer : IDisposable
{
    /// <summary>
    /// The name clients must open to reach this server; renaming it here alone leaves them unable
    /// to connect.
    /// </summary>
    public const string PipeName = "VoxLocal.Mcp";
    /// <summary>
    /// No byte order mark is emitted, so each reply line starts directly with its JSON.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    private readonly DictationBroker _broker;
    private readonly Logger _log;
    /// <summary>
    /// Its token reaches the accept loop and every connection being served, so one Cancel in
    /// Dispose stops them all.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public McpPipeServer(DictationBroker broker, Logger log)
    {
        _broker = broker;
        _log = log;
    }

    /// <summary>
    /// The ??= makes a second Start reuse the running loop instead of starting another.
    /// </summary>
    public void Start() => _loop ??= Task.Run(() => AcceptLoopAsync(_stop.Token));

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A fresh instance on each turn, allowed up to the system maximum, so a new client can
            // connect while earlier ones are still being served.
            var server = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An instance that never got a connection is disposed here; when the stop token
                // caused the failure the loop ends quietly, otherwise it logs and waits again.
                await server.DisposeAsync().ConfigureAwait(false);
                if (ct.IsCancellationRequested) return;
                _log.Warn("Pipe MCP : attente de connexion en échec — " + Logger.SafeDetail(ex));
                continue;
            }
            // Not awaited, so the loop returns to waiting while this client is served.
            _ = ServeAsync(server, ct);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        // The connection disposes the pipe when ServeAsync ends, whichever path it takes.
        await using var connection = pipe;
        try
        {
            // leaveOpen keeps the pipe usable for the reply after the reader is disposed.
            using var reader = new StreamReader(pipe, Utf8, false, 1024, leaveOpen: true);
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            // The client writes nothing after its line: a read that ends means it closed the pipe,
            // which cancels the dictation it asked for.
            using var gone = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // This one-byte read finishes when the client closes or the pipe breaks, and cancels
            // the dictation; the catch covers a token source already disposed once ServeAsync has
            // returned.
            _ = pipe.ReadAsync(new byte[1], gone.Token).AsTask().ContinueWith(
                _ => { try { gone.Cancel(); } catch (ObjectDisposedException) { } }, TaskScheduler.Default);
            var reply = await AnswerAsync(line, gone.Token).ConfigureAwait(false);
            var bytes = Utf8.GetBytes(reply.ToJsonString() + "\n");
            await pipe.WriteAsync(bytes, ct).ConfigureAwait(false);
            await pipe.FlushAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            _log.Info("Pipe MCP : client parti avant la réponse.");
        }
    }

    private async Task<JsonObject> AnswerAsync(string? line, CancellationToken ct)
    {
        string? reason = null;
        int timeoutMs = 0;
        try
        {
            // Any line that is not a JSON object with op "dictate" leaves reason null and ends as
            // bad_request.
            if (line is not null && JsonNode.Parse(line) is JsonObject req && (string?)req["op"] == "dictate")
            {
                reason = (string?)req["reason"];
                // A timeoutMs that is not an int makes GetValue throw; the catch below keeps
                // timeoutMs at 0, so the request ends as bad_request.
                timeoutMs = req["timeoutMs"]?.GetValue<int>() ?? 0;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { }
        // For example, reason "x" with timeoutMs 0 is refused here without reaching the broker.
        if (string.IsNullOrWhiteSpace(reason) || timeoutMs <= 0)
            return new JsonObject { ["ok"] = false, ["reason"] = "bad_request" };

        // A dictation for an agent does not enrich the history.
        var outcome = await _broker.DictateAsync(reason, TimeSpan.FromMilliseconds(timeoutMs), ct,
            addToHistory: false).ConfigureAwait(false);
        // Any kind not named here becomes "failed" and carries the broker's error text.
        return outcome.Kind switch
        {
            DictationOutcomeKind.Ok => new JsonObject { ["ok"] = true, ["text"] = outcome.Text },
            DictationOutcomeKind.Busy => new JsonObject { ["ok"] = false, ["reason"] = "busy" },
            DictationOutcomeKind.Cancelled => new JsonObject { ["ok"] = false, ["reason"] = "cancelled" },
            DictationOutcomeKind.TimedOut => new JsonObject { ["ok"] = false, ["reason"] = "timeout" },
            _ => new JsonObject { ["ok"] = false, ["reason"] = "failed", ["error"] = outcome.Error },
        };
    }

    public void Dispose()
    {
        // Stops accepting and cancels every pending dictation through the shared token.
        _stop.Cancel();
        // Waits at most two seconds for the accept loop only; connections still being served are
        // not awaited, and a faulted loop is ignored.
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }
}
