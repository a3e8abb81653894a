/*
 * Runs one dictation at a time, from the microphone to delivered text. TryStart resolves the
 * device, creates a per-session SessionContext and VAD, and subscribes OnSamples to capture. Each
 * capture callback copies samples into the session buffer, feeds the VAD in fixed blocks, queues
 * every closed segment onto a serial decode chain, and checks silence and duration timeouts. Every
 * stop path (user stop, cancel, timeout, lost device) goes through EndSession, which lets only the
 * caller accepted by TryRequestStop continue and hands off to FinalizeSession on the thread pool.
 * Finalization flushes the VAD, waits for the decodes, optionally re-decodes the whole utterance,
 * post-processes and AI-corrects the text, then injects or copies it and raises SessionEnded.
 * State shared with worker threads lives in the SessionContext, while the VAD, its block
 * accumulator and reads of the audio buffer are guarded by _vadGate.
 */
using System.Diagnostics;
using SherpaOnnx;
using VoxLocal.Models;
using VoxLocal.Resources;
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>
/// Cycle de vie d'une dictée (une session complète = un objet).
/// VAD Silero en streaming découpe le flux micro en segments de parole ;
/// les segments sont décodés en tâche de fond pendant que l'utilisateur
/// parle encore ; la fin de session assemble le texte, qui est injecté
/// dans l'application cible.
/// Attention : VadModelConfig est décidé à la création du VAD — le seuil
/// de silence est donc constant pendant une session ; en cours de session,
/// seuls les délais de timeout se recalculent.
/// </summary>
public sealed class TranscriptionSession : IDisposable, IDictationSession, IEcouteDeDictee
{
    /// <summary>
    /// Milliseconds without detected speech before a non-continuous session ends without decoding;
    /// at 16 kHz, 15000 ms is reached after 240000 samples.
    /// </summary>
    private const int DefaultInitialSilenceTimeoutMs = 15000;
    /// <summary>
    /// Cap compared in EvaluateTimeouts against elapsed time, or against time since first speech in
    /// continuous sessions; reaching it ends the session with decoding and a too-long notice.
    /// </summary>
    private const int MaxSessionMs = 55000;
    private const int VadBlockSize = 512;                // 32 ms @ 16 kHz
    /// <summary>
    /// Limit for the final whole-utterance re-decode: 20 s is 320000 samples, and a longer span
    /// keeps the text assembled from segments.
    /// </summary>
    private const int FullRedecodeMaxSeconds = 20;       // Au-delà, texte segmenté conservé
    // Marges d'audio ajoutées autour de chaque segment VAD avant décodage,
    // extraction bornée par AudioBase.
    private const int SegmentPadPreMs = 250;
    /// <summary>
    /// Converted to samples at 16 per millisecond in ExtractPaddedLocked: 250 ms becomes 4000
    /// samples before the segment and 150 ms becomes 2400 after it.
    /// </summary>
    private const int SegmentPadPostMs = 150;

    // Session continue sans parole : au-delà de 30 s, le tampon est ramené
    // aux dernières 1,5 s pour ne pas croître indéfiniment.
    private const int StandbyTrimThresholdSamples = 30 * AudioCapture.TargetSampleRate;
    /// <summary>
    /// The threshold of 30 s is 480000 samples; the 24000 samples kept are 1.5 s of audio ending at
    /// the current position.
    /// </summary>
    private const int StandbyKeepSamples = 24000;       // marge de parole anticipée

    // Tampon audio complet de session (décodage intégral).
    private const int AudioBufferSamples = 912000;       // 57 s @ 16 kHz — max session 55 s + dernier segment

    /// <summary>
    /// Collaborators supplied by the constructor; Dispose does not dispose any of them.
    /// </summary>
    private readonly VoxLocal.Services.Logger _log;
    private readonly StateMachine _state;
    private readonly AudioCapture _capture;
    private readonly AudioDeviceManager _devices;
    private readonly SpeechEngine _engine;
    private readonly VoxLocal.Services.SettingsService _settings;
    private readonly TextInjector _injector;
    private readonly VoxLocal.Services.HistoryService _history;

    /// <summary>
    /// Window that receives the text at finalization; IntPtr.Zero means no target, so the clipboard
    /// fallback decides delivery. Retarget may change it until a stop is requested.
    /// </summary>
    private IntPtr _targetWindow;
    private bool _clipboardFallback;
    /// <summary>
    /// Read only by TargetAcceptsText during finalization; null means there is no probe and
    /// injection proceeds.
    /// </summary>
    private Task<bool>? _targetHasTextInput;     // Sonde capturée à l'appui du raccourci
    private bool _forceAutoStop;   // Arrêt auto quel que soit le réglage
    private TranscriptionMode _mode;
    /// <summary>
    /// Set by AttachAiCorrector and kept across sessions; null disables correction in
    /// ApplyAiCorrection.
    /// </summary>
    private AiRewriteService? _aiCorrector;
    /// <summary>
    /// Replaced on each TryStart; Cancel signals it, and its token is passed to the AI correction
    /// request.
    /// </summary>
    private CancellationTokenSource? _sessionCts;
    /// <summary>
    /// Not reset by TryStart, so the missing-key notice is added at most once for the lifetime of
    /// this object.
    /// </summary>
    private bool _keyNoticeShown;
    private bool _aiCorrected;

    /// <summary>
    /// Recreated per session in TryStart and disposed in FinalizeSession's finally block or in
    /// Dispose; OnSamples returns early when it is null.
    /// </summary>
    private VoiceActivityDetector? _vad;          // protégé par _vadGate
    private readonly object _vadGate = new();
    /// <summary>
    /// Accumulates samples across OnSamples calls until a full 512-sample block can be fed to the
    /// VAD; _blockFill counts the samples filled so far. Both are touched only under _vadGate.
    /// </summary>
    private readonly float[] _block = new float[VadBlockSize];
    private int _blockFill;

