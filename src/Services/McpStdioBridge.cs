/*
 * Runs a line-framed JSON-RPC 2.0 server on stdin/stdout for an agent's MCP client. It exposes one
 * tool, ask_user, which forwards the question over a local named pipe to the running VoxLocal app
 * and returns the transcribed answer as text. RunAsync reads lines and hands each to DispatchAsync
 * without awaiting it, so ping or a cancellation can be served while a dictation is pending.
 * DispatchAsync registers each tools/call in Inflight under its raw id, so a later
 * notifications/cancelled can find and trigger it. Every reply goes through WriteMessageAsync
 * behind StdoutGate, and diagnostics go only to stderr.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace VoxLocal.Services;

/// <summary>
/// Pont serveur MCP non interactif, invoqué par un agent terminal
/// (`VoxLocal.exe --mcp-stdio`). Parle JSON-RPC 2.0 sur stdin/stdout.
///
/// <para>Isolement : tout l'appel à VoxLocal—connexion (2 s), requête et attente
/// de la réponse (3 min)—est borné.</para>
/// </summary>
public static class McpStdioBridge
{
    /// <summary>
    /// Shared by stdin reading, stdout writing and the pipe exchange. It emits no BOM, so nothing
    /// can precede the first JSON object on stdout or on a pipe line.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    // Sérialise TOUTES les écritures sur stdout : les requêtes sont traitées hors de la
    // boucle de lecture et ask_user finit APRÈS les autres. Sans ce verrou,
    // sa réponse pourrait s'entrelacer avec une autre.
    private static readonly SemaphoreSlim StdoutGate = new(1, 1);

    // Requêtes en cours, indexées par l'id JSON-RPC. C'est ce qui permet
    // d'honorer `notifications/cancelled`.
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> Inflight = new();
    /// <summary>
    /// Echoed by initialize only when the client sends no protocolVersion string, or an empty one.
    /// </summary>
    private const string DefaultProtocolVersion = "2025-11-25";
    private const int PipeConnectTimeoutMs = 2000;
    // Délai de dictée transmis à VoxLocal (timeoutMs de la requête dictate) : c'est
    // le serveur qui déclenche ce délai et répond « timeout ».
    private const int DictateTimeoutMs = 120000;

    // Budget de bout en bout d'un ask_user (réponse comprise). Au-dessus de
    // DictateTimeoutMs exprès : le serveur déclare le premier un délai de dictée
    // dépassé, le client ne tranche qu'en dernier recours.
    private const int PipeOperationTimeoutMs = DictateTimeoutMs + 60000;

    /// <summary>
    /// Returned as the tool description by tools/list. It is the text the agent reads when deciding
    /// to call ask_user.
    /// </summary>
    private const string AskUserDescription =
        "Pose une question à l'utilisateur et attend sa réponse ORALE (dictée au micro). " +
        "À utiliser pour TOUTE question, choix ou demande de précision : l'utilisateur n'écrit pas au clavier " +
        "et ne lit pas forcément le terminal. Le texte renvoyé est sa réponse transcrite. " +
        "Formule une question courte, une seule idée à la fois.";

    /// <summary>
    /// Returns the process exit code. It is 1 when the standard streams cannot be opened, and
    /// otherwise 0 once stdin reaches end of file or a read fails.
    /// </summary>
    public static async Task<int> RunAsync()
    {
        LogErr("Pont MCP (--mcp-stdio) démarré.");

        Stream stdout;
        Stream input;
        try
        {
            input = Console.OpenStandardInput();
            stdout = Console.OpenStandardOutput();
        }
        catch (Exception ex)
        {
            LogErr("Ouverture de stdin/stdout impossible : " + Logger.SafeDetail(ex));
            return 1;
        }

        // BOM detection is on for input. The TrimStart on each line below also strips a U+FEFF
        // left at the start of a line.
        using var reader = new StreamReader(input, Utf8, detectEncodingFromByteOrderMarks: true);

        // Les requêtes tournent HORS de la boucle de lecture : une dictée en cours
        // ne bloque ni ping ni tools/list. On purge les tâches achevées pour ne pas
        // accumuler la liste sur une longue session.
        var pending = new List<Task>();

        while (true)
        {
            string? line;
            try
            {
                line = await reader.ReadLineAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogErr("Lecture de stdin échouée : " + Logger.SafeDetail(ex));
                break;
            }

            if (line is null)
                break; // EOF : l'agent a fermé son client MCP

            line = line.TrimStart('\uFEFF');
            // Blank lines between messages are skipped and get no reply.
            if (line.Trim().Length == 0)
                continue;

            // On n'attend PAS la requête pour lire la suivante. Conséquence : un
            // `notifications/cancelled` peut arriver PENDANT un ask_user, et c'est
            // précisément ce qu'il faut servir.
            pending.Add(DispatchAsync(stdout, line));
            // Pruning after each add keeps the list close to the number of still-running requests.
            // For example, three finished pings and one pending ask_user leave one entry.
            pending.RemoveAll(x => x.IsCompleted);
        }

        // stdin fermé : on annule les requêtes en vol puis on leur laisse un répit
        // pour répondre — plafonné, pour ne jamais suspendre la sortie indéfiniment.
        foreach (var cts in Inflight.Values)
        {
            // A request finishing at the same moment may already have disposed its source, and
            // Cancel then throws ObjectDisposedException, so every error here is swallowed.
            try { cts.Cancel(); } catch { }
        }
        // After 5 seconds WaitAsync throws TimeoutException, which is caught. Any tasks still
        // unfinished are abandoned when the method returns.
        try { await Task.WhenAll(pending).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch { }

        LogErr("Pont MCP terminé (EOF sur stdin).");
        return 0;
    }

    /// <summary>
    /// Handles one message. Parsing only fills local variables, so the JsonDocument is disposed
    /// before any await. The id is cloned so it stays valid after that disposal.
    /// </summary>
    private static async Task DispatchAsync(Stream stdout, string line)
    {
        string method = string.Empty;
        JsonElement? id = null;
        string? idKey = null;
        string? protocolVersion = null;
        string? toolName = null;
        string? question = null;
        string? cancelledId = null;
        bool parseFailed = false;

        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;

            method = root.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() ?? string.Empty : string.Empty;
            // A null id is treated like no id, so the message counts as a notification and gets no
            // error reply. idKey is the raw JSON text, so a numeric 7 and a string "7" are
            // distinct keys.
            if (root.TryGetProperty("id", out var idProp) && idProp.ValueKind != JsonValueKind.Null)
            {
                id = idProp.Clone();
                idKey = idProp.GetRawText();
            }

            if (root.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object)
            {
                if (method == "initialize" && p.TryGetProperty("protocolVersion", out var pv) && pv.ValueKind == JsonValueKind.String)
                    protocolVersion = pv.GetString();

                if (method == "tools/call")
                {
                    if (p.TryGetProperty("name", out var tn) && tn.ValueKind == JsonValueKind.String)
                        toolName = tn.GetString();

                    if (p.TryGetProperty("arguments", out var args)
                        && args.ValueKind == JsonValueKind.Object
                        && args.TryGetProperty("question", out var qn)
                        && qn.ValueKind == JsonValueKind.String)
                        question = qn.GetString();
                }

                // The raw text of requestId must equal the raw id stored for tools/call. For
                // example, requestId 7 finds the entry only if the original id was also written as
                // the number 7, not as the string "7".
                if (method == "notifications/cancelled"
                    && p.TryGetProperty("requestId", out var cid)
                    && cid.ValueKind != JsonValueKind.Null)
                    cancelledId = cid.GetRawText();
            }
        }
        // Valid JSON that is not an object (a batch array, a bare number) makes TryGetProperty
        // throw InvalidOperationException; it is answered like a parse failure.
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            parseFailed = true;
        }

        if (parseFailed)
        {
            // The request id is unknown after a failed parse, so the error goes out with a null id
            // and code -32700.
            await WriteMessageAsync(stdout, ErrorEnvelope(null, -32700, "Parse error")).ConfigureAwait(false);
            return;
        }

        // A message without a string method reaches this switch with an empty method and falls to
        // default.
        switch (method)
        {
            case "initialize":
                await WriteMessageAsync(stdout, HandleInitialize(id, protocolVersion)).ConfigureAwait(false);
                break;

            case "notifications/initialized":
                break;

            case "notifications/cancelled":
                // L'id annulé n'est PAS le nôtre : c'est celui que l'agent avait posé.
                if (cancelledId is not null && Inflight.TryGetValue(cancelledId, out var cancelledCts))
                {
                    LogErr($"Annulation reçue pour la requête {cancelledId}.");
                    try { cancelledCts.Cancel(); } catch { }
                }
                break;

            case "ping":
                // ping is answered with an empty result object.
                await WriteMessageAsync(stdout, ResultEnvelope(id, new JsonObject())).ConfigureAwait(false);
                break;

            case "tools/list":
                await WriteMessageAsync(stdout, HandleToolsList(id)).ConfigureAwait(false);
                break;

            case "tools/call":
                // The source is registered before the call starts, so a cancellation arriving
                // during dictation can find it. A tools/call without an id cannot be cancelled by
                // notification. A duplicate id replaces the earlier entry, and the first request
                // to finish removes whichever entry holds that key.
                var cts = new CancellationTokenSource();
                if (idKey is not null) Inflight[idKey] = cts;
                try
                {
                    var response = await HandleToolsCallAsync(id, toolName, question, cts.Token).ConfigureAwait(false);
                    await WriteMessageAsync(stdout, response).ConfigureAwait(false);
                }
                finally
                {
                    if (idKey is not null) Inflight.TryRemove(idKey, out _);
                    // Disposed only after removal from Inflight, so a later
                    // notifications/cancelled for this id no longer finds it.
                    cts.Dispose();
                }
                break;

            default:
                // Unknown methods get a -32601 error only when they carry an id.
                if (id is not null)
                    await WriteMessageAsync(stdout, ErrorEnvelope(id, -32601, "Method not found: " + method)).ConfigureAwait(false);
                // notification : aucune réponse
                break;
        }
    }

    private static string HandleInitialize(JsonElement? id, string? clientProtocolVersion)
    {
        // The client's version is echoed back unchanged.
        var version = string.IsNullOrEmpty(clientProtocolVersion) ? DefaultProtocolVersion : clientProtocolVersion!;
        var result = new JsonObject
        {
            ["protocolVersion"] = version,
            ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
            ["serverInfo"] = new JsonObject { ["name"] = "voxlocal", ["version"] = "1.0.0" }
        };
        return ResultEnvelope(id, result);
    }

    private static string HandleToolsList(JsonElement? id)
    {
        // Advertises exactly one tool. Its schema makes question a required string, which is the
        // argument DispatchAsync extracts from tools/call.
        var tool = new JsonObject
        {
            ["name"] = "ask_user",
            ["description"] = AskUserDescription,
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["question"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "La question, formulée pour être comprise à l'oral : courte, une seule idée."
                    }
                },
                ["required"] = new JsonArray { "question" }
            }
        };

        var result = new JsonObject { ["tools"] = new JsonArray { tool } };
        return ResultEnvelope(id, result);
    }

    /// <summary>
    /// ask_user(question) — relaie la question à l'application en cours sur le pipe
    /// nommé. Tout l'appel est plafonné (connexion + requête + attente).
    ///
    /// Trois refus distincts :
    /// - pipe absent       → VoxLocal n'est pas lancé ;
    /// - <c>busy</c>       → une dictée VoxLocal est déjà en cours ;
    /// - annulation MCP    → l'agent a renoncé.
    /// </summary>
    private static async Task<string> HandleToolsCallAsync(JsonElement? id, string? toolName, string? question, CancellationToken ct)
    {
        // Each outcome in this method, including an unknown tool or a missing question, is a
        // normal JSON-RPC result with isError set rather than a JSON-RPC error. That way the agent
        // receives readable text.
        if (!string.Equals(toolName, "ask_user", StringComparison.Ordinal))
            return ResultEnvelope(id, ToolTextResult($"Outil inconnu : « {toolName} ».", isError: true));

        if (string.IsNullOrWhiteSpace(question))
            return ResultEnvelope(id, ToolTextResult("Aucune question fournie à ask_user.", isError: true));

        // Borne dure du budget MCP.
        using var opCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires either on agent cancellation or after 180000 ms (120000 +
        // 60000). The catch below tells the two cases apart through ct.
        opCts.CancelAfter(PipeOperationTimeoutMs);
        var opCt = opCts.Token;

        try
        {
            using var client = new NamedPipeClientStream(
                ".", McpPipeServer.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

            try
            {
                // Waits at most 2000 ms for the pipe. A connect timeout throws TimeoutException,
                // not OperationCanceledException, so it reaches the generic catch and reports that
                // VoxLocal is not running.
                await client.ConnectAsync(PipeConnectTimeoutMs, opCt).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw; // annulé ou délai dépassé : traité en dessous
            }
            catch (Exception)
            {
                // Pas de préfixe « [vox] » : ce texte arrive tel quel chez l'agent terminal.
                return ResultEnvelope(id, ToolTextResult("VoxLocal n'est pas lancé. Pose ta question en texte à la place.", isError: true));
            }

            var req = new JsonObject
            {
                ["op"] = "dictate",
                ["reason"] = question,
                ["timeoutMs"] = DictateTimeoutMs
            };

            // The request is one JSON object ended by a newline. The reply is read as a single
            // line, so both sides use newline framing.
            byte[] reqBytes = Utf8.GetBytes(req.ToJsonString() + "\n");
            await client.WriteAsync(reqBytes, opCt).ConfigureAwait(false);
            await client.FlushAsync(opCt).ConfigureAwait(false);

            using var reader = new StreamReader(client, Utf8, detectEncodingFromByteOrderMarks: false);
            // Only the first reply line is read. If the pipe closes first, ReadLineAsync yields
            // null and the empty-response result is returned.
            string? respLine = await reader.ReadLineAsync(opCt).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(respLine))
                return ResultEnvelope(id, ToolTextResult("VoxLocal : réponse vide.", isError: true));

            return MapPipeResponse(id, respLine);
        }
        catch (OperationCanceledException)
        {
            // ct is the agent's own token. If it is set, the cancellation came from
            // notifications/cancelled or from shutdown; otherwise opCts reached its deadline.
            if (ct.IsCancellationRequested)
                return ResultEnvelope(id, ToolTextResult("Question annulée par l'agent.", isError: true));

            // Un timeout PUR est une réponse, pas un échec de communication : l'agent
            // doit pouvoir dire « VoxLocal ne répond pas ».
            return ResultEnvelope(id, ToolTextResult("VoxLocal ne répond pas (délai dépassé).", isError: true));
        }
        catch (Exception ex)
        {
            LogErr("tools/call : erreur de communication avec le pipe — " + Logger.SafeDetail(ex));
            return ResultEnvelope(id, ToolTextResult("VoxLocal : erreur de communication.", isError: true));
        }
    }

    /// <summary>
    /// Projette la réponse du pipe sur le résultat d'outil MCP. Point unique : une
    /// dictée réussie vide reste un état absent (jamais de faux « réussite »).
    /// </summary>
    private static string MapPipeResponse(JsonElement? id, string respLine)
    {
        try
        {
            using var doc = JsonDocument.Parse(respLine);
            var root = doc.RootElement;
            // A missing ok gives a default element of kind Undefined. That value, like any value
            // other than JSON true, takes the failure path.
            var okEl = root.TryGetProperty("ok", out var ok) ? ok : default;

            if (okEl.ValueKind == JsonValueKind.True)
            {
                var text = root.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String
                    ? t.GetString()
                    : string.Empty;

                // Whitespace-only text counts as empty. For example, {"ok":true,"text":"  "}
                // yields an error result instead of a blank answer.
                return string.IsNullOrWhiteSpace(text)
                    ? ResultEnvelope(id, ToolTextResult("(réponse vide — rien n'a été dit)", isError: true))
                    : ResultEnvelope(id, ToolTextResult(text!, isError: false));
            }

            // A missing or non-string reason becomes "failed". That value falls to the last arm,
            // which shows the server's error string when there is one.
            var reason = root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : "failed";
            var msg = reason switch
            {
                "busy"         => "L'utilisateur est déjà en train de dicter. Réessaie dans un instant.",
                "cancelled"    => "L'utilisateur a annulé (Échap) — aucune réponse.",
                "timeout"      => "Pas de réponse (délai de dictée dépassé).",
                "bad_request"  => "Requête interne invalide.",
                _              => "VoxLocal : " + (root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : "échec inconnu")
            };

            return ResultEnvelope(id, ToolTextResult(msg, isError: true));
        }
        catch (JsonException)
        {
            return ResultEnvelope(id, ToolTextResult("VoxLocal : réponse illisible.", isError: true));
        }
    }

    // --- Enveloppes JSON-RPC ---

    private static JsonObject ToolTextResult(string text, bool isError)
    {
        var result = new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text })
        };
        // On success isError is left out rather than set to false.
        if (isError)
            result["isError"] = true;
        return result;
    }

    private static string ResultEnvelope(JsonElement? id, JsonNode result)
        => Envelope(id, o => o["result"] = result);

    private static string ErrorEnvelope(JsonElement? id, int code, string message)
        => Envelope(id, o => o["error"] = new JsonObject { ["code"] = code, ["message"] = message });

    private static string Envelope(JsonElement? id, Action<JsonObject> fill)
    {
        var obj = new JsonObject { ["jsonrpc"] = "2.0" };
        // The id is re-parsed from its raw text, so it is echoed with its original type, string or
        // number. Without an id it is written as JSON null.
        obj["id"] = id.HasValue ? JsonNode.Parse(id.Value.GetRawText()) : null;
        fill(obj);
        return obj.ToJsonString();
    }

    // --- Transport stdio : JSON-RPC framé en lignes ---

    private static async Task WriteMessageAsync(Stream stdout, string json)
    {
        // Encoding happens before the gate, so the lock covers only the write. The newline frames
        // the message, and the flush delivers it to the client at once.
        var bytes = Utf8.GetBytes(json);
        await StdoutGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await stdout.WriteAsync(bytes).ConfigureAwait(false);
            stdout.WriteByte((byte)'\n');
            await stdout.FlushAsync().ConfigureAwait(false);
        }
        finally
        {
            StdoutGate.Release();
        }
    }

    /// <summary>
    /// Diagnostics go to stderr because any non-JSON text on stdout would break the protocol
    /// stream.
    /// </summary>
    private static void LogErr(string message)
    {
        try
        {
            Console.Error.WriteLine("[voxlocal-mcp] " + message);
        }
        catch
        {
            // stderr injoignable : rien à faire — jamais de crash pour un log.
        }
    }
}
