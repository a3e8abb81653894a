/*
 * Runs the tray dictation process. OnStartup either runs one of three headless command-line modes
 * and shuts down, or takes a single-instance mutex, loads settings and builds the audio, engine,
 * session, AI and UI services in a fixed order. It then subscribes handlers to state changes,
 * hotkeys, low-level hooks and power events. Most handlers hop onto the UI thread with
 * Dispatcher.BeginInvoke before touching the flags they share: _continuousArmed, _speechSpeaking
 * and _selectionRewriteBusy. EnsureModelThenLoad then chooses onboarding, a repair download or a
 * background engine load, and a successful load moves the state to Idle and starts the pipe
 * server. TeardownOnce releases everything a single time, whichever of Quit, OnExit or the Windows
 * session end reaches it first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using H.NotifyIcon;
using VoxLocal.Core;
using VoxLocal.Models;
using VoxLocal.Native;
using VoxLocal.Resources;
using VoxLocal.Services;
using VoxLocal.UI;
using VoxLocal.UI.Glass;

namespace VoxLocal;

/// <summary>
/// Application entry point. Owns the tray icon, the hotkey window, the
/// single-instance mutex and the global exception handlers, and wires the services together.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Held for the whole process. TeardownOnce releases it only when _createdMutex is true,
    /// because ReleaseMutex throws on a mutex the thread does not own.
    /// </summary>
    private System.Threading.Mutex? _singleInstanceMutex;
    private bool _createdMutex;
    /// <summary>
    /// Set by the first TeardownOnce call so later callers return at once. TryShowUpdatePrompt also
    /// reads it so no prompt opens during shutdown.
    /// </summary>
    private bool _teardownDone;
    private Logger? _log;
    private SettingsService? _settings;
    private StateMachine? _state;
    private AudioDeviceManager? _devices;
    private AudioCapture? _capture;
    private SpeechEngine? _engine;
    private TextInjector? _injector;
    private HistoryService? _history;
    /// <summary>
    /// Shared by the hotkey handlers, the onboarding trial, the broker, the settings window and the
    /// power handlers. Its IsActive and Cancel are the common way to stop whatever dictation is
    /// running.
    /// </summary>
    private TranscriptionSession? _session;
    /// <summary>
    /// Wraps the session for callers that await a dictation result. The selection rewrite and the
    /// pipe server both go through it.
    /// </summary>
    private DictationBroker? _broker;
    private McpPipeServer? _pipeServer;
    private HotkeyManager? _hotkeys;
    private EscapeHook? _escapeHook;
    private WheelHook? _wheelHook;
    private CtrlTapHook? _ctrlTapHook;
    private PowerMonitor? _powerMonitor;

    // Reliquat de molette du crochet GLOBAL et instant du dernier cran : un geste
    // repris après une pause repart d'un reliquat neuf. Thread UI (WH_MOUSE_LL est posté là).
    private int _wheelResidu;
    /// <summary>
    /// Environment.TickCount of the previous wheel notch. OnGlobalWheelNotch compares it against a
    /// 500 ms gap to decide whether a notch starts a new gesture.
    /// </summary>
    private int _wheelTick;
    private ModelDownloader? _downloader;
    private UpdateService? _updateService;
    private SoundService? _sounds;
    private TaskbarIcon? _tray;
    private BadgeWindow? _badge;
    private NoteBubbleManager? _bubbles;
    private CredentialStore? _credentials;
    private AiRewriteService? _aiRewrite;
    private SpeechService? _speech;
    private AiPowerController? _aiPower;
    private ClaudeCodeAgent? _agent;
    private ActionService? _actions;
    private FavoritesService? _favorites;
    private FavoritesWindow? _favoritesWindow;
    private SettingsWindow? _settingsWindow;
    private UpdateWindow? _updateWindow;
    /// <summary>
    /// Set when the feed reports a version and read by TryShowUpdatePrompt, which may run much
    /// later, when the state next reaches Idle.
    /// </summary>
    private string? _updateAvailableVersion;
    /// <summary>
    /// Keeps the update prompt to one showing per run, even if the window is closed and the app
    /// returns to Idle again.
    /// </summary>
    private bool _updatePromptShown;
    /// <summary>
    /// Set only by the update window's restart callback, then passed to ApplyPendingOnExit during
    /// teardown.
    /// </summary>
    private bool _restartAfterUpdate;
    // Le canal de repli, seulement quand l'assemblage ne le porte pas — voir
    // UpdateFeedResolver.FromAssembly.
    private const string FallbackUpdateFeedUrl = "https://github.com/SoltaLio/SpeachToText/releases/latest/download";
    // Conflit de raccourci repéré au démarrage, avant que l'écran ⑤ du parcours ne soit là
    // pour l'afficher.
    private string? _conflitDeRaccourciAuDemarrage;
    // Pris par le premier signal qui voit le moteur disponible — modèle déjà présent au
    // démarrage ou installation d'à côté qui finit — pour ne chauffer qu'une fois. Interlocked
    // parce que les deux chemins passent par le thread d'interface, mais sans rien supposer.
    private int _chargementDuMoteurDemarre;
    // Le parcours, quand il est ouvert : il reçoit les appuis des raccourcis et l'état du moteur.
    private OnboardingWindow? _parcours;
    // The tray "Dicter" item — its hint follows the shortcut.
    private MenuItem? _dictateMenuItem;

    // Continuous mode — one flag: does a finishing session rearm. Armed AND disarmed
    // on the UI thread; read by the delivery hop back on the UI thread. No lock, same reasoning
    // as the activity flag: a stale read costs one keypress of latency.
    private bool _continuousArmed;
    // A read-aloud is playing — keeps the Escape hook installed past its session.
    private bool _speechSpeaking;
    // One selection rewrite at a time.
    private bool _selectionRewriteBusy;

    /// <summary>
    /// The order matters. Mode checks come before the mutex so headless runs never collide with a
    /// tray instance. The logger and exception handlers come before anything that can throw.
    /// Settings are loaded before language and appearance, which windows read at construction. The
    /// tray is created before the state handlers that update it. The model check is queued last on
    /// the dispatcher, so it runs only after OnStartup has returned.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Headless worker modes (CI) — run before the single-instance guard and before any UI.
        if (e.Args.Length >= 3 && e.Args[0] == "--transcribe")
        {
            // Argument 1 is the WAV path and argument 2 the output file. The headless method calls
            // Shutdown itself, and the return skips the rest of startup, including the mutex.
            RunHeadlessTranscribe(e.Args[1], e.Args[2]);
            return;
        }
        if (e.Args.Length >= 2 && e.Args[0] == "--selftest-correction")
        {
            RunHeadlessCorrectionSelfTest(e.Args[1]);
            return;
        }
        if (e.Args.Length >= 2 && e.Args[0] == "--selftest-puissance")
        {
            RunHeadlessPowerSelfTest(e.Args[1]);
            return;
        }

        // Single instance.
        _singleInstanceMutex = new System.Threading.Mutex(true, @"Local\VoxLocal.SingleInstance", out _createdMutex);
        // A second launch finds the named mutex already held and quits before any service or tray
        // icon exists. Its _createdMutex stays false, so its teardown does not try to release a
        // mutex it does not own.
        if (!_createdMutex)
        {
            Shutdown();
            return;
        }

        _log = new Logger();
        _log.Info("— Démarrage de Vox2AI —");
        // Installed right after the logger, so any later startup failure is logged instead of
        // being lost.
        InstallExceptionHandlers();
        GlassTheme.Initialize();

        _settings = new SettingsService(_log);
        // Loaded before anything reads _settings.Current. Every service below receives this same
        // SettingsService instance.
        _settings.Load();

        // Langue de l'interface — avant la construction des fenêtres : la base de
        // chaînes est lue au prochain accès.
        var culture = Loc.Appliquer(_settings.Current.Appearance.Language);
        // Loc.Appliquer returns the culture it actually applied, which can differ from the raw
        // setting, and that culture is what gets logged.
        _log.Info($"Langue de l'interface : {culture.Name}");

        // Apparence glass — le triple axe, lu AVANT la première fenêtre : les fenêtres
        // héritées du thème central s'appuient dessus.
        GlassEnvironment.SetMode(GlassEnvironment.ParseMode(_settings.Current.Appearance.GlassEffects));
        GlassEnvironment.SetAura(_settings.Current.Appearance.Aura);
        GlassEnvironment.SetTheme(GlassEnvironment.ParseTheme(_settings.Current.Appearance.Theme));
        _log.Info($"Apparence : {GlassEnvironment.Describe()}");

        // Core services are built before TranscriptionSession, which receives them all and
        // coordinates state, capture, devices, engine, injection and history.
        _state = new StateMachine(_log);
        _devices = new AudioDeviceManager(_log);
        _capture = new AudioCapture(_log);
        _engine = new SpeechEngine(_log);
        _injector = new TextInjector(_log);
        _history = new HistoryService(_log, _settings);

        _session = new TranscriptionSession(_log, _state, _capture, _devices, _engine, _settings, _injector, _history);
        // The broker gets the session and the UI Dispatcher. Both the selection rewrite and the
        // pipe server reach dictation through it.
        _broker = new DictationBroker(_session, Dispatcher, _log);

        // Created before the first StateChanged subscription, so UpdateTrayForState always has an
        // icon to change. The icon starts in its Loading form.
        CreateTrayIcon();
        _state.StateChanged += (_, args) => Dispatcher.BeginInvoke(() =>
        {
            // State changes can arrive on another thread, so this and every other StateChanged
            // handler below re-enter the UI thread before touching the tray, the badge or the
            // shared flags.
            UpdateTrayForState(args.To);
            // Update prompt while the system is at rest — not over a dictation in progress.
            if (args.To == AppState.Idle) TryShowUpdatePrompt();
        });

        // IA servie par un adaptateur OpenAI-compatible — aucune connexion
        // réseau à la création.
        _credentials = new CredentialStore(_log);
        // The provider list holds a single OpenAI-compatible adapter. Creating it opens no
        // connection.
        _aiRewrite = new AiRewriteService(_log, _settings, _credentials, new IAiProvider[]
        {
            new OpenAiCompatProvider(_log, _settings, _credentials),
        });

        // Speech read-aloud — read inside the bubbles.
        _speech = new SpeechService(_log, _settings, _credentials);

        // Power-up — renforçateur de l'IA.
        _aiPower = new AiPowerController(_log, _settings, _aiRewrite);
        // Attached once for the app's lifetime. TeardownOnce closes the shared HUD through
        // CloseShared.
        PowerHudWindow.Attach(_aiPower, _settings);
        // The session gets the AI rewrite service as its corrector. This is why _aiRewrite must
        // exist before the session's first dictation and before the bubbles are built.
        _session.AttachAiCorrector(_aiRewrite);
        _agent = new ClaudeCodeAgent(_log);
        _actions = new ActionService(_log, _settings, _agent);
        _favorites = new FavoritesService(_log);
        _bubbles = new NoteBubbleManager(_log, _settings, _injector, _broker, _aiRewrite, _actions, _aiPower, _favorites);
        // Delivery runs before ContinuousRearm inside the same UI-thread callback. The finished
        // text is therefore shown or notified before the next standby session is started.
        _session.SessionEnded += result => Dispatcher.BeginInvoke(() => { OnSessionDelivered(result); ContinuousRearm(result); });
        _sounds = new SoundService(_log, _settings);
        // In continuous mode the tones mark the start and end of speech; otherwise the start and
        // end of listening.
        _state.StateChanged += (_, args) => Dispatcher.BeginInvoke(() =>
        {
            // Trace for continuous mode: a standby at Listening makes no sound, Listening→Speaking
            // plays the start tone, and Speaking→Processing plays the end tone. In simple mode,
            // Idle→Listening plays start and Listening→Processing plays end.
            if (_continuousArmed)
            {
                if (args is { From: AppState.Listening, To: AppState.Speaking }) _sounds.PlayStart();
                else if (args is { From: AppState.Speaking, To: AppState.Idle or AppState.Processing or AppState.Error })
                    _sounds.PlayEnd();
            }
            else if (args is { From: AppState.Idle, To: AppState.Listening }) _sounds.PlayStart();
            else if (args is { From: AppState.Listening or AppState.Speaking, To: AppState.Idle or AppState.Processing or AppState.Error })
                _sounds.PlayEnd();
            // Reads pause during a session and resume at its end.
            if (args.To == AppState.Listening) _speech.Suspend();
            else if (args.To == AppState.Idle) _speech.Resume();
        });
        // The floating badge.
        _badge = new BadgeWindow(_log, _settings, _state, _capture, _session, _aiPower);
        // EnsureHandle creates the badge's Win32 handle now without showing the window.
        new System.Windows.Interop.WindowInteropHelper(_badge).EnsureHandle();
        _badge.StandbyCloseRequested += () =>
        {
            // Continuous mode armed, cross pressed — back to the simple state.
            if (_continuousArmed) ToggleContinuous();
        };

        // Activity channel: claim on the FIRST label (fade-in), later labels are
        // freezes, null releases. The flag lives on this main thread, like the gesture handlers.
        var activityLit = false;
        // Trace: labels A, then B, then null. A calls ShowActivity and sets the flag, B only calls
        // UpdateActivity, and null calls ClearActivity and resets the flag. The next label after
        // null fades in again.
        _bubbles.ActivityChanged += label =>
        {
            if (label is null)
            {
                activityLit = false;
                _badge?.ClearActivity();
            }
            else if (activityLit) _badge?.UpdateActivity(label);
            else
            {
                activityLit = true;
                _badge?.ShowActivity(label, "Glass.State.Processing");
            }
        };

        _hotkeys = new HotkeyManager(_log);
        _hotkeys.HotkeyPressed += id =>
        {
            // Onboarding in progress: its screens take the chord, dictation and retouch must
            // wait their turn.
            if (_parcours is not null) { _parcours.SignalerAppui(id); return; }
            // The ids map to actions here: dictation, selection rewrite and continuous mode.
            // Registration below, the onboarding screens and the settings
            // window's close handler use the same ids.
            if (id == HotkeyManager.DictationId) ToggleDictation();
            else if (id == HotkeyManager.SelectionRewriteId) StartSelectionRewrite();
            else if (id == HotkeyManager.ContinuousId) ToggleContinuous();
        };
        // A refusal leaves dictation without a hotkey, but startup goes on. The conflict text is
        // kept so the onboarding hotkey screen can show it if onboarding opens.
        if (!_hotkeys.TryRegister(HotkeyManager.DictationId, _settings.Current.Hotkey.Modifiers, _settings.Current.Hotkey.VirtualKey, out var initialHotkey))
        {
            _conflitDeRaccourciAuDemarrage = initialHotkey;
            // A first launch leaves the message to the onboarding, which shows it on its hotkey screen.
            if (_settings.Current.Onboarding.Completed)
            {
                // Only an already onboarded user gets the notification and the settings window
                // here. The two calls are independent, so the notification is shown even if the
                // window is already up.
                ShowTrayNotification(initialHotkey);
                OpenSettingsWindow();
            }
        }

        // Raccourci de retouche de sélection — enregistré seulement si le
        // module est activé ; un refus de l'OS est signalé, l'application vit quand même.
        if (_settings.Current.SelectionRewrite.Enabled)
        {
            var srHotkey = _settings.Current.SelectionRewrite.Hotkey;
            // Uses SelectionRewriteId, the id the HotkeyPressed handler routes to StartSelectionRewrite. A
            // refusal is only notified, and the rest of startup continues.
            if (!_hotkeys.TryRegister(HotkeyManager.SelectionRewriteId,
                    srHotkey.Modifiers, srHotkey.VirtualKey, out var srError))
                ShowTrayNotification(Loc.F("App_Notif_RetoucheSelection_Format", srError));
        }
        // Continuous-dictation hotkey — registered only when the mode is enabled.
        if (_settings.Current.Transcription.ContinuousEnabled)
        {
            var contHotkey = _settings.Current.Transcription.ContinuousHotkey;
            // Uses ContinuousId. The settings window's close handler registers or unregisters this
            // same id again whenever the continuous setting changes.
            if (!_hotkeys.TryRegister(HotkeyManager.ContinuousId,
                    contHotkey.Modifiers, contHotkey.VirtualKey, out var contError))
                ShowTrayNotification(Loc.F("App_Notif_DicteeContinue_Format", contError));
        }
        // Starts or stops clipboard watching from the current image-attachment settings. It runs
        // again each time the settings window closes.
        ApplyClipboardWatch();

        _downloader = new ModelDownloader(_log);
        // The feed URL is read from the assembly when present. The constant serves only as the
        // fallback.
        _updateService = new UpdateService(_log, UpdateFeedResolver.FromAssembly(typeof(App).Assembly, FallbackUpdateFeedUrl));
        // Posted to the UI thread. If the app is already Idle, OnUpdateAvailable can show the
        // prompt at once; otherwise it waits for the next Idle.
        _updateService.UpdateAvailable += version => Dispatcher.BeginInvoke(() => OnUpdateAvailable(version));

        // Global wheel capture — WH_MOUSE_LL on the hotkey window's message loop;
        // the notches come back through the hotkey manager.
        _wheelHook = new WheelHook(_log, _hotkeys.Handle,
            () => AiPowerController.WheelApplies(_settings.Current, _aiRewrite?.CurrentProvider));
        // The WheelApplies lambda passed to the hook reads _settings.Current and the current
        // provider each time it is called. It therefore follows later setting changes without
        // reinstalling the hook. Notches come back as WheelNotched on the hotkey window.
        _hotkeys.WheelNotched += OnGlobalWheelNotch;
        _wheelHook.Install();
        // Favorites palette — double Ctrl tap, gated by the palette setting.
        _ctrlTapHook = new CtrlTapHook(_log, _hotkeys.Handle, () => _settings.Current.Favorites.PaletteEnabled);
        // The double-Ctrl gate also reads _settings.Current at call time. Turning the palette
        // setting off takes effect without removing the hook.
        _hotkeys.CtrlTapped += OpenFavoritesPalette;
        _ctrlTapHook.Install();

        // Created but not installed here. The state and speech handlers below install the Escape
        // hook during sessions and reads, and remove it at rest.
        _escapeHook = new EscapeHook(_log, _hotkeys.Handle);
        _hotkeys.EscapePressed += (_, _) =>
        {
            // Escape first stops speech, then disarms continuous mode, then cancels the session.
            // Disarming before the cancel means the ending session's ContinuousRearm sees the flag
            // false and does not start a new standby.
            _speech.Stop();                   // Escape during a speech read-aloud
            // Panic close: continuous mode disarmed and the session cancelled at once.
            _continuousArmed = false;
            _session.Cancel("");
        };

        // Escape hook lifecycle — reads play with no session running, and the
        // dictée continue has a LISTENING window of its own: Escape there would
        // kill the loop.
        _state.StateChanged += (_, args) => Dispatcher.BeginInvoke(() =>
        {
            // Trace: the hook is installed on Speaking, or on Listening outside continuous mode. A
            // continuous standby at Listening leaves it off. Any other target state removes it,
            // unless a read-aloud is still playing.
            if (args.To == AppState.Speaking || (args.To == AppState.Listening && !_continuousArmed))
                _escapeHook.Install();
            else if (!_speechSpeaking)        // a read outlives its session
                _escapeHook.Uninstall();
        });
        _speech.SpeakingChanged += speaking => Dispatcher.BeginInvoke(() =>
        {
            // The flag records the latest speaking state. The state handler above checks it before
            // removing the hook.
            _speechSpeaking = speaking;
            if (speaking)
            {
                _escapeHook.Install();
                // Speak-back signal.
                _badge?.ShowActivity(Loc.T("App_Badge_Lecture"), "Glass.State.Processing");
            }
            else
            {
                _badge?.ClearActivity();
                // Removed only at Idle. During a session the state handler decides when the hook
                // comes off, so a read ending mid-session leaves it installed.
                if (_state.State == AppState.Idle) _escapeHook.Uninstall();
            }
        });

        // Retarget the standby cycle to the foreground app when the user starts
        // speaking after a continuous rearm.
        _state.StateChanged += (_, args) => Dispatcher.BeginInvoke(() =>
        {
            if (!_continuousArmed) return;
            // Only the start of speech in continuous mode retargets. The standby itself began with
            // IntPtr.Zero as its target.
            if (args is not { From: AppState.Listening, To: AppState.Speaking }) return;
            var target = Win32.GetForegroundWindow();
            // A window that IsShellWindow flags becomes IntPtr.Zero, the same no-target value the
            // continuous standby starts with.
            if (Win32.IsShellWindow(target)) target = IntPtr.Zero;
            // The text-input probe starts only when bubbles are enabled; otherwise null is passed
            // and the session gets no probe.
            var hasInputProbe = _settings.Current.Bubble.Enabled
                ? FocusProbe.HasTextInputAsync(target, _log) : null;
            _session.Retarget(target, hasInputProbe);
        });

        // Suspension: neither the standby loop nor a live session survive it.
        _powerMonitor = new PowerMonitor(_log, _hotkeys.Handle);
        _hotkeys.SystemSuspending += (_, _) =>
        {
            if (_continuousArmed)
            {
                _continuousArmed = false;
                _log.Info("Suspension du système — dictée continue désarmée.");
            }
            if (_session is not null && _session.IsActive)
            {
                _log.Info("Suspension du système — dictée en cours ANNULÉE, audio jeté.");
                // Disarming first means the cancelled session's end does not rearm continuous mode
                // through ContinuousRearm.
                _session.Cancel(""); // aborts start/stop awaits, rewrite, injection — nothing lands
            }
        };
        // Unknown hardware state after resume: nothing re-opens without a gesture.
        _hotkeys.SystemResumed += async (_, _) =>
        {
            // This is an async void handler. An exception escaping it would be rethrown on the
            // dispatcher and reach DispatcherUnhandledException, which moves the state to Error;
            // the catch keeps it to a log line.
            try
            {
                _log.Info("Reprise du système — réénumération des périphériques dans 2 s.");
                await Task.Delay(TimeSpan.FromSeconds(2)); // hardware / USB stack settle
                // After the 2 s wait the session is checked again. This covers a suspend whose
                // notification never arrived, so a live session would still be running.
                if (_session.IsActive)
                {
                    _log.Info("Reprise : une dictée était encore active (suspension non notifiée) — annulation.");
                    _session.Cancel("");
                }
                // Devices are only counted and logged. Nothing is reopened until the next
                // dictation gesture.
                var after = _devices!.EnumerateCaptureDevices().Count;
                _log.Info($"Reprise : {after} périphérique(s) de capture actif(s).");
            }
            catch (Exception ex) { _log?.Error("Échec du traitement de la reprise après veille", ex); }
        };

        var resolution = _devices!.Resolve(_settings.Current.Audio);
        // Only a rebound device id changes the stored settings, so this is the only resolution
        // kind that triggers a save.
        if (resolution.Kind == DeviceResolutionKind.ByNameIdUpdated)
        {
            _settings.Save(); // device id rebound to its name
        }
        // A notice from device resolution is shown whatever the resolution kind is.
        if (resolution.UserNotice is not null) ShowTrayNotification(resolution.UserNotice);
        _log.Info($"Périphérique résolu : {resolution.Kind}{(resolution.Device is null ? "" : " — " + resolution.Device.FriendlyName)}");

        // The model check runs once the startup work is done, on the UI thread.
        Dispatcher.BeginInvoke(EnsureModelThenLoad);
    }

    /// <summary>
    /// Looks for the model where the settings point (migrating a legacy one first), then picks
    /// the startup route: the onboarding, the repair download, or a straight engine load.
    /// </summary>
    private void EnsureModelThenLoad()
    {
        // Migration runs before validation, so a model moved from a legacy location counts as
        // present.
        SpeechEngine.MigrateLegacyModelIfNeeded(_log!);
        var modelePresent = SpeechEngine.Validate().IsValid;
        // StartupRoute weighs the persisted onboarding state against model presence. Both
        // onboarding and repair end in an engine load or an Error state.
        switch (OnboardingFlow.StartupRoute(_settings!.Current.Onboarding, modelePresent))
        {
            case StartupRouteKind.Parcours:
                LancerLeParcours(modelePresent);
                return;
            case StartupRouteKind.Telechargement:
                ReparerLeModeleManquant();
                return;
            default:
                StartModelLoad();
                return;
        }
    }

    /// <summary>
    /// Parcours terminé mais modèle absent : l'écran de téléchargement, en réparation.
    /// </summary>
    private void ReparerLeModeleManquant()
    {
        _log!.Info("Modèle absent alors que le parcours est terminé — écran de téléchargement, réparation.");
        var fenetre = new ModelDownloadWindow(_log, _downloader!);
        // ShowDialog blocks this dispatcher callback until the window closes. Succeeded is
        // therefore read only after the download finished or was abandoned.
        fenetre.ShowDialog();
        if (fenetre.Succeeded)
        {
            StartModelLoad();
            return;
        }
        // Without a model the app stays in Error with the tray alive, and dictation refuses to
        // start from that state.
        _state!.TryTransition(AppState.Error, "modèle non installé");
        ShowTrayNotification(Loc.T("App_Notif_ModeleNonTelecharge"));
    }

    // Writes the transcript to the given file then shuts down — a headless entry point
    // used by the CI workflows, where no physical microphone exists.
    // Every failure writes the file too: a silent exit would mean a CI that hung.
    private void RunHeadlessTranscribe(string wavPath, string outputPath)
    {
        Logger? log = null;
        try
        {
            log = new Logger();
            var settings = Settings.CreateDefault();
            settings.Transcription.LowMemoryMode = true; // deterministic, runner-sized result
            using var engine = new SpeechEngine(log);
            // Exit codes: 2 when the engine fails to load, 1 on any exception, 0 after the
            // transcript is written. Each case also writes the output file.
            if (!engine.Load(settings))
            {
                File.WriteAllText(outputPath, "ERREUR: " + (engine.LoadFailureMessage ?? "chargement impossible"));
                Shutdown(2);
                return;
            }
            var text = engine.TranscribeWavFile(wavPath);
            File.WriteAllText(outputPath, text);
            Shutdown(0);
        }
        catch (Exception ex)
        {
            // The inner try covers an unwritable output path. Exit code 1 still reports the
            // failure even when the file cannot be written.
            try { File.WriteAllText(outputPath, "ERREUR: " + ex.Message); } catch { }
            Shutdown(1);
        }
        finally { log?.Dispose(); }
    }

    // Headless self-test of the AI corrections, executed by the CI.
    // Same error discipline as RunHeadlessTranscribe.
    private void RunHeadlessCorrectionSelfTest(string reportPath)
    {
        Logger? log = null;
        try
        {
            log = new Logger();
            // Unlike the transcription mode, this loads the machine's saved settings and
            // credential store. The AI provider and its credentials come from the runner.
            var settings = new SettingsService(log);
            settings.Load();
            var credentials = new CredentialStore(log);
            var rewrite = new AiRewriteService(log, settings, credentials,
                new IAiProvider[] { new OpenAiCompatProvider(log, settings, credentials) });
            // The self-test's return value becomes the process exit code.
            Shutdown(CorrectionSelfTest.Run(rewrite, settings, credentials, reportPath));
        }
        catch (Exception ex)
        {
            try { File.WriteAllText(reportPath, "ERREUR: " + ex.Message); } catch { }
            Shutdown(1);
        }
        finally { log?.Dispose(); }
    }

    // Headless self-test of the power-up, executed by the CI –
    // same error discipline as RunHeadlessCorrectionSelfTest.
    private void RunHeadlessPowerSelfTest(string reportPath)
    {
        Logger? log = null;
        try
        {
            log = new Logger();
            var settings = new SettingsService(log);
            settings.Load();
            var credentials = new CredentialStore(log);
            var rewrite = new AiRewriteService(log, settings, credentials,
                new IAiProvider[] { new OpenAiCompatProvider(log, settings, credentials) });
            // The self-test's return value becomes the exit code. The setup is the same as in the
            // correction self-test.
            Shutdown(PowerSelfTest.Run(rewrite, settings, credentials, reportPath));
        }
        catch (Exception ex)
        {
            try { File.WriteAllText(reportPath, "ERREUR: " + ex.Message); } catch { }
            Shutdown(1);
        }
        finally { log?.Dispose(); }
    }

    /// <summary>Premier lancement : le parcours d'accueil, repris à l'étape persistée.</summary>
    private void LancerLeParcours(bool modelePresent)
    {
        // The step comes from saved settings, so reopening the app resumes where the last run left
        // off.
        var etape = _settings!.Current.Onboarding.Step;
        _log!.Info($"Premier lancement — parcours d'accueil, reprise à l'étape {etape} ; " +
                   $"modèle déjà présent : {modelePresent}.");
        // L'écran ⑦ n'est qu'une vue sur la tâche d'installation — le fermer ne l'arrête pas.
        var telechargement = new OnboardingDownload(_log, (phase, pourcentage, jeton) =>
                _downloader!.DownloadAndInstallAsync(phase, pourcentage, jeton),
            modelePresent);
        // With the model present the engine load starts now. Otherwise it waits for the download's
        // Fini event and loads only if ModelePret is set. The guard in
        // DemarrerLeChargementDuMoteur makes any second trigger harmless.
        if (modelePresent) DemarrerLeChargementDuMoteur();
        else telechargement.Fini += (_, _) =>
        {
            if (telechargement.ModelePret) DemarrerLeChargementDuMoteur();
        };

        // Disposed when this method returns, which is after the dialog has closed.
        using var micros = new MicroDuParcours(_devices!, _capture!, _log);
        // Each screen receives its dependencies as callbacks into this class. Hotkey registration,
        // the trial dictation and the rewrite activation all go through the same _hotkeys and
        // _session as normal use.
        var fenetre = new OnboardingWindow(etape)
        {
            Etat = new OnboardingState(
                modelePresent,
                _conflitDeRaccourciAuDemarrage is not null,
                _settings.Current.Ai.Enabled,
                false),
            LibelleRaccourciDicter = _settings.Current.Hotkey.Display,
            LibelleRaccourciRetoucher = _settings.Current.SelectionRewrite.Hotkey.Display,
            DicteeContinueActive = _settings.Current.Transcription.ContinuousEnabled,
            PaletteDeFavorisActive = _settings.Current.Favorites.PaletteEnabled,
            Micros = micros,
            Accueil = new OnboardingWelcome(_settings, _log, AppliquerLaLangue,
                () => telechargement.Demarrer()),
            Micro = new OnboardingMicro(_settings, _log,
                // Réglages Windows > Confidentialité > Microphone.
                () => Process.Start(MicCheck.ReglagesDeConfidentialite())),
            Touche = new OnboardingHotkey(_settings, _log,
                EssayerDEnregistrerLeRaccourci, _conflitDeRaccourciAuDemarrage),
            Telechargement = telechargement,
            Essai = new OnboardingTrial(_log, _session!),
            Ia = new OnboardingIa(_settings, _credentials!, _log,
                ActiverLaRetoucheDeSelection),
            Fin = new OnboardingFin(_settings, _log),

            // Chaque écran avance l'étape persistée dès sa sortie — fermer l'application
            // dessus et rouvrir reprend au bon endroit.
            SurChangementDEcran = PersisterLEtapeDuParcours,
            BasculerLEssai = BasculerLaDicteeDEssai,
            TerminerLEssaiEnCours = TerminerLaDicteeDEssai,
        };
        // While this is non-null, hotkey presses go to the window and TryShowUpdatePrompt stays
        // quiet. The finally block clears it.
        _parcours = fenetre;
        // Sends the current engine state right away, since it may already be loaded from an
        // earlier trigger.
        fenetre.SignalerLeMoteur(_engine!.IsLoaded);

        // Un changement d'état survient depuis un autre fil : il repasse par le fil
        // d'interface avant de toucher la fenêtre.
        EventHandler<AppStateChangedEventArgs> passerALaSession = (_, args) => Dispatcher.BeginInvoke(() =>
        {
            // The engine flag is re-sent on every state change. The Loading→Idle transition after
            // a load is what tells the window the engine is ready.
            fenetre.SignalerLeMoteur(_engine.IsLoaded);
            fenetre.SignalerLaSession(args.To is AppState.Listening or AppState.Speaking);
        });
        // Subscribed only for the dialog's lifetime and removed in finally, so the closed window
        // gets no further signals.
        _state!.StateChanged += passerALaSession;
        try
        {
            // The resume screen is shown before the catch-up check, because the check reads the
            // window's current screen.
            fenetre.Afficher(OnboardingFlow.Reprendre(etape, fenetre.Etat));
            ReconstruireLesPrerequis(fenetre, telechargement);
            // Blocks until the onboarding window closes. The three-way outcome is decided after
            // that.
            fenetre.ShowDialog();
        }
        finally
        {
            _state.StateChanged -= passerALaSession;
            _parcours = null;
        }

        // There are three outcomes: abandoned (cancel and dispose), completed while still
        // downloading (conclude later), or completed with the download settled (conclude now).
        if (!_settings.Current.Onboarding.Completed)
        {
            // Abandon : le travail s'arrête.
            _log.Info("Parcours abandonné avant la fin — la tentative d'installation est annulée.");
            telechargement.Annuler();
            telechargement.Dispose();
        }
        else if (telechargement.Etat == TelechargementEtat.EnCours)
        {
            // L'utilisateur a fini pendant le téléchargement : il continue, et l'installation
            // est conclue quand il a fini.
            _log.Info("Parcours terminé, installation encore en cours — elle continue.");
            // The return skips the Dispose below, so the download object stays alive while it
            // finishes. The conclusion is posted to the dispatcher when Fini fires.
            telechargement.Fini += (_, _) => Dispatcher.BeginInvoke(new Action(ConclureLInstallation));
            return;
        }
        telechargement.Dispose();

        ConclureLInstallation();
    }

    /// <summary>Modèle en place : le moteur démarre ; sinon, l'état d'erreur et sa notification.</summary>
    private void ConclureLInstallation()
    {
        // The model is validated again rather than trusting the download's own state, because a
        // finished attempt may still have left no valid model.
        if (SpeechEngine.Validate().IsValid)
        {
            DemarrerLeChargementDuMoteur();
            return;
        }
        _state!.TryTransition(AppState.Error, "modèle non installé");
        ShowTrayNotification(Loc.T("App_Notif_ModeleNonTelecharge"));
    }

    /// <summary>
    /// Un parcours repris sur un écran qui suppose le téléchargement lancé, alors qu'il n'a
    /// jamais démarré, rattrape ce départ.
    /// </summary>
    private void ReconstruireLesPrerequis(OnboardingWindow fenetre, OnboardingDownload telechargement)
    {
        // Nothing happens unless the current screen assumes a started download, the model is not
        // ready, and the download is still EnAttente.
        if (!OnboardingFlow.DepartARattraper(fenetre.EcranCourant, telechargement.ModelePret, telechargement.Etat != TelechargementEtat.EnAttente))
            return;
        _log!.Info("Parcours repris à l'écran " + fenetre.EcranCourant + " : le téléchargement du " +
                   "modèle n'avait jamais démarré — départ maintenant.");
        // Calls the welcome screen's Quitter, the path used here to replay the missed download
        // start.
        fenetre.Accueil?.Quitter();
    }

    /// <summary>
    /// Ecran ⑤ : active le raccourci de retouche de sélection ; false quand Windows le refuse.
    /// </summary>
    private bool ActiverLaRetoucheDeSelection()
    {
        var modeRetouche = _settings!.Current.SelectionRewrite.Hotkey;
        // Uses the same SelectionRewriteId as the startup registration, so a success here makes the rewrite
        // hotkey live at once.
        if (_hotkeys!.TryRegister(HotkeyManager.SelectionRewriteId,
                modeRetouche.Modifiers, modeRetouche.VirtualKey, out var retoucheError))
            return true;

        _log!.Warn($"Parcours, écran ⑤ : raccourci de retouche refusé par Windows — {retoucheError}.");
        return false;
    }

    /// <summary>
    /// Each call builds a fresh OnboardingDictee over the current session and state, so no trial
    /// object is kept between presses.
    /// </summary>
    private string? BasculerLaDicteeDEssai() => EssaiDeDictee().Basculer(_state!.State);

    private void TerminerLaDicteeDEssai() => EssaiDeDictee().TerminerSiVivante(_session?.IsActive ?? false);

    /// <summary>
    /// The stop delegate delivers what was said through RequestStop, while the cancel delegate
    /// drops it through Cancel(null).
    /// </summary>
    private OnboardingDictee EssaiDeDictee() => new OnboardingDictee(_log!,
        DemarrerLEssai,
        () => _session!.RequestStop(),
        () => _session!.Cancel(null));

    private bool DemarrerLEssai(ArgumentsDEssai arguments, out string erreur)
    {
        var sonde = arguments.SondeDeFocus ? FocusProbe.HasTextInputAsync(arguments.Cible, _log) : null;
        // The call has the same shape as ToggleDictation's TryStart, except that the target, the
        // clipboard fallback and the probe come from the trial arguments.
        return _session!.TryStart(arguments.Cible, arguments.RepliPressePapiers, out erreur, null, false, null, sonde, true, false);
    }

    /// <summary>
    /// Persiste l'étape du parcours à chaque changement d'écran.
    /// </summary>
    private void PersisterLEtapeDuParcours(OnboardingScreen ecran)
    {
        // OnboardingFlow maps the screen to the step to store. The step is saved on every screen
        // change, not only at the end.
        _settings!.Current.Onboarding.Step = OnboardingFlow.EtapeAPersister(ecran);
        var resultat = _settings.Save();
        // A failed save is only logged. The onboarding goes on with the step held in memory only.
        if (!resultat.Succeeded)
            _log!.Info("Parcours : étape non retenue — " + PersistResult.Describe(resultat.Issue) + ".");
    }

    /// <summary>
    /// Essaie d'enregistrer le raccourci de dictée ; refusé = false et l'écran dit pourquoi.
    /// </summary>
    private bool EssayerDEnregistrerLeRaccourci(uint modificateurs, uint toucheVirtuelle, out string erreur)
        => _hotkeys!.TryRegister(HotkeyManager.DictationId, modificateurs, toucheVirtuelle, out erreur);

    private void DemarrerLeChargementDuMoteur()
    {
        // Trace: the first caller swaps 0 for 1, gets 0 back and loads; any later caller gets 1
        // and returns. EnsureModelThenLoad and the repair path call StartModelLoad directly and
        // skip this flag.
        if (Interlocked.Exchange(ref _chargementDuMoteurDemarre, 1) != 0) return;
        StartModelLoad();
    }

    /// <summary>
    /// The engine never loads on the UI thread: the load is blocking work. Once it is
    /// loaded, the MCP server starts and the update check runs when allowed.
    /// </summary>
    private void StartModelLoad()
    {
        // The blocking load runs on a pool thread. Only the result handling comes back to the UI
        // thread.
        Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();
            // Load reads the current settings object as it is at this moment.
            var ok = _engine!.Load(_settings!.Current);
            Dispatcher.BeginInvoke(() =>
            {
                if (ok)
                {
                    // Moving to Idle lets the StateChanged handlers update the tray, resume reads
                    // and possibly show a pending update prompt.
                    _state!.TryTransition(AppState.Idle, $"modèle chargé en {sw.Elapsed.TotalSeconds:F1} s");
                    try
                    {
                        // The pipe server starts only after a successful load. A failure there is
                        // logged, and hotkey dictation still works because the state is already
                        // Idle.
                        _pipeServer = new McpPipeServer(_broker!, _log!);
                        _pipeServer.Start();
                    }
                    catch (Exception ex)
                    {
                        _log!.Error("Démarrage du serveur MCP impossible — dictée manuelle intacte", ex);
                    }
                    // The update check also depends on the onboarding state. Without permission,
                    // no check runs for this session.
                    if (OnboardingFlow.VerificationDeMajAutorisee(_settings.Current.Behavior.CheckForUpdates, _settings.Current.Onboarding))
                        _ = _updateService!.CheckForUpdateAsync();
                }
                else
                {
                    _state!.TryTransition(AppState.Error, "modèle absent ou invalide");
                    // The engine's own failure message is preferred over the generic text.
                    ShowTrayNotification(_engine.LoadFailureMessage ?? Loc.T("App_Notif_ModeleIntrouvable"));
                }
            });
        });
    }

    private void InstallExceptionHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            _log?.Error("Exception non gérée (AppDomain)", args.ExceptionObject as Exception);
            // On a terminating exception the log is flushed and closed right away, because no
            // teardown will follow.
            if (args.IsTerminating)
            {
                _log?.Dispose();
                _log = null;
            }
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _log?.Error("Exception non observée (Task)", args.Exception);
            // Marking the exception as observed keeps an unobserved task failure from taking the
            // process down.
            args.SetObserved();
        };
        DispatcherUnhandledException += (_, args) =>
        {
            _log?.Error("Exception non gérée (Dispatcher)", args.Exception);
            // Handled keeps the process alive. The state moves to Error, named after the exception
            // type, so the tray shows the failure.
            args.Handled = true;
            _state?.TryTransition(AppState.Error, args.Exception.GetType().Name);
        };
        // Process exit only closes the log; the full teardown runs through OnExit, Quit or the
        // session end.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            _log?.Info("— Arrêt de Vox2AI — (sortie du processus)");
            _log?.Dispose();
            _log = null;
        };
        SessionEnding += (_, args) =>
        {
            _log?.Info($"— Arrêt de Vox2AI — (fin de session Windows : {args.ReasonSessionEnding})");
            // A Windows logoff or shutdown runs the full teardown. A later OnExit then finds
            // _teardownDone set.
            TeardownOnce();
        };
    }

    // Global wheel notch: a pause over 500 ms starts a fresh gesture; every full step
    // moves the power-up and shows the HUD.
    private void OnGlobalWheelNotch(int delta)
    {
        if (_aiPower is null || !_aiPower.IsAvailable) return;
        // Example: notches at 0 ms and 300 ms continue one gesture and keep its residue. A notch
        // at 900 ms is 600 ms after the last one, over 500, so it starts with a fresh residue.
        var now = Environment.TickCount;
        var nouveauGeste = now - _wheelTick > 500;
        _wheelTick = now;
        var (pas, residu) = WheelNotch.Accumulate(_wheelResidu, delta, nouveauGeste);
        _wheelResidu = residu;
        // A partial notch only updates the residue. Nothing moves until Accumulate returns a whole
        // step.
        if (pas == 0) return;
        // The HUD appears only when TryStep accepts the step, so a refused step leaves no trace on
        // screen.
        if (!_aiPower.TryStep(pas, "molette globale", out var palier)) return;
        PowerHudWindow.Display(palier);
    }

    private void CreateTrayIcon()
    {
        // The tooltip starts as the startup text. UpdateTrayForState replaces it on the first
        // state change.
        _tray = new TaskbarIcon
        {
            ToolTipText = Loc.T("App_Tray_Demarrage"),
            ContextMenu = ConstruireLeMenuDuTray(),
            Icon = TrayIconFactory.For(AppState.Loading),
        };
        // A double-click goes through the same deferred path as the menu item.
        _tray.TrayMouseDoubleClick += (_, _) => ToggleDictationDeferred();
        // Creates the icon right away, since this TaskbarIcon is built in code rather than placed
        // in a window.
        _tray.ForceCreate(false);
    }

    private ContextMenu ConstruireLeMenuDuTray()
    {
        // This builder is also called when the language changes, so every label is read from Loc
        // again on each call.
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem
        {
            Header = Loc.T("Parcours_Bandeau_Produit"),
            IsEnabled = false,
            FontWeight = FontWeights.SemiBold,
        });
        menu.Items.Add(new Separator());

        // Kept in a field so the settings window's callback can update its shortcut hint later.
        _dictateMenuItem = new MenuItem
        {
            Header = Loc.T("App_Menu_Dicter"),
            InputGestureText = _settings!.Current.Hotkey.Display,
        };
        _dictateMenuItem.Click += (_, _) => ToggleDictationDeferred();
        menu.Items.Add(_dictateMenuItem);
        menu.Items.Add(new Separator());

        var history = new MenuItem { Header = Loc.T("App_Menu_Historique") };
        history.Items.Add(new MenuItem { Header = Loc.T("App_Menu_Vide"), IsEnabled = false });
        // The placeholder child makes WPF show a submenu arrow. The real entries are rebuilt on
        // each opening.
        history.SubmenuOpened += (_, _) => PopulateHistoryMenu(history);
        menu.Items.Add(history);

        // The gesture text is a fixed label, not a registered shortcut; the Ctrl-tap hook provides
        // the gesture.
        var favorites = new MenuItem { Header = Loc.T("App_Menu_Favoris"), InputGestureText = "Ctrl Ctrl" };
        favorites.Click += (_, _) => OpenFavoritesPaletteDeferred();
        menu.Items.Add(favorites);

        var settings = new MenuItem { Header = Loc.T("App_Menu_Parametres") };
        settings.Click += (_, _) => OpenSettingsWindow();
        menu.Items.Add(settings);
        menu.Items.Add(new Separator());

        var about = new MenuItem { Header = Loc.T("App_Menu_APropos") };
        about.Click += (_, _) => MessageBox.Show(Loc.T("App_APropos_Corps"), Loc.T("App_APropos_Titre"),
            MessageBoxButton.OK, MessageBoxImage.Information);
        menu.Items.Add(about);

        var quit = new MenuItem { Header = Loc.T("App_Menu_Quitter") };
        quit.Click += (_, _) => ExitApplication();
        menu.Items.Add(quit);
        return menu;
    }

    // Langue changée depuis le parcours : le menu et les libellés sont reconstruits.
    private void AppliquerLaLangue(string langue)
    {
        // Only the tray menu, its tooltip and the badge labels are rebuilt; any other window open
        // at the moment keeps its strings.
        Loc.Appliquer(langue);
        if (_tray is not null)
        {
            _tray.ContextMenu = ConstruireLeMenuDuTray();
            // The tooltip shows the Loading text until the next state change rewrites it through
            // UpdateTrayForState.
            _tray.ToolTipText = Loc.T("App_Tray_Chargement");
        }
        _badge?.AppliquerLesLibelles();
    }

    private void ToggleDictation()
    {
        // Processing, Injecting and Error fall through the switch and ignore the key.
        switch (_state!.State)
        {
            case AppState.Loading:
                ShowTrayNotification(Loc.T("App_Notif_ModeleCharge"));
                return;
            case AppState.Idle:
                // The target is captured before the session opens any window of its own.
                var target = Win32.GetForegroundWindow();
                if (Win32.IsShellWindow(target)) target = IntPtr.Zero;
                var hasInputProbe = _settings!.Current.Bubble.Enabled
                    ? FocusProbe.HasTextInputAsync(target, _log) : null;
                // A false TryStart with a null error shows nothing.
                if (!_session!.TryStart(target, true, out var error, null, false, null, hasInputProbe, true, false) && error != null)
                    ShowTrayNotification(error);
                return;
            case AppState.Listening:
            case AppState.Speaking:
                if (_continuousArmed)
                {
                    // The dictation key ends the loop: what is being said is delivered, a
                    // listening standby is dropped.
                    _continuousArmed = false;
                    // Speaking delivers the speech in progress, while a Listening standby has
                    // nothing to deliver and is cancelled.
                    if (_state.State == AppState.Speaking) _session!.RequestStop();
                    else _session!.Cancel(null);
                    return;
                }
                // Outside continuous mode a second press ends listening and delivers the speech.
                _session!.RequestStop();
                return;
        }
    }

    private void ToggleContinuous()
    {
        if (_state!.State == AppState.Loading)
        {
            ShowTrayNotification(Loc.T("App_Notif_ModeleCharge"));
            return;
        }
        // Disarming mirrors the dictation key: an idle standby is cancelled, and speech in
        // progress is stopped and delivered. With no live session, only the end tone plays.
        if (_continuousArmed)
        {
            _continuousArmed = false;
            if (_session!.IsActive && _state.State == AppState.Listening)
            {
                _session.Cancel(null);
                return;
            }
            if (_session.IsActive && _state.State == AppState.Speaking)
            {
                _session.RequestStop();
                return;
            }
            _sounds!.PlayEnd();
            return;
        }
        // Only Idle can arm. A simple dictation in progress is not converted into continuous mode.
        if (_state.State != AppState.Idle)
        {
            _log!.Info("Armement de la dictée continue ignoré — une dictée simple est en cours.");
            return;
        }
        // The flag is set before TryStart so the state handlers already read continuous mode when
        // they run. It is cleared again if the start fails.
        _continuousArmed = true;
        if (StartContinuousStandby(out var error))
        {
            _sounds!.PlayStart();
            return;
        }
        _continuousArmed = false;
        if (error != null) ShowTrayNotification(error);
    }

    private bool StartContinuousStandby(out string error)
        => _session!.TryStart(IntPtr.Zero, true, out error, null, false, null, null, true, true);

    // Rearms the continuous loop after a delivered session; a session still winding
    // down is waited for, 50 ms at a time, up to 40 attempts.
    private void ContinuousRearm(SessionResult result, int attempt = 0)
    {
        // ShouldRearmContinuous checks the armed flag, the continuous setting and whether the
        // result was cancelled. Any refusal disarms.
        if (!TranscriptionSession.ShouldRearmContinuous(_continuousArmed, _settings!.Current.Transcription.ContinuousEnabled, result.Cancelled))
        {
            _continuousArmed = false;
            return;
        }
        if (_session!.IsActive)
        {
            // 40 attempts of 50 ms each give about 2 s before giving up, disarming and notifying.
            if (attempt >= 40)
            {
                _continuousArmed = false;
                _sounds!.PlayEnd();
                ShowTrayNotification(Loc.T("App_Notif_ContinueInterrompue_Session"));
                return;
            }
            // A one-shot DispatcherTimer stops itself on its first tick, and the next attempt
            // creates a new one. The retry therefore stays on the UI thread with the flag.
            var retry = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            retry.Tick += (_, _) =>
            {
                retry.Stop();
                ContinuousRearm(result, attempt + 1);
            };
            retry.Start();
            return;
        }
        if (!StartContinuousStandby(out var error))
        {
            _continuousArmed = false;
            _sounds!.PlayEnd();
            ShowTrayNotification(Loc.F("App_Notif_ContinueInterrompue_Format", error ?? Loc.T("App_Notif_RelanceImpossible")));
        }
    }

    private void OnSessionDelivered(SessionResult result)
    {
        var shownInBubble = false;
        // Example: uncancelled text delivered as ClipboardOnly or Undelivered qualifies for a
        // bubble. Text that was injected, or that is empty, does not.
        var bubbleDelivery = !result.Cancelled && result.Text.Length > 0
            && result.Delivery is TextDelivery.ClipboardOnly or TextDelivery.Undelivered;
        if (bubbleDelivery && _settings!.Current.Bubble.Enabled)
            shownInBubble = _bubbles!.Show(result.Text, result.AudioSeconds, null,
                result.AiCorrected ? ProviderBrand.Of(_settings.Current) : null);
        // A notice is shown as a tray notification only when no bubble showed the text.
        if (result.Notice != null && !shownInBubble)
        {
            ShowTrayNotification(result.Notice);
            return;
        }
        // Empty, uncancelled results with no notice get the "no text" notification, but not in
        // continuous mode, where empty standbys are expected.
        if (!result.Cancelled && result.Text.Length == 0 && result.Notice == null && !_continuousArmed)
            ShowTrayNotification(Loc.T("App_Notif_AucunTexte"));
    }

    /// <summary>
    /// Retouche de la sélection : capture de la sélection, instruction dictée, réponse
    /// de l'IA remise à la place de la sélection ou en bulle. Sans sélection, le raccourci peut
    /// poser une question à l'IA, image du presse-papiers jointe.
    /// </summary>
    private async void StartSelectionRewrite()
    {
        var settings = _settings!.Current;
        if (!settings.SelectionRewrite.Enabled) return;
        // Continuous mode gives way to the rewrite hotkey. It is disarmed before the availability
        // checks, so even a refused rewrite ends the loop.
        if (_continuousArmed)
        {
            _continuousArmed = false;
            if (_session!.IsActive) _session.Cancel(null);
        }
        if (!_aiRewrite!.IsAvailable)
        {
            ShowTrayNotification(Loc.T("App_Notif_IaIndisponible"));
            return;
        }
        // The method is async void and may be re-entered while it awaits. This flag lets only one
        // run pass, and the finally block clears it.
        if (_selectionRewriteBusy)
        {
            ShowTrayNotification(Loc.T("App_Notif_RetoucheEnCours"));
            return;
        }
        // The Loading state gets its own message; any other non-Idle state counts as a dictation
        // in progress.
        if (_state!.State != AppState.Idle)
        {
            ShowTrayNotification(_state.State == AppState.Loading
                ? Loc.T("App_Notif_ModeleCharge") : Loc.T("App_Notif_DicteeEnCours"));
            return;
        }
        var target = Win32.GetForegroundWindow();
        if (Win32.IsShellWindow(target))
        {
            ShowTrayNotification(Loc.T("App_Notif_AucuneAppActive"));
            return;
        }

        // Everything from here is covered by the finally block, which clears the flag, the
        // preview, the badge activity and the token source on every exit.
        _selectionRewriteBusy = true;
        var cts = new CancellationTokenSource();
        try
        {
            // The probe starts now and is awaited only before injection, so it runs alongside the
            // capture and the AI call.
            var hasInputProbe = FocusProbe.HasTextInputAsync(target, _log);
            var badgeEnabled = settings.Badge.Enabled;
            if (settings.Ai.AttachImages && !badgeEnabled)
                _log!.Info("Badge désactivé — aucune image ne sera jointe (pas de surface).");
            // Image reading needs the badge, because the badge is the surface for the attachment
            // preview.
            var imageContext = new ImageAttachmentContext(settings.Ai.AttachImages && badgeEnabled, settings.Ai.ImagesConsentGiven,
                settings.SelectionRewrite.AskWhenNoSelection, _aiRewrite.CurrentProvider.Capabilities.SupportsImages);
            // Selection capture runs on a pool thread, away from the UI thread.
            var capture = await Task.Run(() => SelectionCapture.Capture(target, settings.SelectionRewrite.MaxCharacters,
                settings.Behavior.PreserveClipboard, _log, imageContext.ShouldRead));

            var question = false;
            if (!capture.IsOk)
            {
                // A failed capture turns into a question only when ShouldAskInstead allows it for
                // this status and setting. Otherwise the failure is reported and the method
                // returns.
                if (SelectionCaptureResult.ShouldAskInstead(capture.Status, settings.SelectionRewrite.AskWhenNoSelection))
                {
                    question = true;
                    _log!.Info("Aucune sélection — le raccourci pose une question.");
                    OpenAttachmentPreview(imageContext, capture.Image, target, settings);
                }
                else
                {
                    // With the badge on, an empty or non-text selection gives a 2200 ms error
                    // flash instead of a tray notification.
                    if (settings.Badge.Enabled && capture.Status is SelectionCaptureStatus.NothingSelected or SelectionCaptureStatus.NonTextual)
                    {
                        _badge!.FlashActivity(capture.Status == SelectionCaptureStatus.NonTextual
                            ? Loc.T("App_Badge_SelectionNonTextuelle") : Loc.T("App_Badge_AucunTexteSelectionne"),
                            "Glass.State.Error", 2200);
                        return;
                    }
                    if (capture.Message != null) ShowTrayNotification(capture.Message);
                    return;
                }
            }
            else if (capture.Message != null) ShowTrayNotification(capture.Message);

            // Awaits a dictated instruction through the broker, with a 90 s timeout and the shared
            // token.
            var outcome = await _broker!.DictateAsync(question ? "question à l'IA" : "instruction de retouche de sélection",
                TimeSpan.FromSeconds(90), cts.Token, 12000, false);
            // Only Ok goes on. Busy, TimedOut and errors notify, and Cancelled returns silently.
            switch (outcome.Kind)
            {
                case DictationOutcomeKind.Ok:
                    break;
                case DictationOutcomeKind.Busy:
                    ShowTrayNotification(Loc.T("App_Notif_AutreDictee"));
                    return;
                case DictationOutcomeKind.Cancelled:
                    return;
                case DictationOutcomeKind.TimedOut:
                    ShowTrayNotification(question ? Loc.T("App_Notif_AucuneQuestion") : Loc.T("App_Notif_AucuneInstruction"));
                    return;
                default:
                    ShowTrayNotification(outcome.Error ?? Loc.T("App_Notif_DicteeImpossible"));
                    return;
            }

            var instruction = outcome.Text ?? "";
            // A whitespace-only transcript counts as no instruction, with the same message as a
            // timeout.
            if (string.IsNullOrWhiteSpace(instruction))
            {
                ShowTrayNotification(question ? Loc.T("App_Notif_AucuneQuestion") : Loc.T("App_Notif_AucuneInstruction"));
                return;
            }
            byte[]? image = null;
            if (question)
            {
                // ImageAttachmentRule decides whether the captured image goes with the question,
                // given whether the badge preview shows it attached. The preview closes either
                // way.
                image = ImageAttachmentRule.Attachment(capture.Image, _badge?.IsAttachmentAttached ?? false);
                CloseAttachmentPreview();
                if (image != null)
                    _log!.Info($"Image jointe à la question — {capture.Image.Width} × {capture.Image.Height} px, {image.Length / 1024} Ko.");
            }
            _badge!.ShowActivity(question ? Loc.T("App_Badge_Question") : Loc.T("App_Badge_Retouche"), "Glass.State.Processing");
            // A question sends only the instruction and the optional image. A rewrite sends the
            // captured selection with the instruction.
            var result = question
                ? await _aiRewrite.AskAsync(instruction, image, cts.Token)
                : await _aiRewrite.RewriteAsync(capture.Text, instruction, cts.Token);
            _badge.ClearActivity();
            // The badge is cleared before the result check, so a failure leaves no activity on
            // screen.
            if (!result.IsOk)
            {
                ShowTrayNotification(result.Message ?? (question ? Loc.T("App_Notif_QuestionImpossible") : Loc.T("App_Notif_RetoucheImpossible")));
                return;
            }
            if (question)
            {
                // An answer is handed off as a draft, then read aloud. It is never pasted into the
                // target.
                await HandOffSelectionRewrite(result.Text, AiOutputKind.Draft,
                    SelectionDelivery.Banner(AiOutputKind.Draft, true, result.ImageOmitted));
                await _speech!.SpeakAsync(result.Text, cts.Token);
                return;
            }
            // The probe result is awaited only here, since only the paste path needs it.
            var hasInput = await hasInputProbe;
            await DeliverSelectionRewrite(result.Text, result.Kind, target, hasInput, cts.Token);
        }
        catch (Exception ex)
        {
            _log!.Error("Retouche de la sélection : échec inattendu", ex);
            ShowTrayNotification(Loc.T("App_Notif_RetoucheImpossible"));
        }
        finally
        {
            // The preview and badge are cleared here as well, covering early returns and
            // exceptions.
            CloseAttachmentPreview();
            _badge?.ClearActivity();
            cts.Dispose();
            _selectionRewriteBusy = false;
        }
    }

    // The clipboard is watched only while image attachment is enabled and consented.
    private void ApplyClipboardWatch()
    {
        var ai = _settings!.Current.Ai;
        // Both settings must be set, so consent alone or the toggle alone stops the watch.
        if (ai.AttachImages && ai.ImagesConsentGiven)
        {
            _hotkeys!.TryStartClipboardWatch();
            return;
        }
        _hotkeys!.StopClipboardWatch();
    }

    private void OpenAttachmentPreview(ImageAttachmentContext context, ClipboardImageAttachment? image, IntPtr target, Settings settings)
    {
        // Freshness is computed from the current clipboard sequence number and tick count, with
        // 60000 passed as the window.
        var freshness = _hotkeys!.ClipboardWatch.Freshness(Win32.GetClipboardSequenceNumber(), Environment.TickCount64, 60000);
        var plan = ImageAttachmentRule.Plan(context, image, freshness, AiRewriteService.DisplayNameOf(settings.Ai.Provider));
        if (plan.Kind != AttachmentPlanKind.Aucun)
        {
            var detail = image is null || image.Status != ClipboardImageStatus.Jointe
                ? "."
                : $", {image.Width} × {image.Height} px, {(image.Jpeg?.Length ?? 0) / 1024} Ko.";
            _log!.Info($"Aperçu de la pièce jointe — {plan.Kind}, fraîcheur {freshness}" + detail);
        }
        // The method returns when ModeOf gives no preview mode for this plan, so no badge
        // attachment is shown.
        if (AttachmentPreview.ModeOf(plan.Kind) is not { } mode) return;
        _badge!.ShowAttachment(DecodeThumbnail(image?.Jpeg), mode, plan.Warning);
    }

    private BitmapFrame? DecodeThumbnail(byte[]? jpeg)
    {
        // A missing or empty JPEG gives a preview without a thumbnail rather than an error.
        if (jpeg is null || jpeg.Length <= 0) return null;
        try
        {
            using var stream = new MemoryStream(jpeg);
            // OnLoad decodes everything before the stream is disposed, and Freeze makes the frame
            // usable across threads.
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        }
        catch (Exception ex)
        {
            _log!.Error("Vignette non décodable — l'aperçu s'affiche sans elle", ex);
            return null;
        }
    }

    private void CloseAttachmentPreview() => _badge?.ClearAttachment();

    private async Task DeliverSelectionRewrite(string text, AiOutputKind kind, IntPtr target, bool hasInput, CancellationToken ct)
    {
        // Foreground is checked at delivery time. If the user switched windows during the AI call,
        // the result goes to a bubble instead of a paste.
        var stillForeground = Win32.GetForegroundWindow() == target;
        if (SelectionDelivery.Decide(kind, hasInput, stillForeground) == SelectionDeliveryMode.Bubble)
        {
            _log!.Info(kind == AiOutputKind.Draft
                ? "Rédaction — la sélection reste intacte, le texte part en bulle."
                : !hasInput
                    ? "Cible en lecture seule — le résultat part en bulle."
                    : "La cible n'est plus au premier plan — aucun collage, remise en bulle.");
            await HandOffSelectionRewrite(text, kind);
            return;
        }
        // RequireForeground asks the injector to refuse when the target is not in front. Any
        // outcome other than Injected falls back to the bubble or the clipboard.
        var report = await _injector!.InjectAsync(text, target, _settings!.Current.Behavior.PreserveClipboard,
            ForegroundPolicy.RequireForeground, ct);
        if (report.Outcome != InjectionOutcome.Injected)
        {
            await HandOffSelectionRewrite(text, kind);
            return;
        }
        if (report.UserNotice != null) ShowTrayNotification(report.UserNotice);
    }

    // Bubble first, clipboard otherwise.
    private async Task HandOffSelectionRewrite(string text, AiOutputKind kind, string? banner = null)
    {
        // A question passes its own banner. A rewrite gets the default banner for its kind.
        banner ??= SelectionDelivery.Banner(kind, false, false);
        // The bubble is tried only when enabled, and only its Show returning true ends the
        // hand-off.
        if (_settings!.Current.Bubble.Enabled && _bubbles!.Show(text, 0, banner, ProviderBrand.Of(_settings.Current)))
            return;
        // If the clipboard copy also fails, the user is told the result was not delivered.
        if (await _injector!.CopyToClipboardAsync(text, CancellationToken.None))
            ShowTrayNotification(kind == AiOutputKind.Draft ? Loc.T("App_Notif_RedigeCopie") : Loc.T("App_Notif_RetoucheCopie"));
        else
            ShowTrayNotification(Loc.T("App_Notif_RetoucheNonRemise"));
    }

    // Tray gestures wait for the menu to close before acting.
    private void ToggleDictationDeferred()
        => Task.Delay(300).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(ToggleDictation)));

    /// <summary>
    /// The 300 ms delay lets the tray menu close before acting. ContinueWith runs on a pool thread,
    /// so the action is posted back to the dispatcher.
    /// </summary>
    private void OpenFavoritesPaletteDeferred()
        => Task.Delay(300).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(OpenFavoritesPalette)));

    private void PopulateHistoryMenu(MenuItem parent)
    {
        // The list is rebuilt on each opening, replacing the placeholder or any earlier entries.
        parent.Items.Clear();
        var recent = _history!.GetRecent(10);
        if (recent.Count == 0)
        {
            parent.Items.Add(new MenuItem { Header = Loc.T("App_Menu_Vide"), IsEnabled = false });
            return;
        }
        foreach (var entry in recent)
        {
            // Example: a 60-character entry shows its first 45 characters plus an ellipsis. The
            // click still copies the full text.
            var label = entry.Text.Length > 45 ? entry.Text.Substring(0, 45) + "…" : entry.Text;
            // Underscores are doubled in the Header, because WPF reads a single underscore as an
            // access-key marker.
            var item = new MenuItem
            {
                Header = label.Replace("_", "__"),
                ToolTip = Loc.F("App_Menu_Historique_Infobulle_Format", entry.Timestamp, entry.DurationSeconds),
            };
            // Each item's click handler captures its own copy of the entry's text.
            var text = entry.Text;
            item.Click += (_, _) =>
            {
                try
                {
                    ClipboardPrivacy.SetText(text);
                    ShowTrayNotification(Loc.T("App_Notif_TexteCopie"));
                }
                catch (Exception ex) { _log?.Warn("Copie impossible", ex); }
            };
            parent.Items.Add(item);
        }
    }

    private void UpdateTrayForState(AppState state)
    {
        // Guards against calls after teardown has set _tray to null.
        if (_tray == null) return;
        try
        {
            _tray.Icon = TrayIconFactory.For(state);
            _tray.ToolTipText = state switch
            {
                AppState.Loading => Loc.T("App_Tray_Chargement"),
                AppState.Idle => Loc.T("App_Tray_Repos"),
                AppState.Listening => Loc.T("App_Tray_Ecoute"),
                AppState.Speaking => Loc.T("App_Tray_Parole"),
                AppState.Processing => Loc.T("App_Tray_Transcription"),
                AppState.Injecting => Loc.T("App_Tray_Insertion"),
                AppState.Error => Loc.T("App_Tray_Erreur"),
                _ => Loc.T("Parcours_Bandeau_Produit")
            };
        }
        catch (Exception ex)
        {
            _log?.Warn("Mise à jour de l'icône impossible", ex);
        }
    }

    private void ShowTrayNotification(string message)
    {
        // Notification failures are only logged, since this method is called from many error paths
        // that must not throw.
        try { _tray?.ShowNotification(Loc.T("Parcours_Bandeau_Produit"), message); }
        catch (Exception ex) { _log?.Warn("Notification impossible", ex); }
    }

    // Favorites palette — one window, opened only at rest, aimed at the foreground app.
    private void OpenFavoritesPalette()
    {
        // Only one palette window exists at a time; a second gesture brings the open one to the
        // front.
        if (_favoritesWindow is { IsLoaded: true })
        {
            _favoritesWindow.ClaimForeground();
            return;
        }
        // The palette opens only at Idle, so a dictation in progress ignores the Ctrl gesture.
        if (_state!.State != AppState.Idle)
        {
            _log!.Info($"Double-appui sur Ctrl ignoré — état {_state.State}.");
            return;
        }
        var target = Win32.GetForegroundWindow();
        if (Win32.IsShellWindow(target)) target = IntPtr.Zero;
        _favoritesWindow = new FavoritesWindow(_log!, _settings!, _favorites!, _injector!, target, ShowTrayNotification);
        // Clearing the field on Closed lets the next gesture create a new window.
        _favoritesWindow.Closed += (_, _) => _favoritesWindow = null;
        _favoritesWindow.Show();
        _favoritesWindow.ClaimForeground();
    }

    private void OpenSettingsWindow()
    {
        // Only one settings window at a time.
        if (_settingsWindow is { IsLoaded: true })
        {
            _settingsWindow.Activate();
            return;
        }
        // The callback refreshes the tray item's shortcut hint when the dictation hotkey changes
        // in settings.
        _settingsWindow = new SettingsWindow(_log!, _settings!, _devices!, _capture!, _state!, _session!, _engine!, _hotkeys!,
            _history!, _badge!, _downloader!, _credentials!, _aiRewrite!, _actions!, _aiPower!,
            () =>
            {
                if (_dictateMenuItem is not null)
                    _dictateMenuItem.InputGestureText = _settings!.Current.Hotkey.Display;
            },
            _favorites!, _updateService!, AppliquerLaLangue);
        // Closing the window re-applies the clipboard watch and the continuous hotkey. Those two
        // settings take effect only at this point.
        _settingsWindow.Closed += (_, _) =>
        {
            _settingsWindow = null;
            ApplyClipboardWatch();
            if (_settings!.Current.Transcription.ContinuousEnabled)
            {
                var contHotkey = _settings.Current.Transcription.ContinuousHotkey;
                if (!_hotkeys!.TryRegister(HotkeyManager.ContinuousId, contHotkey.Modifiers, contHotkey.VirtualKey, out var contError))
                    ShowTrayNotification(Loc.F("App_Notif_DicteeContinue_Format", contError));
            }
            else
            {
                // Turning continuous mode off removes its hotkey, disarms it and cancels a live
                // session.
                _hotkeys!.Unregister(HotkeyManager.ContinuousId);
                if (_continuousArmed)
                {
                    _continuousArmed = false;
                    if (_session!.IsActive) _session.Cancel(null);
                }
            }
        };
        _settingsWindow.Show();
    }

    private void OnUpdateAvailable(string version)
    {
        _updateAvailableVersion = version;
        TryShowUpdatePrompt();
    }

    // Shown once, at rest, never over the onboarding.
    private void TryShowUpdatePrompt()
    {
        // The prompt is skipped during teardown, after one showing, while a window is open, during
        // onboarding, outside Idle, with no version, or with no service. The Idle handler retries
        // later.
        if (_teardownDone || _updatePromptShown || _updateWindow is not null || _parcours is not null
            || _state?.State != AppState.Idle || string.IsNullOrWhiteSpace(_updateAvailableVersion) || _updateService is null)
            return;
        _updatePromptShown = true;
        // The restart callback sets _restartAfterUpdate before exiting, so ApplyPendingOnExit in
        // teardown receives true.
        _updateWindow = new UpdateWindow(_updateService, _updateAvailableVersion, () =>
        {
            _restartAfterUpdate = true;
            _log?.Info("Mises à jour : redémarrage accepté par l'utilisateur.");
            ExitApplication();
        });
        _updateWindow.Closed += (_, _) => _updateWindow = null;
        _updateWindow.Show();
        _updateWindow.Activate();
    }

    private void ExitApplication()
    {
        _log?.Info("— Arrêt de Vox2AI — (menu Quitter)");
        TeardownOnce();
        Shutdown(0);
    }

    private void TeardownOnce()
    {
        // The first caller wins. Quit, OnExit and the session end can all arrive here, and their
        // order varies.
        if (_teardownDone) return;
        _teardownDone = true;
        // The power controller is flushed and the pending update applied before anything is
        // disposed.
        _aiPower?.Flush();
        _updateService?.ApplyPendingOnExit(_restartAfterUpdate);
        ClaudeCodeAgent.KillLiveProcesses();
        _settingsWindow?.Close();
        _favoritesWindow?.Close();
        _updateWindow?.Close();
        PowerHudWindow.CloseShared();
        _bubbles?.CloseAll();
        CloseAttachmentPreview();
        _badge?.Close();
        // The hooks and the power monitor are disposed before the hotkey manager, whose window
        // handle they were created with.
        _escapeHook?.Dispose();
        _wheelHook?.Dispose();
        _ctrlTapHook?.Dispose();
        _powerMonitor?.Dispose();
        _pipeServer?.Dispose();
        _hotkeys?.Dispose();
        _tray?.Dispose();
        _tray = null;
        // The session goes before capture, engine and devices, the services it was built on.
        _session?.Dispose();
        _capture?.Dispose();
        _engine?.Dispose();
        _devices?.Dispose();
        _sounds?.Dispose();
        _speech?.Dispose();
        _state?.Dispose();
        // Released only if this instance created and owns the mutex; a failure to release is
        // ignored.
        if (_createdMutex)
        {
            try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
        }
        _singleInstanceMutex?.Dispose();
        // The log is closed last so every earlier teardown step can still write to it.
        _log?.Dispose();
        _log = null;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // After ExitApplication or a session end has already torn down, _log is null, so this line
        // logs nothing and TeardownOnce returns at once.
        _log?.Info($"— Arrêt de Vox2AI — (sortie par OnExit, code {e.ApplicationExitCode})");
        TeardownOnce();
        base.OnExit(e);
    }
}
