/*
 * Installs a speech-model set into a fresh staging folder under a per-folder lock, then activates
 * it only after integrity and completeness checks pass. A small voice-detection file is downloaded
 * whole, while the large archive is downloaded through a resumable partial cache using Range
 * requests and a stored ETag or Last-Modified validator. The archive is then unpacked by streaming
 * tar over bzip2, with limits on entry count and extracted bytes. Every network operation runs
 * under two cancellation layers: a per-operation idle timeout nested inside an overall deadline
 * linked to the caller's token. Failures come back as a typed cause with a short localized
 * message, not as an exception.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using ICSharpCode.SharpZipLib.BZip2;
using VoxLocal.Core;
using VoxLocal.Resources;

namespace VoxLocal.Services;

public sealed class ModelDownloader
{
    /// <summary>
    /// Release folder both downloads come from; each file name is appended after a slash.
    /// </summary>
    private const string BaseUrl =
        "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models";
    /// <summary>
    /// Used as the download name, as the partial-cache key and as the stem of the temporary archive
    /// name in staging.
    /// </summary>
    internal const string ParakeetArchive =
        "sherpa-onnx-nemo-parakeet-tdt-0.6b-v3-int8.tar.bz2";
    private const string SileroFile = "silero_vad.onnx";

    /// <summary>
    /// Upper bound for one whole install attempt, including downloads, extraction and checks.
    /// </summary>
    public static readonly TimeSpan DefaultOverallTimeout = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Longest time any single network operation (sending the request, or one read) may take before
    /// it counts as stalled.
    /// </summary>
    public static readonly TimeSpan DefaultReadIdleTimeout = TimeSpan.FromSeconds(60);

    private readonly Logger _log;
    /// <summary>
    /// Optional injected handler; when null, a default HttpClient is built for each install.
    /// </summary>
    private readonly HttpMessageHandler? _transport;
    /// <summary>
    /// When null, the folder is resolved from the speech engine at install time rather than at
    /// construction.
    /// </summary>
    private readonly string? _modelsDir;
    private readonly Func<string, ModelValidation> _validate;
    private readonly TimeSpan _overallTimeout;
    private readonly TimeSpan _readIdleTimeout;
    private readonly ModelInstallLimits _limits;
    private readonly IReadOnlyDictionary<string, string> _hashes;

    /// <summary>
    /// Production entry point: every optional dependency is null here, so the internal constructor
    /// falls back to the engine's validator, the default limits and the reference hashes.
    /// </summary>
    public ModelDownloader(Logger log)
        : this(log, null, null, null, DefaultOverallTimeout, DefaultReadIdleTimeout, null, null)
    {
    }

    internal ModelDownloader(
        Logger log,
        HttpMessageHandler? transport,
        string? modelsDir,
        Func<string, ModelValidation>? validate,
        TimeSpan overallTimeout,
        TimeSpan readIdleTimeout,
        ModelInstallLimits? limits = null,
        IReadOnlyDictionary<string, string>? hashes = null)
    {
        _log = log;
        _transport = transport;
        _modelsDir = modelsDir;
        // Decides whether a staged folder is complete; the result's MissingFiles is only read when
        // IsValid is false.
        _validate = validate ?? SpeechEngine.Validate;
        _overallTimeout = overallTimeout;
        _readIdleTimeout = readIdleTimeout;
        _limits = limits ?? ModelInstallLimits.Default;
        // An empty dictionary is allowed and means the install proceeds without hash checking (see
        // InstallCoreAsync).
        _hashes = hashes ?? ModelIntegrity.ReferenceHashes;
    }

    /// <summary>Message bref affiché au lieu d'une exception brute.</summary>
    public static string Describe(ModelInstallIssue issue) => issue switch
    {
        ModelInstallIssue.None => Loc.T("Modele_Cause_None"),
        ModelInstallIssue.Canceled => Loc.T("Modele_Cause_Canceled"),
        ModelInstallIssue.TimedOut => Loc.T("Modele_Cause_TimedOut"),
        ModelInstallIssue.DiskFull => Loc.T("Modele_Cause_DiskFull"),
        ModelInstallIssue.InvalidArchive => Loc.T("Modele_Cause_InvalidArchive"),
        ModelInstallIssue.Network => Loc.T("Modele_Cause_Network"),
        ModelInstallIssue.Incomplete => Loc.T("Modele_Cause_Incomplete"),
        ModelInstallIssue.TooLarge => Loc.T("Modele_Cause_TooLarge"),
        ModelInstallIssue.IntegrityFailed => Loc.T("Modele_Cause_IntegrityFailed"),
        ModelInstallIssue.AlreadyRunning => Loc.T("Modele_Cause_AlreadyRunning"),
        _ => Loc.T("Modele_Cause_Inattendu"),
    };

    /// <summary>
    /// Classe une exception en cause typée. Les bornes dépassées sont identifiées
    /// avant les erreurs d'I/O : elles ne deviennent jamais un succès partiel.
    /// </summary>
    public static ModelInstallIssue Classify(Exception error, bool userCanceled)
    {
        // Walks from the outermost exception inward, and the first level that matches any case
        // decides the cause.
        for (Exception? actuelle = error; actuelle is not null; actuelle = actuelle.InnerException)
        {
            switch (actuelle)
            {
                // The idle timeout never reaches this point as a cancellation, because
                // WithIdleBoundAsync turns it into a TimeoutException.
                case OperationCanceledException:
                    // Le délai global et l'annulation par l'utilisateur lèvent la même
                    // exception. Sans intervention de l'utilisateur, c'est donc le délai global.
                    return userCanceled ? ModelInstallIssue.Canceled : ModelInstallIssue.TimedOut;
                case TimeoutException:
                    return ModelInstallIssue.TimedOut;
                case ModelBoundExceededException:
                    return ModelInstallIssue.TooLarge;
                // Must precede the plain IOException case below, or a full disk would be reported
                // as a network fault.
                case IOException io when IsDiskFull(io):
                    return ModelInstallIssue.DiskFull;
                // EndOfStreamException derives from IOException, so it has to be caught here
                // before the generic IOException case sends it to Network; a truncated archive
                // counts as invalid.
                case EndOfStreamException:
                case BZip2Exception:
                case InvalidDataException:
                case FormatException:
                    return ModelInstallIssue.InvalidArchive;
                case IOException:
                case HttpRequestException:
                    return ModelInstallIssue.Network;
            }
        }
        // Reached when no exception in the chain matches, which Describe maps to its fallback
        // message.
        return ModelInstallIssue.Unknown;
    }

    /// <summary>
    /// Disque plein : HRESULT des erreurs Win32 ERROR_DISK_FULL (112, 0x80070070)
    /// et ERROR_HANDLE_DISK_FULL (39, 0x80070027).
    /// </summary>
    private static bool IsDiskFull(IOException error)
        => error.HResult == unchecked((int)0x80070070)
            || error.HResult == unchecked((int)0x80070027);

    public async Task<ModelInstallResult> DownloadAndInstallAsync(
        IProgress<string> progressText, IProgress<double> progressPercent, CancellationToken ct)
    {
        // Creating the folder first lets the lock be taken even on a first install.
        string modelsDir = _modelsDir ?? SpeechEngine.ModelsRoot;
        Directory.CreateDirectory(modelsDir);
        // Une seule installation à la fois, de quelque source qu'elle vienne.
        using FileStream? verrou = ModelSetLayout.TryLock(modelsDir);
        // Null means the lock is held elsewhere; nothing is downloaded or removed in that case.
        if (verrou is null)
        {
            _log.Info("Installation du modèle : une autre tentative tient déjà le verrou.");
            return new(ModelInstallIssue.AlreadyRunning, Describe(ModelInstallIssue.AlreadyRunning));
        }

        // Leftover staging folders are cleared only while holding the lock, so they can't belong
        // to a concurrent install.
        ModelSetLayout.RemoveStagings(modelsDir, _log);
        // Linked to the caller's token, so either a user cancel or the overall timeout cancels
        // every operation below.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(_overallTimeout);
        string staging = ModelSetLayout.CreateStaging(modelsDir);

        try
        {
            // A non-None result here is a checked failure (integrity or completeness), not an
            // exception; it is returned without activation.
            ModelInstallIssue issue =
                await InstallCoreAsync(modelsDir, staging, progressText, progressPercent, deadline.Token);
            if (issue == ModelInstallIssue.None)
            {
                // Seuls l'intégrité + validation moteur décident du succès :
                // jamais l'absence d'exception.
                ModelSetLayout.Activate(modelsDir, staging, _log);
                progressText.Report(Describe(ModelInstallIssue.None));
                progressPercent.Report(100);
            }
            return new(issue, Describe(issue));
        }
        catch (Exception ex)
        {
            // The caller's token, not the deadline, tells a user cancel apart from the overall
            // timeout in Classify.
            ModelInstallIssue cause = Classify(ex, ct.IsCancellationRequested);
            if (cause == ModelInstallIssue.Canceled)
                _log.Info("Installation du modèle : annulée par l'utilisateur.");
            else
                _log.Error($"Installation du modèle interrompue : {cause}", ex);
            return new(cause, Describe(cause));
        }
        // Pas d'ensemble partiel : l'extraction ne touche jamais l'ensemble actif.
    }

    /// <summary>
    /// Steps run in a fixed order: VAD file, archive, extraction, hashes, validation. Each one
    /// writes into the same staging folder, and the later checks inspect what the earlier steps
    /// left there.
    /// </summary>
    private async Task<ModelInstallIssue> InstallCoreAsync(
        string modelsDir, string staging, IProgress<string> progressText,
        IProgress<double> progressPercent, CancellationToken deadline)
    {
        using HttpClient http = _transport is null
            ? new HttpClient()
            : new HttpClient(_transport, disposeHandler: false);
        // Le délai d'inactivité est appliqué à chaque opération réseau individuelle ;
        // le délai propre au client est donc désactivé.
        http.Timeout = Timeout.InfiniteTimeSpan;

        progressText.Report(Loc.T("Modele_Progres_Vad"));
        // -1 is reported where no percentage is computed; the VAD download below passes no
        // progress sink.
        progressPercent.Report(-1);
        // Le modèle de détection de voix vit dans le même ensemble.
        long vad = await DownloadToFileAsync(
            http, $"{BaseUrl}/{SileroFile}", Path.Combine(staging, SileroFile),
            _limits.MaxDownloadBytes, null, deadline);
        // Integer division, so a 2,000,000-byte file logs as 1953 KB.
        _log.Info($"silero_vad.onnx téléchargé ({vad / 1024} Ko).");

        progressText.Report(Loc.T("Modele_Progres_Parakeet"));
        // The finished archive is moved here from the partial cache, inside staging, so it is
        // removed with the staging folder even if the delete below fails.
        string tmpArchive = Path.Combine(staging, ParakeetArchive + ".download");
        try
        {
            await DownloadArchiveAsync(
                http, $"{BaseUrl}/{ParakeetArchive}", modelsDir, tmpArchive, progressPercent, deadline);
            _log.Info("Archive Parakeet téléchargée.");

            progressText.Report(Loc.T("Modele_Progres_Decompression"));
            progressPercent.Report(-1);
            // The deadline is passed into the extraction loop too, so cancellation also stops an
            // extraction that is already running, between entries and chunks.
            await Task.Run(() => ExtractArchive(tmpArchive, staging, _limits, deadline), deadline);
            _log.Info("Modèle décompressé.");
        }
        finally
        {
            // L'archive temporaire est supprimée, que l'extraction réussisse ou non.
            try { if (File.Exists(tmpArchive)) File.Delete(tmpArchive); } catch { }
        }

        // Empreintes vérifiées avant toute activation. Sans empreinte de référence,
        // l'installation est notée NON vérifiée plutôt que prétendue valide.
        if (_hashes.Count == 0)
        {
            _log.Info("Intégrité NON vérifiée : aucune empreinte de référence n'est "
                + "renseignée.");
        }
        else
        {
            // Null means every reference hash matched; otherwise the value names the first
            // mismatch and goes into the log.
            string? premierEcart = ModelIntegrity.FirstMismatch(staging, _hashes);
            if (premierEcart is not null)
            {
                _log.Error("Empreinte de référence non conforme après extraction : "
                    + premierEcart, null);
                return ModelInstallIssue.IntegrityFailed;
            }
            _log.Info($"Intégrité vérifiée : {_hashes.Count} empreinte(s) conformes.");
        }

        // Runs even when no hashes were checked; a set that passes here but wasn't hash-checked
        // still installs.
        ModelValidation validation = _validate(staging);
        if (!validation.IsValid)
        {
            _log.Info("Ensemble candidat incomplet : "
                + string.Join(" ; ", validation.MissingFiles));
            return ModelInstallIssue.Incomplete;
        }
        return ModelInstallIssue.None;
    }

    // ── Transport ────────────────────────────────────────────────────────────

    private async Task<long> DownloadToFileAsync(
        HttpClient http, string url, string destination,
        long maxBytes, IProgress<double>? percent, CancellationToken deadline)
    {
        using HttpResponseMessage response = await WithIdleBoundAsync(
            token => http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token),
            deadline);
        // Rejects non-2xx statuses before any file is created.
        response.EnsureSuccessStatusCode();

        // -1 when the server sends no Content-Length; then only the running byte count bounds the
        // download, and no percentage is reported.
        long total = response.Content.Headers.ContentLength ?? -1;
        if (total > maxBytes)
            throw new ModelBoundExceededException("Taille annoncée hors bornes.");

        await using Stream source = await response.Content.ReadAsStreamAsync(deadline);
        await using FileStream target = File.Create(destination);
        byte[] buffer = new byte[64 * 1024];
        long done = 0;
        int read;
        while ((read = await WithIdleBoundAsync(
            token => source.ReadAsync(buffer, token).AsTask(), deadline)) > 0)
        {
            done += read;
            // Checked before writing, so the file on disk never exceeds maxBytes even when the
            // announced length was missing or understated.
            if (done > maxBytes)
                throw new ModelBoundExceededException("Corps reçu hors bornes.");
            await target.WriteAsync(buffer.AsMemory(0, read), deadline);
            if (total > 0)
                percent?.Report(done * 100.0 / total);
        }
        return done;
    }

    /// <summary>
    /// Reprise d'échec réseau par <c>Range</c>. Le fragment en cours vit dans
    /// le cache partiel dédié, à l'écart de l'installation en place — jamais dans le
    /// staging, supprimé après chaque tentative. La reprise n'a lieu que si le
    /// validateur enregistré est accepté face à l'ETag/Last-Modified de la réponse ;
    /// 200 sur requête Range ou incohérence = repli sur le téléchargement complet.
    /// </summary>
    private async Task<long> DownloadArchiveAsync(
        HttpClient http, string url, string modelsDir, string destination,
        IProgress<double>? percent, CancellationToken deadline)
    {
        long maxBytes = _limits.MaxArchiveBytes;
        // The fragment lives outside staging, because RemoveStagings clears staging folders at the
        // start of each install and would otherwise erase it.
        string partiel = ModelPartialCache.FilePath(modelsDir, ParakeetArchive);
        Directory.CreateDirectory(ModelPartialCache.Dir(modelsDir));

        PartialDownload? etat = ModelPartialCache.Read(modelsDir, ParakeetArchive);
        // A cached state that doesn't qualify for resuming is deleted below, so a stale fragment
        // is never appended to.
        bool reprise = ModelPartialCache.ShouldResume(etat, DateTimeOffset.UtcNow);
        if (etat is not null && !reprise)
        {
            // Périmé ou anormal : on ne le reprend pas, on recommence proprement.
            ModelPartialCache.Remove(modelsDir, ParakeetArchive, _log);
            etat = null;
        }
        // Resume offset: the number of bytes already held in the partial file.
        long depart = reprise ? etat!.Bytes : 0;

        HttpResponseMessage response = await SendArchiveAsync(http, url, depart, deadline);

        // A 200 answer to a Range request carries the whole body; with reprise false the file is
        // opened with Create, so the old fragment is overwritten rather than extended.
        if (reprise && response.StatusCode == System.Net.HttpStatusCode.OK)
        {
            // Serveur incapable de reprise : le corps complet remplace le partiel.
            _log.Info("Reprise refusée par le serveur (200) : le téléchargement repart de zéro.");
            reprise = false;
            depart = 0;
        }
        else if (reprise)
        {
            // The verdict weighs status, offset, stored and current validators, and the full
            // length announced in Content-Range; any verdict not handled below keeps reprise true
            // and the data is appended.
            ModelPartialCache.VerdictDeReprise d = ModelPartialCache.Verdict(
                (int)response.StatusCode, depart,
                etat!.Validator, Valideur(response),
                response.Content.Headers.ContentRange?.Length ?? -1);

            if (d == ModelPartialCache.VerdictDeReprise.PartielCondamne)
            {
                // Incohérence : le partiel est condamné, on repart proprement en
                // abandonnant la réponse précédente.
                response.Dispose();
                ModelPartialCache.Remove(modelsDir, ParakeetArchive, _log);
                reprise = false;
                depart = 0;
                // The new request carries no Range header, because from is 0.
                response = await SendArchiveAsync(http, url, 0, deadline);
            }
            else if (d == ModelPartialCache.VerdictDeReprise.IndisponibilitePassagere)
            {
                // Indisponibilité passagère : le partiel est conservé pour que la
                // prochaine installation reprenne là où le réseau a flanché.
                _log.Info($"Reprise : réponse {(int)response.StatusCode}"
                    + $" — partiel de {depart / 1024} Ko CONSERVÉ pour la prochaine tentative.");
                // depart stays unchanged and the fragment is not removed; the error status then
                // makes EnsureSuccessStatusCode throw just below.
                reprise = false;
            }
        }

        try
        {
            response.EnsureSuccessStatusCode();

            // When resuming, Content-Length covers only the remaining bytes, so the full size is
            // taken from Content-Range instead.
            long total = reprise
                ? (response.Content.Headers.ContentRange?.Length ?? -1)
                : (response.Content.Headers.ContentLength ?? -1);
            if (total > maxBytes || depart > maxBytes)
                throw new ModelBoundExceededException("Taille annoncée hors bornes.");

            // Le validateur de cette réponse sert à authentifier une reprise future. On
            // ne l'écrit qu'ici — réponse assurément valide ; un 403/429 a déjà levé.
            ModelPartialCache.SaveValidator(modelsDir, ParakeetArchive, Valideur(response));

            // Counting starts at the offset, so progress and the size limit cover the whole file.
            // For example, resuming at 400 MB of 600 MB and receiving 50 MB reports 75.
            long done = depart;
            await using (Stream source = await response.Content.ReadAsStreamAsync(deadline))
            await using (FileStream target = new(partiel,
                reprise ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[64 * 1024];
                int read;
                while ((read = await WithIdleBoundAsync(
                    token => source.ReadAsync(buffer, token).AsTask(), deadline)) > 0)
                {
                    done += read;
                    if (done > maxBytes)
                        throw new ModelBoundExceededException("Corps reçu hors bornes.");
                    await target.WriteAsync(buffer.AsMemory(0, read), deadline);
                    if (total > 0)
                        percent!.Report(done * 100.0 / total);
                }
            }

            // Reached only after the body has been fully received and written.
            if (reprise)
                _log.Info($"Téléchargement de l'archive repris à {depart / 1024} Ko.");

            // Confiée à l'extraction uniquement une fois complète ; l'archive est
            // ensuite supprimée, que l'extraction réussisse ou non.
            File.Move(partiel, destination, overwrite: true);
            // Plus de partiel : rien à reprendre, ni validateur résiduel à confondre.
            ModelPartialCache.SaveValidator(modelsDir, ParakeetArchive, null);
            // Total archive size, including any resumed bytes.
            return done;
        }
        finally
        {
            // Disposes whichever response is current, including the replacement sent after a
            // condemned fragment.
            response.Dispose();
        }
    }

    private Task<HttpResponseMessage> SendArchiveAsync(
        HttpClient http, string url, long from, CancellationToken deadline)
        => WithIdleBoundAsync(async token =>
        {
            using HttpRequestMessage requete = new(HttpMethod.Get, url);
            if (from > 0)
                requete.Headers.Range = new RangeHeaderValue(from, to: null);
            return await http.SendAsync(
                requete, HttpCompletionOption.ResponseHeadersRead, token);
        }, deadline);

    /// <summary>
    /// Validateur de la réponse : ETag de préférence, sinon Last-Modified au format
    /// <i>HTTP-date</i> (<c>R</c>). Une réponse qui ne porte ni l'un ni l'autre
    /// donne <c>null</c>.
    /// </summary>
    private static string? Valideur(HttpResponseMessage response)
    {
        EntityTagHeaderValue? etag = response.Headers.ETag;
        if (etag is not null)
            return etag.Tag;
        DateTimeOffset? lastModified = response.Content.Headers.LastModified;
        // Invariant culture keeps the stored string identical across machine locales, so later
        // comparisons stay stable.
        return lastModified?.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Met un délai d'inactivité autour de chaque opération réseau individuelle.</summary>
    private async Task<T> WithIdleBoundAsync<T>(
        Func<CancellationToken, Task<T>> work, CancellationToken deadline)
    {
        // A new linked source is created for each operation, so the idle timer restarts with every
        // read instead of covering the whole transfer.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(deadline);
        idle.CancelAfter(_readIdleTimeout);
        try
        {
            return await work(idle.Token);
        }
        catch (OperationCanceledException) when (!deadline.IsCancellationRequested && idle.IsCancellationRequested)
        {
            throw new TimeoutException("Aucune donnée reçue dans le délai d'inactivité.");
        }
    }

    // ── Décompression ────────────────────────────────────────────────────────

    /// <summary>
    /// Décompresse un .tar.bz2 sans tar.exe, dans les bornes fixées (nombre d'entrées,
    /// volume extrait). Toute entrée hors du dossier de destination est refusée ; seuls
    /// les dossiers et les fichiers normaux sont écrits.
    /// </summary>
    private static void ExtractArchive(
        string archivePath, string destination, ModelInstallLimits limits, CancellationToken ct)
    {
        string fullBase = Path.GetFullPath(destination);
        // The trailing separator matters for the prefix test below; a destination already ending
        // in one isn't given a second.
        string baseWithSep = fullBase.EndsWith(Path.DirectorySeparatorChar)
            ? fullBase
            : fullBase + Path.DirectorySeparatorChar;

        using var file = File.OpenRead(archivePath);
        using var bzip = new BZip2InputStream(file);
        // leaveOpen false means disposing the reader also closes the bzip2 stream.
        using var tar = new System.Formats.Tar.TarReader(bzip, leaveOpen: false);

        byte[] buffer = new byte[64 * 1024];
        int entries = 0;
        long written = 0;
        System.Formats.Tar.TarEntry? entry;
        while ((entry = tar.GetNextEntry()) is not null)
        {
            ct.ThrowIfCancellationRequested();
            // Counted before any entry is skipped, so directories, links and blank names all use
            // up the entry budget.
            if (++entries > limits.MaxEntries)
                throw new ModelBoundExceededException("Nombre d'entrées d'archive hors bornes.");

            string? name = entry.Name;
            if (string.IsNullOrWhiteSpace(name)) continue;

            // A name such as ../x resolves outside the destination and is rejected; Classify maps
            // that rejection to InvalidArchive.
            string target = Path.GetFullPath(Path.Combine(fullBase, name));
            // Chemin canonique sous la destination, séparateur compris : « Models-x »
            // ressemble à « Models » par préfixe mais n'en est pas un.
            if (!target.StartsWith(baseWithSep, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Entrée d'archive hors du dossier de destination.");

            if (entry.EntryType == System.Formats.Tar.TarEntryType.Directory)
            {
                Directory.CreateDirectory(target);
                continue;
            }
            // Les liens et autres nœuds spéciaux sont ignorés.
            if (entry.EntryType != System.Formats.Tar.TarEntryType.RegularFile
                && entry.EntryType != System.Formats.Tar.TarEntryType.V7RegularFile)
                continue;

            // Entries without a data stream produce no file.
            if (entry.DataStream is not { } source) continue;
            // Creates parent folders for files whose archive has no separate directory entry.
            Directory.CreateDirectory(Path.GetDirectoryName(target) ?? fullBase);
            // Create overwrites, so when a name appears twice the later entry's content remains.
            using var output = File.Create(target);
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                written += read;
                // The running total covers all files together; it is checked before writing, so
                // disk use stops at the limit.
                if (written > limits.MaxExtractedBytes)
                    throw new ModelBoundExceededException("Volume extrait hors bornes.");
                output.Write(buffer, 0, read);
            }
        }
    }
}
