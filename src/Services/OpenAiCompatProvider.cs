/*
 * Sends dictated text to a chat-completions service and turns each reply or failure into an
 * AiRewriteResult status. The rewrite, ask and correct entry points, and the key test, first check
 * their inputs against the current settings. They then pass through PostAsync, which builds the
 * JSON body, sends it over one shared HttpClient, and maps the HTTP code, a cut-off reply, an
 * oversized read, a network error, a cancellation or a timeout to a status. Each system prompt
 * ends with a JSON schema, and TryReadStructured cuts the reply down to one JSON object before
 * reading it. The client is created lazily under a lock and reused until InvalidateClient disposes
 * it.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using VoxLocal.Models;
using VoxLocal.Resources;

namespace VoxLocal.Services;

/// <summary>
/// Prestataire d'un service exposant l'API <c>chat/completions</c> du standard OpenAI —
/// illustré d'abord par Mistral et OpenAI, valant aussi pour tout service compatible (Groq, Ollama,
/// LM Studio, un proxy d'entreprise…), avec la même adresse saisissable.
///
/// Le protocole se distingue nettement d'Anthropic : le point de terminaison est
/// <c>{base}/chat/completions</c>, l'authentification est <b>optionnelle</b> (bearer si une clé est
/// enregistrée — un service local n'en exige pas), le flux est <c>choices[0].message.content</c>, et
/// la température n'est <b>jamais</b> envoyée (défaut du fournisseur).
/// </summary>
public sealed class OpenAiCompatProvider : IAiProvider
{
    /// <summary>
    /// Also the key under which the credential store holds this service's API key, in IsAvailable
    /// and in each Load call below.
    /// </summary>
    public const string ProviderId = "openai-compat";
    public const string ProviderDisplayName = "Compatible OpenAI";
    /// <summary>Budget de sortie par défaut demandé au service.</summary>
    private const int MaxTokensParDefaut = 4096;
    /// <summary>
    /// Plafond de la réponse lue (4 Mio) : au-delà, la lecture est interrompue.
    /// </summary>
    internal const int MaxReponseOctets = 4 * 1024 * 1024;

    /// <summary>
    /// Settings are read through _settings.Current on every call, never cached, so an edit applies
    /// to the next request.
    /// </summary>
    private readonly Logger _log;
    private readonly SettingsService _settings;
    private readonly CredentialStore _credentials;
    /// <summary>
    /// When set, this handler replaces the production transport. The shared client is built with
    /// disposeHandler false, so disposing the client leaves this handler to its owner.
    /// </summary>
    private readonly HttpMessageHandler? _handler;
    // Réutilisé d'une requête à l'autre pour bénéficier du pool de connexions.
    private HttpClient? _client;
    /// <summary>
    /// Guards both lazy creation in Client and disposal in InvalidateClient, so two threads cannot
    /// each build a client or use one that is half torn down.
    /// </summary>
    private readonly object _clientGate = new();

    public OpenAiCompatProvider(Logger log, SettingsService settings, CredentialStore credentials,
        HttpMessageHandler? handler = null)
    {
        _log = log;
        _settings = settings;
        _credentials = credentials;
        _handler = handler;  // test uniquement
    }

    public string Id => ProviderId;
    public string DisplayName => ProviderDisplayName;
    // `SupportsPowerScale` suit le préréglage : le bouton « réflexion approfondie » alimente alors
    // `reasoning_effort`. `SupportsImages` dépend du préréglage ou de l'attestation.
    public AiProviderCapabilities Capabilities => new(
        SupportsPowerScale: AiPower.HasCompatScale(_settings.Current.Ai.Compat.Preset),
        GuaranteedStructuredOutput: false,
        KeyOptional: IsLoopbackBase(_settings.Current.Ai.Compat.BaseUrl),
        SupportsImages: SupportsImagesFor(_settings.Current.Ai.Compat),
        SupportsSpeech: SettingsBounds.CompatPresetSupportsSpeech(_settings.Current.Ai.Compat.Preset));

    /// <summary>
    /// Images acceptées si le préréglage les prend en charge, ou si l'utilisateur a déclaré que son
    /// service les accepte.
    /// </summary>
    internal static bool SupportsImagesFor(CompatProviderSettings compat)
        => SettingsBounds.CompatPresetSupportsImages(compat.Preset) || compat.ImagesAttested;

    /// <summary>
    /// Disponible si le service est activé, un modèle saisi — et soit une clé enregistrée, soit une
    /// adresse de boucle locale (un service local n'en exige pas). Jamais d'appel réseau.
    /// </summary>
    public bool IsAvailable => IsUsable(_settings.Current.Ai, _credentials.HasKey(ProviderId));

    /// <summary>Règle pure de <see cref="IsAvailable"/>, testable sans magasin.</summary>
    internal static bool IsUsable(AiSettings ai, bool hasKey)
        => ai.Enabled
           && !string.IsNullOrWhiteSpace(ai.Compat.Model)
           && (hasKey || IsLoopbackBase(ai.Compat.BaseUrl));

    /// <summary>
    /// Adresse de boucle locale : seul cas où ce prestataire fonctionne sans clé.
    /// </summary>
    internal static bool IsLoopbackBase(string? baseUrl)
        => !string.IsNullOrWhiteSpace(baseUrl)
           && Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri)
           && uri.IsLoopback;

    /// <summary>
    /// Le modèle qui fait la correction vocale — le modèle rapide du service s'il est
    /// renseigné, sinon le principal. Jamais un modèle fabriqué.
    /// </summary>
    internal static string ModelForCorrection(CompatProviderSettings compat)
        => string.IsNullOrWhiteSpace(compat.FastModel) ? compat.Model : compat.FastModel;

    /// <summary>
    /// L'ordre de réflexion réellement envoyé pour la retouche.
    /// </summary>
    internal static string? EffortFor(CompatProviderSettings compat)
        => AiPower.CompatEffortFor(compat.Preset, compat.Effort);

    /// <summary>
    /// L'ordre de la correction automatique : faible dès que le service a de quoi réfléchir,
    /// absent sinon.
    /// </summary>
    internal static string? CorrectionEffortFor(CompatProviderSettings compat)
        => AiPower.HasCompatScale(compat.Preset) ? "low" : null;

    /// <summary>
    /// Le budget de sortie : celui de l'ordre de réflexion, ou le plancher historique quand l'ordre
    /// est absent.
    /// </summary>
    internal static int BudgetFor(string? effort)
        => effort is null ? MaxTokensParDefaut : AiPower.MaxTokensFor(effort);

    // ────────────────────────── Demande ──────────────────────────

    /// <summary>
    /// L'état de la configuration du service, résolu depuis les réglages à <b>chaque</b> demande.
    /// </summary>
    internal readonly record struct CompatCall(
        string BaseUrl, string Preset, string Model, string? ApiKey, AiProviderCapabilities Capabilities);

    /// <summary>
    /// Pairs the live base address and preset with the caller's model and key. Capabilities is
    /// recomputed from settings at this moment, so the preset's completion-token naming and image
    /// support follow the settings as they stand at the call.
    /// </summary>
    private CompatCall Snapshot(string model, string? apiKey)
    {
        var compat = _settings.Current.Ai.Compat;
        return new CompatCall(compat.BaseUrl, compat.Preset, model, apiKey, Capabilities);
    }

    /// <summary>
    /// Transport de production, sans suivi des redirections.
    /// </summary>
    internal static HttpClientHandler CreateTransportHandler()
        // Pas de suivi automatique des redirections : l'en-tête d'authentification s'y copierait
        // d'une origine à l'autre — un service légitime n'en a pas besoin.
        => new() { AllowAutoRedirect = false };

    /// <summary>Libère le transport courant ; un nouveau sera créé à la demande suivante.</summary>
    public void InvalidateClient()
    {
        // Holding the same gate as Client means a request that starts after this point gets a
        // freshly built client.
        lock (_clientGate)
        {
            _client?.Dispose();
            // Nulling the field makes the next Client call rebuild the transport, for example
            // after settings that affect it have changed.
            _client = null;
        }
    }

    private HttpClient Client()
    {
        lock (_clientGate)
        {
            // Fast path: every request after the first reuses the same instance and its connection
            // pool.
            if (_client is not null) return _client;
            // Le délai porte sur la requête entière via le jeton résolu par appel :
            // plafonner `Timeout` aussi figerait le réglage à la création du client.
            var c = _handler is null
                ? new HttpClient(CreateTransportHandler(), disposeHandler: true)
                : new HttpClient(_handler, disposeHandler: false);
            // An infinite client timeout leaves the per-call CancelAfter in PostAsync as the only
            // deadline, so each request can use the timeout setting current at that moment.
            c.Timeout = Timeout.InfiniteTimeSpan;
            // Plafond de la lecture.
            c.MaxResponseContentBufferSize = MaxReponseOctets;
            // Published only after configuration, so no caller ever sees a client whose limits are
            // not yet set.
            _client = c;
            return c;
        }
    }

    /// <summary>
    /// Construit l'adresse du point de terminaison : l'adresse de base nettoyée de toute barre finale,
    /// à laquelle on ajoute l'acheminement du standard OpenAI.
    /// </summary>
    internal static string BuildEndpoint(string? baseUrl)
    {
        // Null, empty or blank input yields an empty endpoint. PostAsync rejects a blank base
        // before this is reached.
        if (string.IsNullOrWhiteSpace(baseUrl))
            return "";  // refus au <c>PostAsync</c>
        // Example: a base ending in "/v1//" with spaces around becomes ".../v1", then gets
        // "/chat/completions" appended, so one slash separates the two parts whatever the user
        // typed.
        var b = baseUrl.Trim().TrimEnd('/');
        // A base made only of slashes trims to length 0 and also yields an empty endpoint rather
        // than a bare "/chat/completions".
        return b.Length == 0 ? "" : b + "/chat/completions";
    }

    /// <summary>
    /// Construit le corps de la demande : un message <c>system</c>, puis un message <c>user</c> —
    /// texte seul, ou texte et image JPEG jointe en données base64.
    /// </summary>
    /// <param name="completionTokens">
    /// Nomme le plafond de sortie <c>max_completion_tokens</c> au lieu de <c>max_tokens</c> : familles
    /// O-/GPT-5 d'OpenAI. Paramètre, jamais détection par nom de modèle.
    /// </param>
    internal static string BuildChatBody(string model, string system, string user,
        int maxTokens, bool completionTokens = false, string? reasoningEffort = null, byte[]? imageJpeg = null)
    {
        // The writer emits UTF-8 into this buffer and escapes quotes and control characters in the
        // prompts and user text.
        using var stream = new System.IO.MemoryStream();
        // The inner using disposes, and so flushes, the writer before ToArray reads the buffer.
        // Reading inside this block could return a truncated document.
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteString("model", model);
            w.WriteStartArray("messages");
            w.WriteStartObject();
            w.WriteString("role", "system");
            w.WriteString("content", system);
            w.WriteEndObject();
            w.WriteStartObject();
            w.WriteString("role", "user");
            // An image switches user content from a plain string to an array of parts. A null or
            // zero-length array keeps the plain-string form.
            if (imageJpeg is { Length: > 0 })
            {
                // Texte et image dans un même tour.
                w.WriteStartArray("content");
                // The text part comes first, then the image part.
                w.WriteStartObject(); w.WriteString("type", "text"); w.WriteString("text", user); w.WriteEndObject();
                w.WriteStartObject(); w.WriteString("type", "image_url");
                w.WriteStartObject("image_url");
                // The JPEG bytes travel inline as a data URL, so the body grows by about four
                // thirds of the image size.
                w.WriteString("url", "data:image/jpeg;base64," + Convert.ToBase64String(imageJpeg));
                w.WriteEndObject(); w.WriteEndObject();
                w.WriteEndArray();
            }
            else
                w.WriteString("content", user);
            w.WriteEndObject();
            w.WriteEndArray();
            // The output cap is written under exactly one of the two names. Example:
            // completionTokens true with 4096 writes "max_completion_tokens": 4096 and no
            // "max_tokens".
            w.WriteNumber(completionTokens ? "max_completion_tokens" : "max_tokens", maxTokens);
            // A null effort omits the field entirely instead of sending null, for services that do
            // not know it.
            if (reasoningEffort is not null)
                w.WriteString("reasoning_effort", reasoningEffort);  // le niveau choisi
            // Pas de température (défaut du fournisseur).
            w.WriteEndObject();
        }
        // The result looks like {"model":…,"messages":[{system},{user}],"max_tokens":N} plus
        // optional reasoning_effort.
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Nomme le format attendu : <c>json_object</c> ne porte aucun schéma, le rappel est
    /// le seul endroit où <c>required</c> est lu.
    /// </summary>
    internal static string WithJsonInstruction(string systemPrompt, string schemaJson)
        => systemPrompt.TrimEnd() + "\n\n"
           + "FORMAT DE LA RÉPONSE — impératif : réponds UNIQUEMENT par un objet JSON\r\n"
           + "conforme à ce schéma, sans texte autour, sans préambule, sans commentaire et\r\n"
           + "sans bloc de code.\n\n"
           + schemaJson.Trim();

    /// <summary>
    /// Extrait le premier objet JSON complet et valide de la réponse, en tolérant une
    /// clôture de bloc de code autour.
    /// </summary>
    internal static bool ExtractJsonObject(string? raw, out string json)
    {
        // The out value stays empty on every false return.
        json = "";
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // Only the first fence is located. The slice runs from the line after it, which drops a
        // language tag such as "json", up to the last fence.
        var s = raw.Trim();
        // clôture de bloc tolérée — le prompt l'interdit.
        var fence = s.IndexOf("```", StringComparison.Ordinal);
        if (fence >= 0)
        {
            var firstNewline = s.IndexOf('\n', fence);
            var lastFence = s.LastIndexOf("```", StringComparison.Ordinal);
            // A single fence, or one with no newline after it, leaves the string untouched and the
            // brace scan below still runs.
            if (firstNewline > 0 && lastFence > firstNewline)
                s = s.Substring(firstNewline + 1, lastFence - (firstNewline + 1)).Trim();
        }

        // Text before the first opening brace is ignored, so a short preamble does not prevent
        // extraction.
        var start = s.IndexOf('{');
        if (start < 0) return false;
        // Depth counts braces outside strings only. Example: {"text":"a}"} reaches depth 0 only at
        // the final brace, because the brace inside quotes is skipped.
        var depth = 0;
        var inString = false;
        var escaped = false;
        for (var i = start; i < s.Length; i++)
        {
            var c = s[i];
            // A backslash inside a string escapes the next character, so \" does not end the
            // string and does not flip inString.
            if (escaped) { escaped = false; continue; }
            if (c == '\\' && inString) { escaped = true; continue; }
            if (c == '"') { inString = !inString; continue; }
            if (inString) continue;
            if (c == '{') depth++;
            else if (c == '}' && --depth == 0)
            {
                // The candidate spans from the first opening brace to its matching closing brace.
                // Any trailing text is dropped.
                var candidate = s.Substring(start, i + 1 - start);
                try
                {
                    using var _ = JsonDocument.Parse(candidate);
                }
                catch (JsonException)
                {
                    // Only the first balanced object is tried. If it does not parse, the method
                    // returns false rather than scanning for a later object.
                    return false;
                }

                json = candidate;
                return true;
            }
        }
        // Reached when the braces never balance, for example a reply cut off mid-object.
        return false;
    }

    /// <summary>
    /// <c>choices[0].message.content</c>, et <c>finish_reason</c> pour détecter la truncation
    /// (<c>length</c> chez OpenAI-compatible, ≠ Anthropic <c>max_tokens</c>).
    /// </summary>
    internal static bool TryReadChatOutput(string? json, out string text, out string finishReason)
    {
        // Both outs stay empty on every early false return, so callers can test finishReason even
        // when reading failed.
        text = "";
        finishReason = "";
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("choices", out var choices) ||
                choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0) return false;
            var c = choices[0];
            // finish_reason is read before content on purpose. A choice with null content but
            // finish_reason "length" returns false yet still reports "length", and PostAsync turns
            // that into an incomplete-reply status.
            if (c.TryGetProperty("finish_reason", out var fr) && fr.ValueKind == JsonValueKind.String)
                finishReason = fr.GetString() ?? "";
            // Content must be a plain string. Array-form content or a missing message makes the
            // read fail.
            if (!c.TryGetProperty("message", out var msg) || msg.ValueKind != JsonValueKind.Object ||
                !msg.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.String)
                return false;
            var t = content.GetString();
            // Blank content counts as failure, so an Ok result from PostAsync always carries
            // non-blank text.
            if (string.IsNullOrWhiteSpace(t)) return false;
            text = t;
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON yields false. Any finish reason already read stays in its out value.
            return false;
        }
    }

    /// <summary>
    /// Le même tableau d'erreurs que le prestataire OpenAI officiel, mais en parlant d'« IA » plutôt
    /// que d'« OpenAI » : le service peut être Mistral, Ollama ou un proxy.
    /// </summary>
    internal static (AiRewriteStatus Status, string Error) MapStatus(HttpStatusCode code) => (int)code switch
    {
        // 5xx : atteint, mais en panne → `Failed`, jamais `Offline`.
        >= 500 and <= 599 => (AiRewriteStatus.Failed, Loc.T("Ia_Compat_ServiceIndisponible")),
        >= 300 and <= 399 => (AiRewriteStatus.Failed, Loc.T("Ia_Compat_Redirection")),
        (int)System.Net.HttpStatusCode.Unauthorized
            => (AiRewriteStatus.NoKey, Loc.T("Ia_CleRefusee")),
        (int)System.Net.HttpStatusCode.Forbidden
            => (AiRewriteStatus.NoKey, Loc.T("Ia_CleSansAcces")),
        (int)System.Net.HttpStatusCode.TooManyRequests
            => (AiRewriteStatus.RateLimited, Loc.T("Ia_LimiteAppels")),
        // 404 : préréglage trompeur ou nom de modèle désuet.
        (int)System.Net.HttpStatusCode.NotFound
            => (AiRewriteStatus.Failed, Loc.T("Ia_Compat_ModeleIndisponible")),
        _ => (AiRewriteStatus.Failed, Loc.T("Ia_Compat_DemandeRefusee"))
    };

    /// <summary>
    /// Interprète le <c>finish_reason</c> : <c>length</c> signifie une sortie tronquée en plein texte,
    /// jamais une valeur corrigée — remplacerait le champ avec une phrase coupée.
    /// </summary>
    internal static (AiRewriteStatus Status, string Error)? MapFinishReason(string? finishReason)
        => string.Equals(finishReason, "length", StringComparison.OrdinalIgnoreCase)
            ? (AiRewriteStatus.Failed, Loc.T("Ia_Compat_ReponseIncomplete"))
            : null;

    // ────────────────────────── Appel ──────────────────────────

    public async Task<AiRewriteResult> RewriteAsync(string text, string instruction, CancellationToken ct)
    {
        // The guards run in order: disabled, then empty text, then missing instruction. Each
        // returns before any network call or log line.
        var ai = _settings.Current.Ai;
        if (!ai.Enabled)
            return new AiRewriteResult(AiRewriteStatus.Disabled, null, Loc.T("Ia_RetoucheDesactivee"), AiOutputKind.Rewrite, false);
        if (string.IsNullOrWhiteSpace(text))
            return new AiRewriteResult(AiRewriteStatus.Failed, null, Loc.T("Ia_RienARetoucher"), AiOutputKind.Rewrite, false);
        if (string.IsNullOrWhiteSpace(instruction))
            // Distinct du cas « rien à retoucher ».
            return new AiRewriteResult(AiRewriteStatus.Failed, null, Loc.T("Ia_AucuneInstruction"), AiOutputKind.Rewrite, false);

        var compat = ai.Compat;
        var model = compat.Model;
        // The same effort drives both the reasoning_effort field and the output budget. Example: a
        // null effort sends no field and asks for 4096 tokens.
        var effort = EffortFor(compat);
        var debut = DateTime.UtcNow;
        _log.Info($"Retouche IA démarrée (prestataire {ProviderId}, modèle {SettingsBounds.MaskModelForLog(model)}, " +
                  $"effort {effort ?? "omis"}, texte {text.Length} car., instruction {instruction.Length} car.).");
        // The key is loaded from the store at each call, so a key saved or removed takes effect
        // immediately. A fresh nonce per call delimits the user block.
        var result = await PostAsync("Retouche IA", Snapshot(model, _credentials.Load(ProviderId)),
            WithJsonInstruction(AiRewriteService.RewriteSystemPrompt, """
            {
              "type": "object",
              "properties": {
                "text": { "type": "string", "description": "Le texte final, et rien d'autre." },
                "kind": {
                  "type": "string",
                  "enum": ["retouche", "redaction"],
                  "description": "\"retouche\" si tu as transformé le texte fourni et qu'il est destiné à en prendre la place. \"redaction\" si tu as produit un texte NOUVEAU à partir de lui (réponse au message, résumé, brouillon, liste), qui ne doit pas le remplacer."
                }
              },
              "required": ["text", "kind"],
              "additionalProperties": false
            }
            """),
            AiRewriteService.BuildRewriteMessage(text, instruction, AiRewriteService.NewNonce()),
            BudgetFor(effort), ai.TimeoutSeconds, effort, null, ct).ConfigureAwait(false);
        // Transport and protocol failures from PostAsync are returned unchanged, with their own
        // status and message.
        if (result.Status != AiRewriteStatus.Ok) return result;

        // The service's text must contain a JSON object with text and kind. Kind tells a rewrite
        // meant to replace the input from a new draft that must not replace it.
        if (!TryReadStructured(result.Text ?? "", out var output, out var kind))
        {
            _log.Warn("Retouche IA : réponse illisible (aucun objet JSON conforme).");
            return new AiRewriteResult(AiRewriteStatus.Failed, null, Loc.T("Ia_ReponseInattendue"), AiOutputKind.Rewrite, false);
        }

        _log.Info($"Retouche IA terminée en {(DateTime.UtcNow - debut).TotalSeconds:F1} s — {output.Length} car., " +
                  $"nature {(kind == AiOutputKind.Draft ? "rédaction" : "retouche")}.");
        // Reaching this line requires an Ok transport result and a readable structured object.
        return AiRewriteResult.Ok(output, kind);
    }

    public async Task<AiRewriteResult> AskAsync(string question, byte[]? imageJpeg, CancellationToken ct)
    {
        var ai = _settings.Current.Ai;
        if (!ai.Enabled)
            return new AiRewriteResult(AiRewriteStatus.Disabled, null, Loc.T("Ia_RetoucheDesactivee"), AiOutputKind.Rewrite, false);
        // An image without a question is still refused here, before any request.
        if (string.IsNullOrWhiteSpace(question))
            return new AiRewriteResult(AiRewriteStatus.Failed, null, Loc.T("Ia_AucuneQuestion"), AiOutputKind.Rewrite, false);

        var compat = ai.Compat;
        var model = compat.Model;
        var effort = EffortFor(compat);
        var debut = DateTime.UtcNow;
        _log.Info($"Question IA démarrée (prestataire {ProviderId}, modèle {SettingsBounds.MaskModelForLog(model)}, " +
                  $"effort {effort ?? "omis"}, question {question.Length} car.).");
        // The system prompt is chosen from the image argument, and the image is passed through to
        // PostAsync, which may retry once without it.
        var result = await PostAsync("Question IA", Snapshot(model, _credentials.Load(ProviderId)),
            WithJsonInstruction(AiRewriteService.AskSystemPromptFor(imageJpeg), """
            {
              "type": "object",
              "properties": { "text": { "type": "string", "description": "La réponse, et rien d'autre." } },
              "required": ["text"],
              "additionalProperties": false
            }
            """),
            question, BudgetFor(effort), ai.TimeoutSeconds, effort, imageJpeg, ct).ConfigureAwait(false);
        if (result.Status != AiRewriteStatus.Ok) return result;
        // Only the text field is taken. Any kind in the reply is discarded, because an answer is
        // always treated as a draft.
        if (!TryReadStructured(result.Text ?? "", out var output, out _))
        {
            _log.Warn("Question IA : réponse illisible (aucun objet JSON conforme).");
            return new AiRewriteResult(AiRewriteStatus.Failed, null, Loc.T("Ia_ReponseInattendue"), AiOutputKind.Rewrite, false);
        }
        var draft = AiRewriteResult.Ok(output, AiOutputKind.Draft);
        // Propagé : le service n'a peut-être pas lu l'image jointe.
        _log.Info($"Question IA terminée en {(DateTime.UtcNow - debut).TotalSeconds:F1} s — " +
                  $"réponse {output.Length} car.");
        // TryReadStructured builds a new result, so the ImageOmitted flag set by PostAsync's retry
        // must be copied back or the caller could not warn that the image was dropped.
        return draft with { ImageOmitted = result.ImageOmitted };
    }

    public async Task<AiRewriteResult> CorrectAsync(string text, CancellationToken ct)
    {
        // La correction automatique exige les deux réglages (`Enabled` && `AutoCorrect`).
        var supporte = _settings.Current.Ai;
        // Both flags are required. Example: Enabled true with AutoCorrect false returns Disabled
        // without a request.
        if (!supporte.Enabled || !supporte.AutoCorrect)
            return new AiRewriteResult(AiRewriteStatus.Disabled, null, Loc.T("Ia_CorrectionDesactivee"), AiOutputKind.Rewrite, false);
        if (string.IsNullOrWhiteSpace(text))
            return new AiRewriteResult(AiRewriteStatus.Failed, null, Loc.T("Ia_RienACorriger"), AiOutputKind.Rewrite, false);

        var compat = supporte.Compat;
        // Le modèle rapide du service — jamais un modèle fabriqué si le service n'en fournit pas.
        var model = ModelForCorrection(compat);
        // The effort here is fixed at "low" when the preset has a reasoning scale, ignoring the
        // user's chosen effort.
        var effort = CorrectionEffortFor(compat);
        // Délai court — la correction ne doit pas figer la frappe.
        var delai = Math.Clamp(supporte.AutoCorrectTimeoutSeconds, 5, 30);
        // Vocabulary terms from the current settings go into the user message next to the
        // transcription.
        var termes = AiRewriteService.CollectVocabularyTerms(_settings.Current);
        var debut = DateTime.UtcNow;

        // La transcription et les termes sont des données — délimitation aléatoire du bloc
        // utilisateur, jamais de séparateur fixe.
        var result = await PostAsync("Correction IA", Snapshot(model, _credentials.Load(ProviderId)),
            WithJsonInstruction(AiRewriteService.CorrectorSystemPrompt, """
            {
              "type": "object",
              "properties": { "text": { "type": "string", "description": "Le texte corrigé, et rien d'autre." } },
              "required": ["text"],
              "additionalProperties": false
            }
            """),
            AiRewriteService.BuildCorrectorMessage(text, termes, AiRewriteService.NewNonce()),
            // Borne élevée : un texte long corrigé dans sa totalité, pas seulement un mot.
            MaxTokensParDefaut, delai, effort, null, ct).ConfigureAwait(false);
        if (result.Status != AiRewriteStatus.Ok) return result;

        // The kind output is read but not used, since a correction is always returned as a plain
        // Ok result.
        if (!TryReadStructured(result.Text ?? "", out var output, out var kind))
        {
            _log.Warn("Correction IA : réponse illisible (aucun objet JSON conforme).");
            return new AiRewriteResult(AiRewriteStatus.Failed, null, Loc.T("Ia_ReponseInattendue"), AiOutputKind.Rewrite, false);
        }

        // Le même filet que celui d'Anthropic : le texte source est connu exactement (`text`).
        if (!AiRewriteService.IsPlausibleCorrection(text, output))
        {
            _log.Warn($"Correction IA écartée : {text.Length} → {output.Length} caractères, " +
                      "ce n'est plus une correction.");
            return new AiRewriteResult(AiRewriteStatus.Failed, null, Loc.T("Ia_CorrectionEcartee"), AiOutputKind.Rewrite, false);
        }

        _log.Info($"Correction IA : {text.Length} → {output.Length} caractères en " +
                  $"{(DateTime.UtcNow - debut).TotalMilliseconds:F0} ms (Ok, modèle {SettingsBounds.MaskModelForLog(model)}, " +
                  $"{termes.Count} termes).");
        // Only output that passed the structured read and the plausibility check reaches the
        // caller.
        return AiRewriteResult.Ok(output);
    }

    /// <summary>
    /// Test isolé : clé du champ avant enregistrement, modèle saisi, service activé ou non.
    /// </summary>
    public async Task<AiRewriteResult> TestKeyAsync(string? apiKey, string? model, CancellationToken ct)
    {
        // Unlike the other entry points, this one checks neither the Enabled flag nor a stored
        // key. It uses the key and model passed in, so a blank model is refused inside PostAsync.
        var result = await PostAsync("Test du prestataire", Snapshot(model ?? "", apiKey),
            "Tu es un service de vérification.", "Réponds exactement : OK", 256,
            _settings.Current.Ai.TimeoutSeconds, CorrectionEffortFor(_settings.Current.Ai.Compat),
            null, ct).ConfigureAwait(false);
        // A fixed 256-token budget and a system prompt without a JSON schema keep the probe small.
        // Success only needs non-blank content from the service.
        if (result.Status == AiRewriteStatus.Ok)
            _log.Info($"Test du prestataire {ProviderId} réussi (modèle {SettingsBounds.MaskModelForLog(model)}).");
        return result;
    }

    /// <param name="reasoningEffort">
    /// Niveau de réflexion, omis s'il est absent.
    /// </param>
    /// <param name="dejaRepris">
    /// Une reprise ne se reprend pas : un refus avec image déclenche au plus un second essai, sans
    /// image.
    /// </param>
    private async Task<AiRewriteResult> PostAsync(string quoi, CompatCall appel,
        string system, string user, int maxTokens, int timeoutSeconds, string? reasoningEffort, byte[]? imageJpeg,
        CancellationToken ct, bool dejaRepris = false)
    {
        // Checks run before any network use: a blank base address, then the address guard, then a
        // blank model. Each failure is logged and returned with its own message.
        var model = appel.Model;
        if (string.IsNullOrWhiteSpace(appel.BaseUrl))
        {
            _log.Warn($"{quoi} : aucune adresse de service configurée.");
            return new AiRewriteResult(AiRewriteStatus.Failed, null, Loc.T("Ia_Compat_AdresseAbsente"), AiOutputKind.Rewrite, false);
        }
        // Le même garde qu'à l'enregistrement — une configuration éditée à la main ne le contourne pas.
        if (!SettingsBounds.IsSafeCompatBaseUrl(appel.BaseUrl))
        {
            _log.Warn($"{quoi} : adresse du service refusée — HTTPS exigé hors boucle locale.");
            return new AiRewriteResult(AiRewriteStatus.Failed, null, Loc.T("Ia_Compat_AdresseRefusee"), AiOutputKind.Rewrite, false);
        }

        // BuildEndpoint only runs once the base is known not to be blank, so the endpoint is never
        // empty from here on.
        var endpoint = BuildEndpoint(appel.BaseUrl);
        // Indispensable en saisie libre, contrairement aux services connus.
        if (string.IsNullOrWhiteSpace(model))
        {
            _log.Warn($"{quoi} : aucun modèle saisi.");
            return new AiRewriteResult(AiRewriteStatus.Failed, null, Loc.T("Ia_Compat_AucunModele"), AiOutputKind.Rewrite, false);
        }

        // CancelAfter (et non un CTS à délai fixe) : tout le budget (envoi + attente + lecture du corps).
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timer starts here and covers sending, waiting for headers and reading the whole
        // body. Caller cancellation still flows through the linked token.
        linked.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            // The completion-token naming comes from the preset captured in the snapshot, never
            // from the model name.
            using var http = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(
                    BuildChatBody(model, system, user, maxTokens,
                        SettingsBounds.CompatPresetUsesCompletionTokens(appel.Preset), reasoningEffort, imageJpeg),
                    Encoding.UTF8, "application/json")
            };
            // Bearer facultatif : un service local n'en exige pas.
            if (!string.IsNullOrWhiteSpace(appel.ApiKey))
                http.Headers.Authorization = new AuthenticationHeaderValue("Bearer", appel.ApiKey.Trim());
            // ResponseContentRead buffers the whole body inside SendAsync, so the 4 MiB buffer cap
            // and the timeout both apply before any parsing.
            using var resp = await Client().SendAsync(http, HttpCompletionOption.ResponseContentRead, linked.Token).ConfigureAwait(false);
            // Every non-2xx code is handled here. With the production transport, redirects are not
            // followed, so 3xx codes also arrive here and map to Failed.
            if (!resp.IsSuccessStatusCode)
            {
                // Jamais avant la réponse du service — aucun avertissement inutile.
                if (AiRewriteService.ShouldRetryWithoutImage((int)resp.StatusCode, imageJpeg is { Length: > 0 }, dejaRepris))
                {
                    _log.Warn($"{quoi} : refus du service (code 400) avec une image jointe " +
                              $"({imageJpeg!.Length / 1024} Ko) — une reprise, sans image.");
                    // The retry gets a fresh linked token with the full timeout again, because it
                    // is passed the caller's token rather than this call's linked token.
                    // dejaRepris true stops a second retry.
                    var sansImage = await PostAsync(quoi, appel, system, user, maxTokens, timeoutSeconds,
                        reasoningEffort, null, ct, dejaRepris: true).ConfigureAwait(false);
                    // Distingué d'un succès normal pour avertir.
                    return sansImage.Status == AiRewriteStatus.Ok ? sansImage with { ImageOmitted = true } : sansImage;
                }
                // Example: 503 gives Failed, 401 gives NoKey, 429 gives RateLimited, and 400 falls
                // to the default Failed.
                var (status, error) = MapStatus(resp.StatusCode);
                _log.Warn($"{quoi} : refus du service (code {(int)resp.StatusCode}).");
                return new AiRewriteResult(status, null, error, AiOutputKind.Rewrite, false);
            }

            // The body is already buffered, so this read only decodes it, and the linked token
            // still bounds it.
            var json = await resp.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false);
            var lu = TryReadChatOutput(json, out var output, out var finishReason);

            // Truncation is checked before readability. A reply cut off by the output cap is
            // refused even when its partial text parsed, so a half sentence never replaces user
            // text.
            if (MapFinishReason(finishReason) is { } tronque)
            {
                _log.Warn($"{quoi} : sortie tronquée (plafond {maxTokens}).");
                return new AiRewriteResult(tronque.Status, null, tronque.Error, AiOutputKind.Rewrite, false);
            }

            // Reached for an empty, non-JSON or choice-less body whose finish reason was not
            // "length".
            if (!lu)
            {
                _log.Warn($"{quoi} : réponse vide ou inattendue du service.");
                return new AiRewriteResult(AiRewriteStatus.Failed, null, Loc.T("Ia_ReponseInattendue"), AiOutputKind.Rewrite, false);
            }

            // The raw content is returned as is. Structured parsing is left to each entry point.
            return AiRewriteResult.Ok(output);
        }
        catch (HttpRequestException ex) when (IsResponseTooLarge(ex))
        {
            // MaxReponseOctets / (1024 * 1024) gives 4 for the log.
            _log.Warn($"{quoi} : réponse du service au-delà du plafond de {MaxReponseOctets / (1024 * 1024)} Mio.");
            return new AiRewriteResult(AiRewriteStatus.Failed, null, Loc.T("Ia_Compat_ReponseVolumineuse"),
                AiOutputKind.Rewrite, false);
        }
        catch (HttpRequestException ex)
        {
            // Any other request failure, such as DNS, refused connection or TLS, maps to Offline.
            // A reachable service that answers 5xx is handled above as Failed.
            _log.Warn($"{quoi} : service injoignable.", ex);
            return new AiRewriteResult(AiRewriteStatus.Offline, null, Loc.T("Ia_Compat_ServiceInjoignable"),
                AiOutputKind.Rewrite, false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _log.Info($"{quoi} annulée.");
            return new AiRewriteResult(AiRewriteStatus.Cancelled, null, null, AiOutputKind.Rewrite, false);
        }
        catch (OperationCanceledException)
        {
            // Otherwise the linked token fired through CancelAfter, so the per-call timeout ran
            // out.
            _log.Info($"{quoi} : délai de {timeoutSeconds} s dépassé.");
            return new AiRewriteResult(AiRewriteStatus.TimedOut, null, Loc.T("Ia_Compat_ServiceLent"), AiOutputKind.Rewrite, false);
        }
    }

    /// <summary>
    /// Remonte la chaîne d'exceptions : le dépassement du plafond de lecture peut être enveloppé.
    /// </summary>
    internal static bool IsResponseTooLarge(Exception ex)
    {
        // Walks the exception and each InnerException in turn. A null link ends the loop with
        // false.
        for (Exception? e = ex; e is not null; e = e.InnerException)
            if (e is HttpRequestException h && h.HttpRequestError == HttpRequestError.ConfigurationLimitExceeded)
                return true;  // plafond de lecture dépassé
        return false;
    }

    /// <summary>
    /// Extrait le texte et la nature de sortie d'une réponse structurée <c>{ "text": … }</c> ou <c>{ "text", "kind" }</c>.
    /// Délègue à <see cref="AiRewriteService.TryReadOutput"/> ; aucun repli si l'objet attendu est absent.
    /// </summary>
    private static bool TryReadStructured(string raw, out string text, out AiOutputKind kind)
    {
        // Defaults hold when extraction fails: empty text and the rewrite kind.
        text = "";
        kind = AiOutputKind.Rewrite;
        // Short-circuit: TryReadOutput runs only on an object that ExtractJsonObject has already
        // shown to parse. No fallback to the raw text exists.
        return ExtractJsonObject(raw, out var json)
               && AiRewriteService.TryReadOutput(json, out text, out kind);
    }
}
