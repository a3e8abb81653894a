/*
 * Reads an assistant answer aloud. SpeakAsync checks the settings, the text length, the base
 * address and the key, then StreamAsync posts the text to the speech endpoint, copies the raw PCM
 * body into a bounded NAudio buffer, and opens the audio output once a short pre-roll is queued.
 * The current output device and the cancellation source of the current stream are replaced and
 * released under _playGate through LibererSousVerrou, so a new stream, Stop, Suspend and Dispose
 * each end whatever was playing. Suspend sets a flag that both SpeakAsync and Demarrer check, so a
 * request already in flight cannot start sound afterwards. Failures inside StreamAsync end in
 * silence and a log line rather than an exception.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using NAudio.Wave;
using VoxLocal.Models;

namespace VoxLocal.Services;

/// <summary>
/// Lecture vocale de la réponse de l'assistant.
///
/// Disponible uniquement sur le fournisseur <c>openai-compat</c>, avec un préréglage qui annonce
/// un service de synthèse, et activable séparément.
///
/// Le transport est celui du fournisseur texte : même modèle d'adresses, mêmes garde-fous.
/// Les flux ne sont jamais remontés dans les journaux.
///
/// Deux comportements sont des invariants et non des options :
/// lecture interrompue sur toute dictée, et jamais de lecture à l'aveugle.
/// </summary>
public sealed class SpeechService : IDisposable
{
    /// <summary>Modèle de synthèse demandé au service.</summary>
    internal const string Model = "gpt-4o-mini-tts";

    /// <summary>Une voix fixe : un choix de plus, c’est un réglage de plus à expliquer, et la voix ne change pas le sens.</summary>
    internal const string Voice = "alloy";

    /// <summary>
    /// PCM brut : pas d’en-tête, pas de décodeur à embarquer.
    /// Contrat documenté d’OpenAI : 24 kHz, 16 bits, mono.
    /// </summary>
    internal const string ResponseFormat = "pcm";

    /// <summary>
    /// Plafond dur du texte envoyé. Au-delà, la réponse n’est pas lue.
    /// </summary>
    internal const int MaxCharacters = 4000;

    /// <summary>Marge mise en tampon avant l’ouverture de la sortie audio.</summary>
    internal static readonly TimeSpan PreRoll = TimeSpan.FromMilliseconds(300);

    /// <summary>Profil de sortie : reconnaître ce flux à un format étranger sans relire son contenu.</summary>
    internal static WaveFormat PcmFormat => new(24_000, 16, 1);

    /// <summary>Capacité du tampon en amont.</summary>
    private static readonly TimeSpan BufferCapacity = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Settings are read through _settings.Current at each call, so a changed provider, address or
    /// timeout applies to the next answer without rebuilding the service.
    /// </summary>
    private readonly Logger _log;
    private readonly SettingsService _settings;
    private readonly CredentialStore _credentials;
    private readonly HttpMessageHandler? _handler;

    /// <summary>
    /// Guards the lazy creation of the single HttpClient against a concurrent Dispose.
    /// </summary>
    private readonly object _clientGate = new();
    private HttpClient? _client;
    /// <summary>
    /// Volatile because it is read without a lock in SpeakAsync and set by Dispose from another
    /// thread; Demarrer checks it again under _playGate.
    /// </summary>
    private volatile bool _disposed;

    // Synchronisation autour de _sortie et _lectureCts.
    private readonly object _playGate = new();
    private WaveOutEvent? _sortie;
    /// <summary>
    /// Source of the stream now playing; cancelling it ends the reads and waits of that StreamAsync
    /// call, which owns and disposes it, while the gate only cancels it.
    /// </summary>
    private CancellationTokenSource? _lectureCts;

    // Gestion de la superposition. Aucun état persistant — la superposition est un état d'exécution.
    private volatile bool _suspendu;

    /// <param name="handler">
    /// Transport pour les tests uniquement (un faux service de synthèse écrit en C#).
    /// Absent, le transport du fournisseur texte est utilisé.
    /// </param>
    public SpeechService(Logger log, SettingsService settings, CredentialStore credentials,
        HttpMessageHandler? handler = null)
    {
        _log = log;
        _settings = settings;
        _credentials = credentials;
        _handler = handler;
    }

    /// <summary>
    /// Condition entière, sans E/S, en cinq conjoints ; l'adresse connue dangereuse est
    /// vérifiée ensuite par <c>SpeakAsync</c>.
    /// </summary>
    internal static bool ShouldSpeak(AiSettings ai, bool hasKey) =>
        ai.Enabled
        && string.Equals(ai.Provider, "openai-compat", StringComparison.Ordinal)
        && SettingsBounds.CompatPresetSupportsSpeech(ai.Compat.Preset)
        && ai.Compat.SpeakAnswer
        && hasKey;

    /// <summary>
    /// Adresse du point de synthèse. Pure : reçoit l'adresse de base et y ajoute <c>/audio/speech</c>.
    /// Vide si la base est vide.
    /// </summary>
    internal static string BuildSpeechEndpoint(string baseUrl)
    {
        // A blank or whitespace-only base gives "", which SpeakAsync treats as no endpoint.
        if (string.IsNullOrWhiteSpace(baseUrl)) return "";
        // Example: a base ending in "/v1/" with spaces around it becomes ".../v1" and then
        // ".../v1/audio/speech"; a base of only slashes trims to empty and also yields "".
        var basePath = baseUrl.Trim().TrimEnd('/');
        return basePath.Length == 0 ? "" : basePath + "/audio/speech";
    }

    /// <summary>
    /// Corps de la demande. Pur, pour les tests de sérialisation.
    /// Le modèle, la voix et le format sont des constantes éditoriales ; le texte passe par l’écrivain JSON,
    /// jamais par interpolation.
    /// </summary>
    internal static string BuildSpeechBody(string text)
    {
        using var flux = new MemoryStream();
        // The writer sits in its own using block so it is flushed into the memory stream when
        // disposed, before ToArray reads the bytes.
        using (var ecrivain = new Utf8JsonWriter(flux))
        {
            ecrivain.WriteStartObject();
            ecrivain.WriteString("model", Model);
            ecrivain.WriteString("input", text);
            ecrivain.WriteString("voice", Voice);
            ecrivain.WriteString("response_format", ResponseFormat);
            ecrivain.WriteEndObject();
        }
        // The result is one JSON object with four string properties, model, input, voice and
        // response_format; quotes or control characters in the text are escaped by the writer.
        return Encoding.UTF8.GetString(flux.ToArray());
    }

    /// <summary>Requête HTTP. Le secret passe par AuthenticationHeaderValue, jamais par concaténation brute.</summary>
    internal static HttpRequestMessage BuildRequest(string text, string adresse, string cle)
    {
        var message = new HttpRequestMessage(HttpMethod.Post, adresse)
        {
            Content = new StringContent(BuildSpeechBody(text), Encoding.UTF8, "application/json"),
        };
        // Whitespace around the stored key is trimmed before it goes into the Bearer header.
        message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cle.Trim());
        return message;
    }

    /// <summary>
    /// Vrai si la lecture vocale est activée par les réglages et qu’une clé est enregistrée.
    /// </summary>
    public bool IsEnabled => ShouldSpeak(_settings.Current.Ai, _credentials.HasKey("openai-compat"));

    /// <summary>
    /// Lit la réponse. Termine en silence ; aucune exception ne remonte jamais.
    /// </summary>
    public async Task SpeakAsync(string text, CancellationToken ct)
    {
        // Cheapest checks come first: disposed, suspended by dictation, nothing to say, then the
        // settings and key test of IsEnabled.
        if (_disposed) return;
        if (_suspendu) return;
        if (string.IsNullOrWhiteSpace(text)) return;
        if (!IsEnabled) return;

        // Plus long = plus cher + lu à voix haute complète = fenêtre ouverte à une injection.
        if (text.Length > MaxCharacters)
        {
            // Only the length is logged, never the answer text. Example: a 4001-character answer
            // is skipped, while exactly 4000 is sent.
            _log.Info($"Réponse de {text.Length} caractères — trop longue pour être " +
                      $"lue (plafond {MaxCharacters}), lecture ignorée.");
            return;
        }

        // Read once, so the safety check and the endpoint below use the same value.
        var basePath = _settings.Current.Ai.Compat.BaseUrl;

        // Adresse non sûre : on ne prépare pas un canal d'exfiltration.
        if (!SettingsBounds.IsSafeCompatBaseUrl(basePath))
        {
            // On n'écrit pas l'adresse dans le journal non plus.
            if (!string.IsNullOrWhiteSpace(basePath))
                _log.Warn("Adresse du service refusée — lecture ignorée.");
            // An empty address is refused without a log line; only a non-blank rejected one
            // produces a warning.
            return;
        }

        var adresse = BuildSpeechEndpoint(basePath);
        if (adresse.Length == 0) return;

        // The key is loaded only after every other check, and a blank key ends the call even if
        // HasKey reported one.
        var cle = _credentials.Load("openai-compat");
        if (string.IsNullOrWhiteSpace(cle)) return;

        // Awaited so the returned task completes only when playback has ended, been cancelled or
        // failed.
        await StreamAsync(text, adresse, cle, ct).ConfigureAwait(false);
    }

    /// <summary>Reçoit, met en tampon, joue, et tout remet à zéro en sortant.</summary>
    internal async Task<long> StreamAsync(string text, string adresse, string cle, CancellationToken ct)
    {
        // Nouvelle coupure à chaque lecture : sur toute dictée.
        var propre = new CancellationTokenSource();
        // Releasing the previous playback and registering the new source under one lock leaves one
        // stream owning _lectureCts: an answer still playing is cancelled and its output stopped
        // before this one starts.
        lock (_playGate)
        {
            LibererSousVerrou();
            _lectureCts = propre;
        }

        // Counts body bytes received; it is the return value on every path, including
        // cancellation.
        long total = 0;
        var demarree = false;
        try
        {
            // En-têtes bornés dans le temps comme les autres fournisseurs.
            using var enTetes = CancellationTokenSource.CreateLinkedTokenSource(ct, propre.Token);
            // The timeout from settings covers only SendAsync up to the response headers; the
            // body, which may stay open for the whole playback, uses the separate diffusion source
            // with no deadline.
            enTetes.CancelAfter(TimeSpan.FromSeconds(_settings.Current.Ai.TimeoutSeconds));

            // Le corps peut rester ouvert le temps de la lecture. On ne l’interrompt qu’à l’annulation.
            using var diffusion = CancellationTokenSource.CreateLinkedTokenSource(ct, propre.Token);

            using var requete = BuildRequest(text, adresse, cle);
            _log.Info($"Lecture de la réponse demandée ({text.Length} caractères).");

            // ResponseHeadersRead returns as soon as the headers arrive, so audio can start before
            // the whole body is downloaded.
            using var http = await Client().SendAsync(requete,
                HttpCompletionOption.ResponseHeadersRead, enTetes.Token).ConfigureAwait(false);
            // On a refusal only the status code is logged and no audio object is created.
            if (!http.IsSuccessStatusCode)
            {
                _log.Warn($"Synthèse refusée (code {(int)http.StatusCode}) — silence.");
                return 0;
            }

            // At 24 kHz, 16-bit mono the format carries 48,000 bytes per second, so the 10 s
            // capacity is 480,000 bytes. ReadFully pads reads with silence when the buffer is
            // empty, so the output keeps running until the drain loop below sees BufferedBytes at
            // zero.
            var tampon = new BufferedWaveProvider(PcmFormat)
            {
                BufferDuration = BufferCapacity,
                ReadFully = true,
                // Jamais jeter de l’audio en trop-plein : l’attente en amont est le mécanisme de contre-pression.
                DiscardOnBufferOverflow = false,
            };
            // 48,000 × 0.3 = 14,400 bytes, about 300 ms of sound queued before the device opens.
            var seuil = (int)(PcmFormat.AverageBytesPerSecond * PreRoll.TotalSeconds);

            var morceau = new byte[8 * 1024];
            using var flux = await http.Content.ReadAsStreamAsync(diffusion.Token).ConfigureAwait(false);
            while (true)
            {
                // A cancellation through diffusion (caller token, Stop or Suspend) ends this read
                // with OperationCanceledException.
                var lu = await flux.ReadAsync(morceau, diffusion.Token).ConfigureAwait(false);
                if (lu == 0) break;
                total += lu;

                // Tampon plein → on attend avant de recopier.
                while (tampon.BufferedBytes + lu > tampon.BufferLength - morceau.Length)
                    await Task.Delay(50, diffusion.Token).ConfigureAwait(false);

                // The wait above keeps at most 480,000 − 8,192 = 471,808 bytes buffered after each
                // add, so AddSamples never meets a full buffer; waiting instead of dropping holds
                // the download to playback speed.
                tampon.AddSamples(morceau, 0, lu);

                // Pré-remplissage atteint : ouverture de la sortie ; en cas d’échec, on abandonne la lecture.
                if (!demarree && tampon.BufferedBytes >= seuil && !(demarree = Demarrer(tampon)))
                    return total;
            }

            // Flux plus court que le seuil : on ouvre la sortie une fois le flux terminé.
            if (!demarree && total > 0) demarree = Demarrer(tampon);
            // No bytes at all, or an output refused by Demarrer, ends here without raising
            // SpeakingChanged.
            if (!demarree) return total;

            // Size is logged in whole kilobytes, for example 100,000 bytes shows as 97.
            _log.Info($"{total / 1024} Ko de synthèse reçus, lecture en cours.");

            // On attend que le tampon soit entièrement joué.
            while (tampon.BufferedBytes > 0)
            await Task.Delay(100, diffusion.Token).ConfigureAwait(false);
            // The device still holds its own queued buffers, up to its latency, so they play out
            // before the finally closes the output.
            int latence;
            lock (_playGate) latence = _sortie?.DesiredLatency ?? 0;
            await Task.Delay(latence, diffusion.Token).ConfigureAwait(false);
            return total;
        }
        catch (OperationCanceledException)
        {
            // Covers both the header timeout and a Stop, Suspend or caller cancellation.
            _log.Info("Lecture interrompue (annulation ou délai) — silence.");
            return total;
        }
        catch (Exception e)
        {
            _log.Warn("Lecture impossible — silence.", e);
            return total;
        }
        finally
        {
            // Chemin unique de libération, pour le flux qui tient encore la main : un flux plus
            // récent l'a déjà libéré et ne doit pas être coupé ici.
            bool ouvert = false;
            lock (_playGate)
            {
                if (ReferenceEquals(_lectureCts, propre))
                {
                    ouvert = _sortie != null;
                    LibererSousVerrou();
                }
            }
            if (ouvert) SpeakingChanged?.Invoke(false);
            propre.Dispose();
        }
    }

    /// <summary>Coupe tout et empêche les synthèses en vol de rejouer. Appelé en premier par l’enregistrement.</summary>
    public void Suspend()
    {
        // Set before Stop so that Demarrer, which reads it under the same lock, refuses to open
        // output for a stream Stop did not reach in time.
        _suspendu = true;
        Stop();
    }

    /// <summary>Autorise de nouveau la lecture après une suspension.</summary>
    public void Resume() => _suspendu = false;

    /// <summary>Signale le début (vrai) et la fin (faux) de la lecture audio.</summary>
    public event Action<bool>? SpeakingChanged;

    /// <summary>
    /// Construit et démarre la sortie audio, sauf si la synthèse est suspendue ou le service libéré.
    /// </summary>
    private bool Demarrer(IWaveProvider source)
    {
        // Checking the flags and storing _sortie under _playGate orders this with Stop: either
        // Stop sees the new output and releases it, or this method sees the suspension and gives
        // up.
        lock (_playGate)
        {
            // On ne crée pas la sortie après avoir suspendu la synthèse.
            if (_suspendu || _disposed)
            {
                _log.Info("Dictée démarrée pendant la synthèse — lecture abandonnée.");
                return false;
            }

            WaveOutEvent? sortie = null;
            try
            {
                sortie = new WaveOutEvent();
                sortie.Init(source);
                sortie.Play();
                _sortie = sortie;
            }
            catch (Exception e)
            {
                // Ouverture impossible : on livre le silence, et la sortie créée est libérée.
                sortie?.Dispose();
                _log.Warn("Ouverture de la sortie audio impossible — silence.", e);
                return false;
            }
        }
        // Raised after the lock is released, as in Stop, so a handler that calls back into the
        // service does not run while the gate is held.
        SpeakingChanged?.Invoke(true);
        return true;
    }

    /// <summary>Coupe la lecture si une quelconque est en cours : sur toute dictée. Sans effet si rien.</summary>
    public void Stop()
    {
        bool ouvert;
        lock (_playGate)
        {
            // Remembering whether an output existed makes Stop raise SpeakingChanged(false) once
            // per opened output; a second Stop finds nothing and stays quiet.
            ouvert = _sortie != null;
            LibererSousVerrou();
        }
        // Émis hors du verrou : un abonné qui rappelle ne doit pas s'y bloquer.
        if (ouvert) SpeakingChanged?.Invoke(false);
    }

    /// <summary>Unique destructeur des flux de synthèse. N'appeler que sous _playGate.</summary>
    private void LibererSousVerrou()
    {
        // Cancelling here ends the linked reads and waits in the owning StreamAsync.
        var cts = _lectureCts;
        _lectureCts = null;
        if (cts != null)
        {
            // Cancel on a source that its StreamAsync has already disposed throws
            // ObjectDisposedException, which is ignored.
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { }
            // Pas de Dispose ici : StreamAsync libère sa propre source dans son finally.
        }

        var sortie = _sortie;
        _sortie = null;
        if (sortie != null)
        {
            // Catch-all : WaveOutEvent.Stop peut propager un handle WinMM invalide.
            try { sortie.Stop(); }
            catch (Exception x) { _log.Warn("Arrêt audio", x); }
            // Dispose runs even when Stop failed, so the device is released either way.
            sortie.Dispose();
        }
    }

    private HttpClient Client()
    {
        lock (_clientGate)
        {
            // After Dispose, asking for a client throws; inside StreamAsync this lands in the
            // general catch and ends in silence.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Jamais recréé : entretient la réutilisation de connexion.
            if (_client != null) return _client;

            // A handler passed to the constructor stays with the caller (disposeHandler false);
            // the transport handler created here is disposed with the client.
            var client = new HttpClient(
                _handler ?? OpenAiCompatProvider.CreateTransportHandler(), disposeHandler: _handler == null)
            {
                // Pas de délai par défaut : l'adaptateur borne explicitement les en-têtes par TimeoutSeconds,
                // et le corps n'est interrompu que par l'annulation.
                Timeout = Timeout.InfiniteTimeSpan,
            };
            _client = client;
            return client;
        }
    }

    public void Dispose()
    {
        // Marqué avant Stop pour que la synthèse en vol n'ouvre plus de sortie audio.
        _disposed = true;
        // Stop cancels any stream and closes the output before the client is disposed.
        Stop();
        lock (_clientGate)
        {
            _client?.Dispose();
            _client = null;
        }
    }
}