    // État de session porté par l'objet : un worker de l'ancienne
    // session ne touche jamais l'état de la suivante.
    // Tampon audio recyclé d'une session à l'autre.
    private float[]? _spareAudio = new float[AudioBufferSamples];
    /// <summary>
    /// Context of the current session. TryStart retires the previous one and installs a new one,
    /// and callbacks copy it into a local so that every check within one call sees the same
    /// context.
    /// </summary>
    private SessionContext? _ctx;
    /// <summary>
    /// Holds 0 or 1. PartialLoopCore sets it by compare-exchange so that at most one partial decode
    /// runs, and releases it in a finally block.
    /// </summary>
    private int _partialBusy;
    /// <summary>
    /// Global sample index where the segment still being spoken begins: first set to the
    /// first-speech index, then moved past each segment the VAD closes.
    /// </summary>
    private long _currentSegmentStart;   // le partiel couvre le segment en cours

    // VAD / timeouts
    private long _currentSessionId;
    /// <summary>
    /// Global sample index just after the last VAD block that reported speech; auto-stop measures
    /// silence from this point.
    /// </summary>
    private long _lastSpeechSample;
    /// <summary>
    /// Stays -1 until speech is seen; the partial loop, the continuous-mode duration cap and the
    /// full re-decode all test it before use.
    /// </summary>
    private long _firstSpeechSample = -1;   // Échantillon global au premier segment parlé
    private bool _speechSeen;
    private int _initialSilenceMs = DefaultInitialSilenceTimeoutMs;  // Par session
    private bool _addToHistory = true;           // Les instructions partent en Agent, pas en historique

    // Métriques RMS de la session, pour le diagnostic du niveau d'entrée
    private float _maxRms;
    /// <summary>
    /// Notice shown with the result; each source appends to it with " — " as the separator, e.g. a
    /// device notice followed by an injection notice.
    /// </summary>
    private string? _endNotice;

    /// <summary>
    /// Static, so session ids increase across all instances in the process and a stale id never
    /// matches a later session.
    /// </summary>
    private static long _sessionIdSequence;
    /// <summary>
    /// Starts set so that Dispose does not wait when no session has run; EndSession resets it and
    /// FinalizeSession sets it again in its finally block.
    /// </summary>
    private readonly ManualResetEventSlim _finalized = new(initialState: true);

    public TranscriptionSession(VoxLocal.Services.Logger log, StateMachine state, AudioCapture capture,
                                AudioDeviceManager devices, SpeechEngine engine, VoxLocal.Services.SettingsService settings,
                                TextInjector injector, VoxLocal.Services.HistoryService history)
    {
        _log = log; _state = state; _capture = capture; _devices = devices;
        _engine = engine; _settings = settings; _injector = injector; _history = history;
    }

    /// <summary>
    /// Raised from decode-chain threads with the whole accumulated text after each segment, but
    /// only while the context still allows publishing.
    /// </summary>
    public event Action<string>? AccumulatedTextChanged;
    /// <summary>
    /// Raised from the partial thread with the accumulated text and the partial text of the segment
    /// in progress.
    /// </summary>
    public event Action<string, string>? PartialTextChanged;
    /// <summary>
    /// Raised at the end of FinalizeSession from a pool thread; the error path raises it with empty
    /// text marked as cancelled.
    /// </summary>
    public event Action<SessionResult>? SessionEnded;

    /// <summary>Correcteur IA partagé avec l'orchestrateur (session d'instruction).</summary>
    public void AttachAiCorrector(VoxLocal.Services.AiRewriteService corrector)
    {
        _aiCorrector = corrector;
    }

    /// <summary>
    /// Set to true at the end of a successful TryStart and back to false only in ReleaseSession,
    /// after the workers return; while it is true, TryStart refuses a new session.
    /// </summary>
    public bool IsActive { get; private set; }

    /// <summary>
    /// Read through Interlocked so the 64-bit id is read atomically from any thread.
    /// </summary>
    public long CurrentSessionId => Interlocked.Read(ref _currentSessionId);

    /// <summary>Session d'instruction active (hors historique).</summary>
    public bool IsInstruction => !_addToHistory;

    /// <summary>
    /// A continuous session forces auto-stop, never ends on initial silence, trims standby audio
    /// and measures its duration cap from first speech.
    /// </summary>
    public bool IsContinuous { get; private set; }

    /// <param name="targetWindow">Fenêtre cible (mémorisée avant l'ouverture de l'overlay).</param>
    /// <param name="initialSilenceTimeoutMs">Délai d'abandon par session ;
    /// null = délai par défaut (15 s).</param>
    /// <param name="targetHasTextInput">Sonde capturée à l'appui du raccourci.
    /// Tranchée en fin de dictée — une non-résolution en ~600 ms maintient l'injection.</param>
    /// <returns>false si la session n'a pas pu démarrer (erreur annoncée).</returns>
    public bool TryStart(IntPtr targetWindow, bool clipboardFallbackIfNoTarget, out string? error,
                         int? initialSilenceTimeoutMs = null, bool forceAutoStop = false,
                         TranscriptionMode? mode = null, Task<bool>? targetHasTextInput = null,
                         bool addToHistory = true, bool continuous = false)
    {
        error = null;

        // Nouvelle session refusée — causes exclusives, avis non technique.
        error = RefuseNewSession(IsActive, _ctx?.HasLiveWorkers ?? false);
        // The refusal comes before any session field is touched, so a refused call leaves a
        // running or finalizing session intact.
        if (error is not null) return false;

        // Le chargement du moteur s'est soldé d'un échec — on le dit au lieu
        // de laisser transcrire en silence.
        if (!_engine.IsLoaded)
        {
            error = _engine.LoadFailureMessage ?? Loc.T("Dictee_MoteurNonCharge");
            return false;
        }

        var dev = _devices.Resolve(_settings.Current.Audio);
        if (dev.Device is null)
        {
            error = Loc.T("Dictee_AucunMicro");
            _state.TryTransition(AppState.Error, "aucun micro");
            return false;
        }
        if (dev.Kind == DeviceResolutionKind.ByNameIdUpdated) _settings.Save();

        _addToHistory = addToHistory;

        // The state machine must accept Listening; if it rejects the transition, the call fails
        // before the id, the context or the VAD are created.
        if (!_state.TryTransition(AppState.Listening, "début de session"))
        {
            error = Loc.F("Dictee_EtatIncompatible_Format", _state.State);
            return false;
        }

        // The new id is published before the new context exists, so from here on CancelSession
        // calls that carry the previous id are ignored.
        var id = Interlocked.Increment(ref _sessionIdSequence);
        Interlocked.Exchange(ref _currentSessionId, id);

        _targetWindow = targetWindow;
        _clipboardFallback = clipboardFallbackIfNoTarget;
        _targetHasTextInput = targetHasTextInput;
        _initialSilenceMs = initialSilenceTimeoutMs ?? DefaultInitialSilenceTimeoutMs;
        _forceAutoStop = forceAutoStop || continuous;
        IsContinuous = continuous;
        _mode = mode ?? _settings.Current.Transcription.DefaultMode;
        // The previous context is retired before it is replaced; its buffer returns to the spare
        // slot only through the recycle step of finalization.
        _ctx?.Retire();
        // Takes the spare buffer and leaves null in its place, so two sessions never hold the same
        // array; a new 912000-sample array is allocated when no spare is available.
        var ctx = new SessionContext(id, Interlocked.Exchange(ref _spareAudio, null) ?? new float[AudioBufferSamples]);
        _ctx = ctx;
        // These counters are reset here because the VAD block accumulator and the speech markers
        // live on this object, not on the context.
        _blockFill = 0;
        _lastSpeechSample = 0;
        _firstSpeechSample = -1;
        _speechSeen = false;
        _maxRms = 0f;
        _aiCorrected = false;
        _endNotice = dev.UserNotice;

        _sessionCts?.Dispose();
        _sessionCts = new CancellationTokenSource();

        // The VAD is disposed and replaced under the gate, so OnSamples never feeds a disposed
        // instance.
        lock (_vadGate)
        {
            _vad?.Dispose();
            _vad = _engine.CreateVad(_settings.Current.Audio.SilenceDurationMs);
        }

        _currentSegmentStart = 0;
        _partialBusy = 0;
        // Handlers are attached before Start so that no early callback is missed; on failure they
        // are detached, and the buffer goes back to the spare slot only if that slot is empty.
        _capture.SamplesAvailable += OnSamples;
        _capture.CaptureStopped += OnCaptureLost;
        try
        {
            _capture.Start(dev.Device);
        }
        catch (Exception ex)
        {
            _capture.SamplesAvailable -= OnSamples;
            _capture.CaptureStopped -= OnCaptureLost;
            _ctx = null; Interlocked.CompareExchange(ref _spareAudio, ctx.Audio, null);   // tampon rendu au recyclage
            _log.Error("Échec du démarrage de la capture", ex);
            _state.TryTransition(AppState.Idle, "échec de capture");
            error = Loc.T("Dictee_MicroImpossible");
            return false;
        }

        // Mode mémoire réduite = pas de worker partiel
        if (_settings.Current.Transcription.ShowPartialText && !_settings.Current.Transcription.LowMemoryMode)
        {
            // The partial thread receives this context explicitly, so it keeps checking the stop
            // flags of its own session even after a new session replaces _ctx.
            var thread = new Thread(() => PartialLoop(ctx)) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "VoxLocal.Partials" };
            ctx.PartialThread = thread;
            ctx.EnterWorker();   // Le worker est dans le total sitôt démarré
            thread.Start();
        }

        IsActive = true;
        _log.Info("Session de dictée démarrée.");
        return true;
    }

    private void PartialLoop(SessionContext ctx)
    {
        try
        {
            PartialLoopCore(ctx);
        }
        finally
        {
            ctx.LeaveWorker();
        }
    }

    // Décodage partiel périodique du segment en cours
    private void PartialLoopCore(SessionContext ctx)
    {
        while (!ctx.PartialLoopStop && !ctx.StopRequested)
        {
            // The time elapsed since the first spoken sample sets the interval: e.g. 15 s of
            // speech gives 1000 ms, while 30 s gives -1, so the loop sleeps 500 ms and skips
            // decoding.
            long sinceSpeechMs = 0;
            if (_speechSeen && _firstSpeechSample >= 0)
                sinceSpeechMs = (ctx.SessionSamples - _firstSpeechSample) * 1000 / AudioCapture.TargetSampleRate;
            // PP-9 : < 12 s = config utilisateur, 12-25 s = 1000 ms, au-delà = plus de partiel
            int delay = sinceSpeechMs < 12000
                ? _settings.Current.Transcription.PartialIntervalMs
                : sinceSpeechMs < 25000 ? 1000 : -1;

            Thread.Sleep(delay < 0 ? 500 : delay);
            if (ctx.PartialLoopStop || ctx.StopRequested) break;
            // Nothing is decoded before speech is seen or beyond 25 s; the loop keeps polling only
            // so that it notices a stop.
            if (!_speechSeen || delay < 0) continue;

            if (Interlocked.CompareExchange(ref _partialBusy, 1, 0) == 0)
            {
                try
                {
                    long start, end, audioBase;
                    // The bounds are read under the gate because OnSamples advances SessionSamples
                    // and AudioBase there; the copy itself happens outside the gate.
                    lock (_vadGate)
                    {
                        audioBase = ctx.AudioBase;
                        // The start is clamped to AudioBase, since samples before it are no longer
                        // in the buffer.
                        start = Math.Max(audioBase, _currentSegmentStart);
                        end = Math.Min(ctx.SessionSamples, audioBase + ctx.Audio.Length);
                    }
                    // Global sample positions become buffer offsets by subtracting AudioBase.
                    var chunk = CopyPartialChunk(ctx.Audio, start - audioBase, end - audioBase);
                    // Under 8000 samples (0.5 s) no partial is decoded; continue still runs the
                    // finally block that clears the busy flag.
                    if (chunk is null) continue;
                    DecodePartialInto(ctx, _engine, chunk, PartialTextChanged);
                }
                catch (Exception ex)
                {
                    _log.Error("Échec d'un décodage partiel", ex);
                }
                finally
                {
                    Interlocked.Exchange(ref _partialBusy, 0);
                }
            }
        }
    }

    // Une publication en vol ne peut pas rattraper le stop.
    internal static void DecodePartialInto(SessionContext ctx, ISpeechDecoder decoder,
                                           float[] chunk, Action<string, string>? publish)
    {
        // Permission to publish is checked after the decode, because the decode can outlast a stop
        // that arrives in the meantime.
        var text = decoder.DecodePartial(chunk);
        if (text is not { Length: > 0 }) return;
        if (!ctx.CanPublishPartial) return;
        publish?.Invoke(ctx.Accumulated, text);
    }

    /// <summary>
    /// The buffer may be reused only when no partial thread can still read it and no queued decode
    /// can still touch the session.
    /// </summary>
    internal static bool CanRecycleAudio(bool partialThreadJoined, bool decodeChainCompleted)
        => partialThreadJoined && decodeChainCompleted;

    // Refus des causes exclusives
    internal static string? RefuseNewSession(bool sessionActive, bool previousWorkersInFlight)
    {
        // An active session gives the session-in-progress notice; an inactive one whose previous
        // workers are still running gives the engine-busy notice; otherwise null allows the start.
        if (!sessionActive)
        {
            if (!previousWorkersInFlight) return null;
            return Loc.T("Dictee_MoteurOccupe");
        }
        return Loc.T("Dictee_SessionEnCours");
    }

    /// <summary>
    /// True only when the decode chain timed out on a session that was not cancelled; a timeout on
    /// a cancelled session is only logged.
    /// </summary>
    internal static bool IsPartialRecovery(bool decodeChainDrained, bool cancelled)
        => !decodeChainDrained && !cancelled;

    internal static string? PartialRecoveryNotice(string? current, bool partial)
    {
        if (!partial) return current;
        return WithNotice(current, Loc.T("Dictee_TranscriptionPartielle"));
    }

    internal static bool ShouldDeliver(bool cancelled, string text) => !cancelled && text.Length > 0;

    /// <summary>
    /// Example: null plus "B" gives "B", while "A" plus "B" gives "A — B".
    /// </summary>
    internal static string? WithNotice(string? current, string added)
        => string.IsNullOrEmpty(current) ? added : $"{current} — {added}";

    internal static float[]? CopyPartialChunk(float[] sessionAudio, long start, long end)
    {
        // start and end are buffer offsets; a span shorter than 8000 samples, including an empty
        // or negative one, returns null.
        var len = (int)(end - start);
        if (len < 8000) return null;
        var chunk = new float[len];
        Array.Copy(sessionAudio, (int)start, chunk, 0, len);
        return chunk;
    }

    internal static void CompactLohOnce()
    {
        // CompactOnce makes the next full collection compact the large object heap, where the
        // 912000-float session buffers live; the runtime then resets the mode to its default.
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode
            = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect();
    }

    internal static long ApplyStandbyTrim(float[] audio, long audioBase, long sessionSamples,
                                          long thresholdSamples, long keepSamples)
    {
        // Example: with base 0, 480000 samples seen, a threshold of 480000 and 24000 to keep, the
        // last 24000 samples move to index 0 and 456000 becomes the new base. Below the threshold
        // the base is returned unchanged.
        if (sessionSamples - audioBase < thresholdSamples) return audioBase;
        var newBase = sessionSamples - keepSamples;
        Array.Copy(audio, (int)(newBase - audioBase), audio, 0, (int)keepSamples);
        return newBase;
    }

    /// <summary>
    /// True only when armed is set, the setting is enabled and the session was not cancelled.
    /// </summary>
    internal static bool ShouldRearmContinuous(bool armed, bool settingEnabled, bool cancelled)
        => armed && settingEnabled && !cancelled;

    /// <summary>Arrêt utilisateur : décode ce qui a été dit, ou annule direct si silence.</summary>
    public void RequestStop()
    {
        // With speech, the session is decoded and no notice is added; with no speech, it ends
        // without decoding and reports that nothing was heard.
        if (!IsActive) return;
        EndSession(_speechSeen ? null : Loc.T("Dictee_AucuneParole"),
                   _speechSeen, "arrêt demandé");
    }

    /// <summary>Annulation : rien n'est injecté. notice vide = avis d'annulation par défaut.</summary>
    public void Cancel(string notice = "")
    {
        if (!IsActive) return;
        // The context is marked cancelled before EndSession, so finalization skips the VAD flush
        // and the re-decode and empties the text; the token cancel also reaches an AI request in
        // flight.
        _ctx?.MarkCancelled();
        try { _sessionCts?.Cancel(); } catch (ObjectDisposedException) { /* Dispose concurrent */ }
        EndSession(AvisAnnulation(notice), decode: false, reason: "annulation");
    }

    /// <summary>
    /// An empty string maps to the default cancel notice, null adds no new notice, and any other
    /// text is used as it is.
    /// </summary>
    internal static string? AvisAnnulation(string? notice) => notice == "" ? Loc.T("Dictee_Annulee") : notice;

    /// <summary>Annulation visée par identité de session — une annulation tardive est ignorée.</summary>
    /// <param name="sessionId">Identité de la session cible capturée à l'armement du clic.</param>
    public void CancelSession(long sessionId, string notice = "")
    {
        if (CurrentSessionId != sessionId)
        {
            _log.Info($"Annulation tardive ignorée : la session {sessionId} n'est plus la session en cours.");
            return;
        }

        Cancel(notice);
    }

    /// <summary>
    /// Change la fenêtre cible d'une session en cours.
    /// La sonde de champ de saisie est retargetée sur la nouvelle cible.
    /// </summary>
    public void Retarget(IntPtr targetWindow, Task<bool>? targetHasTextInput)
    {
        // Changes are ignored once a stop has been requested, because finalization may already be
        // reading the target.
        if (!IsActive || _ctx is null || _ctx.StopRequested) return;
        _targetWindow = targetWindow;
        _targetHasTextInput = targetHasTextInput;
    }

    // ---------------------------------------------------------------- audio

    private void OnSamples(float[] buffer, int count)
    {
        var ctx = _ctx;                              // Snapshot — Dispose peut poser null
        // Samples that arrive after a stop request are dropped.
        if (ctx is null || ctx.StopRequested) return;

        // RMS de la session au moment du pull, pour le diagnostic de niveau
        var rms = _capture.RmsLevel;
        if (rms > _maxRms) _maxRms = rms;

        lock (_vadGate)
        {
            var vad = _vad;
            if (vad is null) return;
            // on indexe par offset absolu moins la base du tampon
            var localIdx = ctx.SessionSamples - ctx.AudioBase;
            // Once the buffer is full, further samples are no longer stored, but the VAD below
            // still receives them, so segments are still detected.
            if (localIdx < ctx.Audio.Length)
            {
                int keep = (int)Math.Min(count, ctx.Audio.Length - localIdx);
                Array.Copy(buffer, 0, ctx.Audio, localIdx, keep);
            }

            // Example: with 500 samples already in the block and count 100, take is 12, the block
            // fills and is fed, i becomes 11, and the next pass starts at 12 with 88 samples to
            // take.
            for (int i = 0; i < count; i++)
            {
                int take = Math.Min(VadBlockSize - _blockFill, count - i);
                Array.Copy(buffer, i, _block, _blockFill, take);
                _blockFill += take;
                i += take - 1;                      // le for-increment compense
                if (_blockFill == VadBlockSize)
                {
                    vad.AcceptWaveform(_block);
                    _blockFill = 0;
                    if (vad.IsSpeechDetected())
                    {
                        // i + 1 is the number of buffer samples consumed so far, and
                        // SessionSamples has not yet advanced for this buffer, so the sum is the
                        // global index just after the block.
                        _lastSpeechSample = ctx.SessionSamples + (i + 1);
                        if (!_speechSeen)
                        {
                            _speechSeen = true;
                            // 8 000 échantillons (500 ms) d'amorce avant la détection
                            _firstSpeechSample = Math.Max(0, ctx.SessionSamples + (i + 1) - 8000);
                            // Partials of the first segment start at this pre-rolled index; e.g. a
                            // detection ending at sample 5512 gives max(0, -2488) = 0.
                            _currentSegmentStart = _firstSpeechSample;
                            _state.TryTransition(AppState.Speaking,
                                $"parole détectée (RMS {_capture.RmsLevel:F3})");
                        }
                    }
                }
            }

            // Segments are drained before SessionSamples advances, so post-padding stops at the
            // audio counted before this buffer.
            DrainClosedSegmentsLocked(ctx, vad);

            ctx.SessionSamples += count;

            // Session continue sans parole : le tampon est rogné au-delà de 30 s.
            if (IsContinuous && !_speechSeen)
                ctx.AudioBase = ApplyStandbyTrim(ctx.Audio, ctx.AudioBase, ctx.SessionSamples,
                    StandbyTrimThresholdSamples, StandbyKeepSamples);
        }

        // Timeouts are checked outside the gate, since EndSession may be called from here on the
        // capture thread.
        EvaluateTimeouts(ctx);
    }

    // Les segments clos par le VAD sont extraits avec leurs marges et mis en file de décodage.
    private void DrainClosedSegmentsLocked(SessionContext ctx, VoiceActivityDetector vad)
    {
        // Closed segments are popped in order; a segment whose start lies outside the stored audio
        // falls back to the VAD's own samples, without padding.
        while (!vad.IsEmpty())
        {
            var seg = vad.Front();
            var padded = ExtractPaddedLocked(ctx, seg.Start, seg.Samples.Length) ?? seg.Samples;
            // The next partial decode starts right after this segment.
            _currentSegmentStart = (long)seg.Start + seg.Samples.Length;
            vad.Pop();
            if (!ctx.StopRequested && _speechSeen)
                _state.TryTransition(AppState.Speaking,
                    $"segment clos ({padded.Length / (double)AudioCapture.TargetSampleRate:F1} s)");

            QueueSegmentDecode(ctx, padded);
        }
    }

    private static float[]? ExtractPaddedLocked(SessionContext ctx, long segmentStart, int segmentLength)
    {
        var end = Math.Min(ctx.SessionSamples, ctx.AudioBase + ctx.Audio.Length);
        // Returns null when the segment start precedes AudioBase or lies beyond the stored audio.
        if (segmentStart < ctx.AudioBase || segmentStart >= end) return null;
        int padPre = SegmentPadPreMs * 16;
        int padPost = SegmentPadPostMs * 16;
        // Example: with base 0, 200000 samples stored and a segment at 100000 lasting 32000, start
        // is 96000 and stop is 134400, so 38400 samples are copied.
        long start = Math.Max(ctx.AudioBase, segmentStart - padPre);
        long stop = Math.Min(end, segmentStart + segmentLength + padPost);
        var n = (int)(stop - start);
        if (n <= 0) return null;
        var buf = new float[n];
        Array.Copy(ctx.Audio, (int)(start - ctx.AudioBase), buf, 0, n);
        return buf;
    }

    // Les segments sont décodés l'un après l'autre sur une chaîne de tâches.
    private void QueueSegmentDecode(SessionContext ctx, float[] samples)
    {
        QueueSegmentInto(ctx, _engine, samples, AccumulatedTextChanged, _log);
    }

    internal static Task QueueSegmentInto(SessionContext ctx, ISpeechDecoder decoder,
                                          float[] samples, Action<string>? publish,
                                          VoxLocal.Services.Logger log)
    {
        // The worker is counted before the continuation is scheduled, so a decode that is queued
        // but not yet started already keeps the session from being released.
        ctx.EnterWorker();
        // Each decode is chained after the previous one, so segments are decoded one at a time and
        // appended in order; ContinueWith runs whether or not the previous task faulted.
        var next = ctx.DecodeChain.ContinueWith(_ =>
        {
            try { DecodeSegmentInto(ctx, decoder, samples, publish, log); }
            finally { ctx.LeaveWorker(); }
        }, TaskScheduler.Default);
        ctx.DecodeChain = next;
        return next;
    }

    internal static void DecodeSegmentInto(SessionContext ctx, ISpeechDecoder decoder,
                                           float[] samples, Action<string>? publish,
                                           VoxLocal.Services.Logger log)
    {
        try
        {
            var sw = Stopwatch.StartNew();
            var text = decoder.DecodeFinal(samples);
            log.Info($"Segment décodé : {samples.Length / (double)AudioCapture.TargetSampleRate:F1} s " +
                     $"d'audio → {text.Length} caractères en {sw.ElapsedMilliseconds} ms");
            // Empty text is neither appended nor published.
            if (text.Length == 0) return;
            var acc = ctx.AppendSegment(text);
            // The text is appended even when publishing is no longer allowed; in that case only
            // the event is suppressed.
            if (ctx.CanPublishAccumulated) publish?.Invoke(acc);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so one failing segment does not fault the chain
            // for the segments after it.
            log.Error("Échec du décodage d'un segment", ex);
        }
    }

    // ---------------------------------------------------------- timeouts

    private void EvaluateTimeouts(SessionContext ctx)
    {
        if (ctx.StopRequested) return;
        // Samples convert to milliseconds as samples * 1000 / 16000; for example, 240000 samples
        // is 15000 ms.
        var elapsedMs = ctx.SessionSamples * 1000 / AudioCapture.TargetSampleRate;

        if (!_speechSeen)
        {
            // A continuous session waits indefinitely for speech.
            if (!IsContinuous && elapsedMs >= _initialSilenceMs)
                EndSession(Loc.T("Dictee_AucuneParole"), decode: false,
                           $"silence initial ({_initialSilenceMs / 1000} s)");
            return;
        }

        // En session continue, le plafond de durée se mesure depuis la première parole.
        var speechMs = IsContinuous
            ? (ctx.SessionSamples - Math.Max(0, _firstSpeechSample)) * 1000 / AudioCapture.TargetSampleRate
            : elapsedMs;
        // Continuous example: first speech at 160000 with 1040000 samples seen gives 880000
        // samples, which is 55000 ms and ends the session.
        if (speechMs >= MaxSessionMs)
            EndSession(Loc.T("Dictee_TropLongue"), decode: true, "durée maximale de session (55 s)");
        else
        {
            var dict = _settings.Current.Transcription;
            if (dict.AutoStopEnabled || _forceAutoStop)
            {
                // Example: with AutoStopSilenceMs at 2000, the session ends once 32000 samples
                // have arrived after the last speech block.
                var silenceMs = (ctx.SessionSamples - _lastSpeechSample) * 1000 / AudioCapture.TargetSampleRate;
                if (silenceMs >= dict.AutoStopSilenceMs) EndSession(null, decode: true, "arrêt automatique (silence)");
            }
        }
    }

    /// <summary>
    /// Decoding runs only if something was said before the device was lost.
    /// </summary>
    private void OnCaptureLost(Exception ex)
        => EndSession(Loc.T("Dictee_MicroDeconnecte"), decode: _speechSeen, "périphérique perdu");

    // ---------------------------------------------------- fin de session

    /// <param name="notice">Avis à afficher à la fin de session (null = aucun).</param>
    private void EndSession(string? notice, bool decode, string reason)
    {
        var ctx = _ctx;
        // Only the caller accepted by TryRequestStop goes on to finalize; every other caller
        // returns here.
        if (ctx is null || !ctx.TryRequestStop()) return;
        // A null notice keeps whatever notice the session already holds, such as the device
        // notice.
        if (notice is not null) _endNotice = notice;

        _finalized.Reset();                          // Avant plus rien
        // Stops the partial loop and detaches the capture handlers, so no new samples or segments
        // enter the context during finalization.
        ctx.PartialLoopStop = true;
        _capture.SamplesAvailable -= OnSamples;
        _capture.CaptureStopped -= OnCaptureLost;

        if (decode) _state.TryTransition(AppState.Processing, reason);
        else _log.Info($"Fin de session sans décodage ({reason}).");

        // La finalisation s'exécute sur le pool, pas sur le thread appelant.
        _ = Task.Run(() => FinalizeSession(ctx, decode));
    }

    private async Task FinalizeSession(SessionContext ctx, bool decode)
    {
        var partialJoined = false;
        try
        {
            var pt = ctx.PartialThread;
            // The partial thread gets 500 ms to exit; if it does not, the reference is kept and
            // the buffer is not recycled.
            partialJoined = pt is null || pt.Join(500);
            if (partialJoined) ctx.PartialThread = null;   // Thread arrêté libère la référence
            _capture.Stop();

            if (decode && !ctx.Cancelled)
            {
                lock (_vadGate)
                {
                    var vad = _vad;
                    if (vad is not null)
                    {
                        // A partial block is zero-padded to 512 samples so the VAD sees the tail;
                        // e.g. 200 filled samples means 312 zeros.
                        if (_blockFill > 0)
                        {
                            Array.Clear(_block, _blockFill, VadBlockSize - _blockFill);
                            vad.AcceptWaveform(_block);
                            _blockFill = 0;
                        }
                        vad.Flush();                      // parole en cours → segment clos
                        DrainClosedSegmentsLocked(ctx, vad);
                    }
                }
            }

            // Waits up to 30 s for every queued segment decode; the result decides between a
            // normal end and partial recovery.
            var drained = ctx.DecodeChain.Wait(TimeSpan.FromSeconds(30));
            if (IsPartialRecovery(drained, ctx.Cancelled))
            {
                _log.Warn("File de décodage non drainée après 30 s — " +
                          "transcription partielle.");
                ctx.MarkPartialRecovery();
                _endNotice = PartialRecoveryNotice(_endNotice, partial: true);
            }
            else if (!drained)
            {
                _log.Warn("File de décodage non drainée après 30 s (session annulée).");
            }

            var text = ctx.Accumulated.Trim();

            // En session continue, la durée couvre la dictée, pas l'attente
            double audioSeconds =
                (IsContinuous
                    ? (_speechSeen && _firstSpeechSample >= 0 ? ctx.SessionSamples - _firstSpeechSample : 0)
                    : ctx.SessionSamples) / (double)AudioCapture.TargetSampleRate;

            // Diagnostic du niveau d'entrée
            _log.Info($"RMS max de la session : {_maxRms:F3} (gain auto ×{_capture.CurrentAgcGain:F1}) — " +
                      $"parole détectée : {(_speechSeen ? "oui" : "non")}");

            // Redécodage intégral jusqu'à 20 s d'audio ; au-delà,
            // texte segmenté conservé. L'audio est relu sous le gate.
            if (decode && !ctx.Cancelled && _speechSeen && _firstSpeechSample >= 0)
            {
                // The span from first speech to the last stored sample is re-decoded in one pass
                // when it fits within 20 s, and a non-empty result replaces the segmented text.
                var end = Math.Min(ctx.SessionSamples, ctx.AudioBase + ctx.Audio.Length);
                var firstSpeech = Math.Clamp(_firstSpeechSample, ctx.AudioBase, end);   // Bornage par audioBase
                var n = (int)(end - firstSpeech);
                if (n > 0 && n <= FullRedecodeMaxSeconds * AudioCapture.TargetSampleRate)
                {
                    try
                    {
                        var buf = new float[n];
                        // The copy is made under the gate; the decode itself runs outside it.
                        lock (_vadGate) Array.Copy(ctx.Audio, (int)(firstSpeech - ctx.AudioBase), buf, 0, n);
                        var sw = Stopwatch.StartNew();
                        var full = _engine.DecodeFinal(buf);
                        _log.Info($"Redécodage intégral : {n / (double)AudioCapture.TargetSampleRate:F1} s " +
                                  $"→ {full.Length} caractères en {sw.ElapsedMilliseconds} ms");
                        if (full.Length > 0) text = full;
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Échec du redécodage intégral — texte segmenté conservé", ex);
                    }
                }
            }

            // A cancel that arrives during finalization still discards all text.
            if (ctx.Cancelled) text = "";

            if (text.Length > 0)
            {
                // Post-processing uses the mode chosen at start together with the current
                // settings.
                text = TranscriptPostProcessor.Process(text, _mode, _settings.Current, out var report);
                if (report.HasChanges)
                {
                    _log.Info($"Post-traitement ({_mode}) : {report}.");
                }
            }

            // Correction contextuelle IA — une instruction n'est jamais réécrite
            if (text.Length > 0 && !ctx.Cancelled)
                text = ApplyAiCorrection(text);

            // Stays None when nothing is delivered: the session was cancelled, the text is empty,
            // or no target accepts it and there is no clipboard fallback.
            var delivery = TextDelivery.None;
            if (ShouldDeliver(ctx.Cancelled, text))
                {
                    // History is written before delivery, so the text is kept even if the
                    // injection step fails.
                    if (_addToHistory) _history.Add(text, audioSeconds);

                    // La sonde du champ de saisie n'est consultée que s'il y a une cible.
                    if (_targetWindow != IntPtr.Zero && TargetAcceptsText())
                    {
                        _state.TryTransition(AppState.Injecting, "insertion du texte");
                        var report = await _injector.InjectAsync(text, _targetWindow,
                            _settings.Current.Behavior.PreserveClipboard, ForegroundPolicy.Reactivate).ConfigureAwait(false);
                        // Any outcome other than Injected is reported as undelivered (the text
                        // stays in the clipboard).
                        delivery = report.Outcome == InjectionOutcome.Injected
                            ? TextDelivery.Inserted : TextDelivery.Undelivered;
                        // Jamais sans avis : le texte est dans le presse-papiers.
                        if (report.UserNotice is not null)
                            _endNotice = _endNotice is null ? report.UserNotice : $"{_endNotice} — {report.UserNotice}";
                    }
                    else if (_clipboardFallback)
                    {
                        // Texte dans le presse-papiers quand aucune cible ne le reçoit
                        await _injector.CopyToClipboardAsync(text).ConfigureAwait(false);
                        delivery = TextDelivery.ClipboardOnly;
                        var avis = Loc.T("Dictee_TexteCopieSansCible");
                        _endNotice = _endNotice is null ? avis : $"{_endNotice} — {avis}";
                    }
                }

            // Idle is requested before SessionEnded is raised.
            _state.TryTransition(AppState.Idle,
                text.Length > 0
                    ? $"session terminée — {text.Length} caractères, {audioSeconds:F1} s d'audio"
                    : "session terminée — texte vide");

            // Id de session porté par le résultat
            SessionEnded?.Invoke(new SessionResult(text, audioSeconds, ctx.Cancelled, _endNotice,
                delivery, _aiCorrected, ctx.Id, ctx.PartialRecovery));
        }
        catch (Exception ex)
        {
            // Any failure during finalization reports an empty, cancelled result and moves the
            // state to Error; the finally block still runs the cleanup.
            _log.Error("Échec de la fin de session", ex);
            _state.TryTransition(AppState.Error, "fin de session");
            SessionEnded?.Invoke(new SessionResult("", 0, true, "Erreur interne — voir le journal", TextDelivery.None, false, ctx.Id, false));
        }
        finally
        {
            lock (_vadGate)
            {
                // The VAD is disposed here, so the next TryStart creates a fresh one.
                _vad?.Dispose();
                _vad = null;
                if (CanRecycleAudio(partialJoined, ctx.DecodeChain.IsCompleted))
                {
                    // l'audio de la session est effacé avant recyclage du tampon
                    Array.Clear(ctx.Audio, 0, (int)Math.Min(ctx.SessionSamples - ctx.AudioBase, ctx.Audio.Length));
                    Interlocked.CompareExchange(ref _spareAudio, ctx.Audio, null);
                }
                else
                {
                    _log.Warn("Worker attardé — tampon audio laissé à sa session, non recyclé.");
                }
            }

            // Runs after every finalization, including failed ones.
            CompactLohOnce();

            if (ctx.HasLiveWorkers)
            {
                _log.Warn($"{ctx.LiveWorkers} worker(s) attardé(s) — session maintenue " +
                          "en finalisation, moteur indisponible jusqu'à leur retour.");
            }
            // ReleaseSession is handed to the context to run once its workers have drained; that
            // is where IsActive becomes false, so a late worker keeps the engine reserved.
            ctx.OnWorkersDrained(ReleaseSession);
            _finalized.Set();
        }
    }

    // La session se libère quand tous ses workers sont revenus.
    private void ReleaseSession(SessionContext ctx)
    {
        IsActive = false;
        if (ctx.PartialRecovery)
            _log.Info($"Worker attardé revenu — session {ctx.Id} libérée, moteur à nouveau disponible.");
    }

    /// <summary>
    /// Correction IA — repli automatique sur le texte brut, jamais une erreur.
    /// </summary>
    private string ApplyAiCorrection(string text)
    {
        var svc = _aiCorrector;
        if (svc is null) return text;
        // ShouldAutoCorrect checks the settings, the availability of the service, whether this is
        // an instruction session, and the text before any request is made.
        if (!AiRewriteService.ShouldAutoCorrect(_settings.Current, svc.IsAvailable, _addToHistory, text))
            return text;

        try
        {
            // Appel synchrone : la finalisation tourne déjà en tâche de fond (Task.Run).
            var result = svc.CorrectAsync(text, _sessionCts?.Token ?? CancellationToken.None).GetAwaiter().GetResult();
            if (result.IsOk)
            {
                _aiCorrected = true;
                return result.Text;
            }

            // Only a missing key produces a notice, and only the first time; every other failure
            // returns the raw text without a notice.
            if (result.Status == AiRewriteStatus.NoKey && !_keyNoticeShown)
            {
                _keyNoticeShown = true;
                var notice = result.Message ?? Loc.T("Dictee_CorrectionImpossible");
                _endNotice = _endNotice is null ? notice : $"{_endNotice} — {notice}";
            }
            return text;
        }
        catch (Exception ex)
        {
            _log.Error("Correction IA : échec inattendu — texte brut conservé", ex);
            return text;
        }
    }

    /// <summary>
    /// Sonde du champ de saisie lancée à l'appui du raccourci.
    /// Une non-résolution en ~600 ms maintient l'injection.
    /// </summary>
    /// <returns>Faux = aucun champ de saisie focalisé : afficher la bulle de note.</returns>
    private bool TargetAcceptsText()
    {
        if (_targetHasTextInput is null) return true;   // pas de sonde
        try
        {
            // A probe that is still unresolved after 600 ms, or that throws, counts as accepting
            // text; only a completed false result blocks injection.
            if (!_targetHasTextInput.Wait(TimeSpan.FromMilliseconds(600)))
            {
                _log.Warn("Sonde du champ de saisie non résolue — injection maintenue.");
                return true;   // maintien sur doute
            }

            if (_targetHasTextInput.Result) return true;
            _log.Info("Aucun champ de saisie focalisé au démarrage — bulle de note.");
            return false;
        }
        catch (Exception ex)
        {
            _log.Warn($"Sonde en échec ({ex.GetType().Name}) — injection maintenue.");
            return true;
        }
    }

    public void Dispose()
    {
        // An active session is cancelled first, so finalization starts before resources are
        // released.
        if (IsActive) Cancel("");
        // Waits up to 2 s for FinalizeSession to set the event.
        var finalized = _finalized.Wait(TimeSpan.FromSeconds(2));
        if (!finalized)
            _log.Warn("Fin de session non terminée après 2 s à la fermeture — libération forcée.");
        // The VAD is disposed even if finalization is still running; the gate prevents this from
        // overlapping a VAD call.
        lock (_vadGate)
        {
            _vad?.Dispose();
            _vad = null;
        }
        _sessionCts?.Dispose();
        _sessionCts = null;
        _ctx?.Retire();
        // l'événement n'est libéré que si la finalisation est terminée
        if (finalized) _finalized.Dispose();
    }
}
