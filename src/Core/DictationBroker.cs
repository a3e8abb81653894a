/*
 * Serialises agent-requested dictations and hosts two small UI helpers.
 * DictationBroker.DictateAsync takes a one-slot semaphore and starts the shared session on the WPF
 * dispatcher. It tags the session id it started, then races the session-ended event against a
 * timeout and the caller's token, cancelling only that id when the session loses. EscapeHook posts
 * a window message for each Escape key-down without consuming it. FocusProbe asks UI Automation
 * whether the focused element accepts text, gives up after 400 ms, and answers true whenever it
 * cannot tell.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using VoxLocal.Core;
using VoxLocal.Models;
using VoxLocal.Native;
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>
/// Une seule dictée à la fois, demandée par MCP.
///
/// <para><b>Règle de propriété de l'abandon.</b> Un appel expire, disparaît avec son client, ou
/// tombe en cours d'attente du verrou — sans jamais détenir la dictée. Seule l'acquisition réussie
/// donne la propriété : une annulation ne coupe que la dictée que l'appel a lui-même démarrée.</para>
///
/// <para>L'invocation peut venir du fil d'un serveur MCP : la session vit sur le fil WPF, seul
/// habilité à démarrer le microphone, d'où le marshalling par le <see cref="Dispatcher"/>.</para>
///
/// <para>Le démarrage de la session a lieu <em>sous</em> le verrou. La seule attente hors verrou est
/// celle du verrou lui-même, bornée à 2 s.</para>
/// </summary>
public sealed class DictationBroker
{
    /// <summary>Le silence initial d'une session ouverte par MCP.</summary>
    private const int McpInitialSilenceMs = 45_000;
    /// <summary>Silence initial d'une session d'instruction (12 s).</summary>
    public const int InstructionInitialSilenceMs = 12_000;

    private readonly IDictationSession _session;
    private readonly Dispatcher _dispatcher;
    private readonly Logger _log;
    /// <summary>
    /// A one-slot semaphore: only one agent call at a time may drive the session, and a call that
    /// acquires it releases it in the outer finally.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DictationBroker(IDictationSession session, Dispatcher dispatcher, Logger log)
    {
        _session = session;
        _dispatcher = dispatcher;
        _log = log;
    }

    /// <summary>
    /// Dicte au nom d'un agent, jusqu'à <paramref name="timeout"/> ou jusqu'à <paramref name="ct"/>.
    ///
    /// <para>Un utilisateur qui dicte déjà reçoit <see cref="DictationOutcomeKind.Busy"/> sans être
    /// perturbé. La contention avec un autre agent se résout par une attente finie du verrou.</para>
    ///
    /// <para>Le journal ne conserve jamais le texte dicté : seulement sa longueur.</para>
    /// </summary>
    /// <param name="initialSilenceMs"><see langword="null"/> : silence d'une session ouverte par
    /// MCP (45 s). Un appelant borné — serveur d'action directe — passe le sien, plus court.</param>
    /// <param name="addToHistory">Une dictée pour le compte d'un agent n'enrichit pas l'historique.</param>
    public async Task<DictationOutcome> DictateAsync(
        string reason, TimeSpan timeout, CancellationToken ct, int? initialSilenceMs = null,
        bool addToHistory = true)
    {
        // Attente finie du verrou, annulable par l'appelant.
        try
        {
            // Waits at most 2 seconds; a false result means another agent still holds the gate,
            // and the caller gets Busy without touching the session.
            if (!await _gate.WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false))
            {
                return DictationOutcome.Busy;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the wait returns before the gate is held, so there is nothing to
            // release.
            return DictationOutcome.Cancelled;
        }

        try
        {
            // Continuations run asynchronously, so completing the task from the session-ended
            // event does not run the rest of this method inside that event handler.
            var tcs = new TaskCompletionSource<SessionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Zero means no owned session. It is written on the dispatcher and read from other
            // threads, hence the Volatile calls.
            long ownedId = 0;

            // La propriété de la dictée ne se forme qu'ici, une fois le verrou acquis.
            void OnEnded(SessionResult r)
            {
                // Ends of other sessions, including the user's own, are ignored: only a non-zero
                // id equal to the one this call started completes the task.
                if (r.SessionId != 0 && r.SessionId == Volatile.Read(ref ownedId)) tcs.TrySetResult(r);
            }

            try
            {
                string? startError = null;
                bool started = false;
                bool humanBusy = false, cancelledBeforeStart = false;

                await _dispatcher.InvokeAsync(() =>
                {
                    // A user session that is already running wins: the call returns Busy and
                    // neither subscribes nor starts anything.
                    if (_session.IsActive)
                    {
                        humanBusy = true;
                        return;
                    }

                    // Annulée depuis l'acquisition du verrou : session non démarrée.
                    if (ct.IsCancellationRequested)
                    {
                        cancelledBeforeStart = true;
                        return;
                    }

                    // The handler is attached before the start and detached at once if the start
                    // fails, so a failed start leaves no subscription behind.
                    _session.SessionEnded += OnEnded;
                    try
                    {
                        started = _session.TryStart(
                            IntPtr.Zero, false, out startError,
                            // L'initial borné d'un outil d'action directe (12 s) ou, sinon, le
                            // silence d'une session ouverte par MCP (45 s).
                            initialSilenceMs ?? McpInitialSilenceMs,
                            // Session d'agent : elle s'arrête d'elle-même au silence, fin audible.
                            forceAutoStop: true,
                            mode: TranscriptionMode.Prompt,
                            addToHistory: addToHistory);
                    }
                    finally
                    {
                        // After a successful start, the owned id is read from the session while
                        // still on the dispatcher thread.
                        if (!started) _session.SessionEnded -= OnEnded;
                        else Volatile.Write(ref ownedId, _session.CurrentSessionId);
                    }
                });

                if (humanBusy)
                {
                    _log.Info("Demande MCP refusée : l'utilisateur dicte déjà (busy).");
                    return DictationOutcome.Busy;
                }

                if (cancelledBeforeStart)
                {
                    _log.Info("Demande MCP : abandonnée par l'agent avant l'ouverture du micro.");
                    return DictationOutcome.Cancelled;
                }

                if (!started)
                {
                    _log.Warn("Demande MCP : démarrage impossible — " + startError);
                    return DictationOutcome.Failed(startError!);
                }

                // Only the question's length is logged, never its content.
                _log.Info($"Session MCP démarrée (question : {reason.Length} caractères, " +
                          $"timeout {timeout.TotalSeconds:F0} s).");

                // N'annule que CETTE dictée : celle de l'utilisateur ne peut jamais être coupée.
                long cancelId = Volatile.Read(ref ownedId);
                // Using the captured cancelId, a cancelled token ends only this session id.
                // BeginInvoke queues the call, so the token's callback does not wait on the UI
                // thread.
                using var reg = ct.Register(() => _dispatcher.BeginInvoke(
                    () => _session.CancelSession(cancelId)));

                // Linking the delay to ct makes a caller cancellation finish the delay at once, so
                // it wins the race below just as a timeout would.
                using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var delay = Task.Delay(timeout, delayCts.Token);
                var winner = await Task.WhenAny(tcs.Task, delay).ConfigureAwait(false);
                // Stops the timer when the session finished first. The registration and the linked
                // source are disposed when the method leaves.
                delayCts.Cancel();

                // Example: with a 30 s timeout and no answer, the delay wins after 30 s. The
                // session is then cancelled by id on the UI thread, and the call waits up to 3 s
                // for its end event before answering.
                if (winner != tcs.Task)
                {
                    await _dispatcher.InvokeAsync(() => _session.CancelSession(cancelId));
                    await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(3)))
                              .ConfigureAwait(false);
                    // The token decides between the two outcomes: it is set only when the caller
                    // cancelled; otherwise the delay ran out.
                    if (ct.IsCancellationRequested)
                    {
                        _log.Info("Session MCP : annulée par l'agent.");
                        return DictationOutcome.Cancelled;
                    }
                    _log.Info("Session MCP : délai dépassé, aucune réponse.");
                    return DictationOutcome.TimedOut;
                }

                // The task has already completed here, so this await returns at once.
                var result = await tcs.Task.ConfigureAwait(false);
                // A session that won the race but ended as cancelled is reported as Cancelled
                // rather than as Ok with its text.
                if (result.Cancelled)
                {
                    _log.Info("Session MCP : annulée par l'utilisateur (Échap).");
                    return DictationOutcome.Cancelled;
                }

                _log.Info($"Session MCP : transcript de {result.Text.Length} caractères remis à l'agent.");
                return DictationOutcome.Ok(result.Text);
            }
            finally
            {
                // Always detached, whether the session ended, timed out or threw, so later
                // sessions never reach this call's handler.
                _session.SessionEnded -= OnEnded;
            }
        }
        finally
        {
            // Runs on every path once the gate was acquired, including early Busy, Cancelled and
            // Failed returns and exceptions.
            _gate.Release();
        }
    }
}

/// <summary>
/// Hook de la touche Échap (<c>WH_KEYBOARD_LL</c>).
///
/// Le hook ne consomme jamais de frappe : il passe toujours l'événement au suivant. Chaque appui sur
/// Échap est signalé par un message à la fenêtre de notification ; le traitement a lieu dans le thread
/// de la boucle de messages.
/// </summary>
public sealed class EscapeHook : IDisposable
{
    /// <summary>
    /// Posted with zero parameters; the receiving window identifies the Escape press only by this
    /// value.
    /// </summary>
    private const uint WmCancel = 0x8001;

    private readonly Logger _log;
    private readonly IntPtr _notifyWindow;
    private IntPtr _hook;
    /// <summary>
    /// Kept in a field so the delegate given to native code stays alive while the hook is
    /// installed.
    /// </summary>
    private Win32.LowLevelKeyboardProc? _callback;

    public EscapeHook(Logger log, IntPtr notifyWindow)
    {
        _log = log;
        _notifyWindow = notifyWindow;
    }

    public void Install()
    {
        if (_hook != IntPtr.Zero) return;
        _callback = HookCallback;
        _hook = Win32.SetWindowsHookEx(Win32.WH_KEYBOARD_LL, _callback, Win32.GetModuleHandle(null), 0);
        if (_hook == IntPtr.Zero)
        {
            _log.Warn($"Installation du hook Échap refusée (erreur {Marshal.GetLastWin32Error()}).");
            // _hook stays zero, so a later Install call tries again.
            _callback = null;
        }
    }

    public void Uninstall()
    {
        if (_hook == IntPtr.Zero) return;
        Win32.UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _callback = null;
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        // Only WM_KEYDOWN is checked, so Escape pressed while Alt is held, which arrives as
        // WM_SYSKEYDOWN, is not signalled. Auto-repeat posts one message per repeated key-down.
        if (nCode >= 0 && wParam == Win32.WM_KEYDOWN)
        {
            // Le hook ne fait que signaler Échap ; l'annulation porte sur la session active.
            int vk = Marshal.ReadInt32(lParam);
            if (vk == Win32.VK_ESCAPE)
                Win32.PostMessage(_notifyWindow, WmCancel, IntPtr.Zero, IntPtr.Zero);
        }
        // Every event, Escape included, is passed on, so the focused application also receives the
        // key.
        return Win32.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    public void Dispose() => Uninstall();
}

/// <summary>
/// Sonde d'état du champ de saisie (UI Automation).
///
/// Un seul appel synchrone, borné à <see cref="TimeoutMs"/> : un appel UIA sur une application
/// sollicitée en thread graphique peut ne pas revenir. La sonde n'écrit rien et ne journalise aucune
/// donnée du champ.
///
/// Biais sûr unique : tout doute rend <c>true</c> (on injecte).
/// </summary>
public static class FocusProbe
{
    /// <summary>Délai de la sonde lui-même.</summary>
    private const int TimeoutMs = 400;

    /// <summary>Sonde l'élément focalisé. Sans fenêtre au premier plan, rend <c>false</c>.</summary>
    public static Task<bool> HasTextInputAsync(IntPtr foregroundWindow, Logger log)
    {
        if (foregroundWindow == IntPtr.Zero) return Task.FromResult(false);

        // The outer Task.Run keeps the caller from blocking. The inner task makes the UIA call so
        // it can be raced against a 400 ms delay.
        return Task.Run(async () =>
        {
            var probe = Task.Run(() => Probe(log));
            var winner = await Task.WhenAny(probe, Task.Delay(TimeoutMs)).ConfigureAwait(false);
            // On timeout the probe task is not stopped. It keeps running in the background, its
            // result is dropped, and the answer is true.
            if (winner != probe)
            {
                log.Warn($"Sonde du champ de saisie au-delà de {TimeoutMs} ms — " +
                         "injection maintenue (biais sûr).");
                return true;
            }
            // The probe has already completed here, so Result does not block.
            return probe.Result;
        });
    }

    private static bool Probe(Logger log)
    {
        try
        {
            var focused = System.Windows.Automation.AutomationElement.FocusedElement;
            if (focused is null)
            {
                // « Aucun rapport » n'est pas « aucun champ de saisie » — biais sûr.
                log.Info("Aucun élément focalisé rapporté par UIA — injection maintenue.");
                return true;
            }

            var type = focused.Current.ControlType;
            bool isTextEntry = IsTextEntry(focused, type, out string reason);

            string name = "?";
            // The process can exit between reading the element and this lookup; the name then
            // stays "?" in the log line.
            try { name = Process.GetProcessById(focused.Current.ProcessId).ProcessName; }
            catch { /* process disparu entre les deux appels */ }

            // Garantie de localité : uniquement des champs calculés localement — type de contrôle,
            // raison de la décision et nom de processus Windows. Jamais de valeur, de texte sélectionné,
            // de libellé, d'automation id ni de chemin : ces champs UIA peuvent contenir des titres de
            // fichiers ou d'onglets.
            log.Info($"{name} / {type.ProgrammaticName} — {reason} → " +
                     (isTextEntry ? "champ de saisie" : "aucun champ de saisie (bulle de note)"));
            return isTextEntry;
        }
        catch (Exception ex)
        {
            // Élément disparu, application qui refuse UIA : biais sûr.
            log.Warn($"Sonde impossible ({ex.GetType().Name}) — injection maintenue (biais sûr).");
            return true;
        }
    }

    // Si le motif se dérègle sur une application particulière, son nom de processus apparaît dans la
    // ligne d'audit : signal d'où partir.
    private static bool IsTextEntry(
        System.Windows.Automation.AutomationElement element,
        System.Windows.Automation.ControlType controlType, out string reason)
    {
        // The pattern object is checked to be a ValuePattern before the cast on the next line
        // relies on it.
        bool hasValue = element.TryGetCurrentPattern(
                System.Windows.Automation.ValuePattern.Pattern, out var valuePattern)
            && valuePattern is System.Windows.Automation.ValuePattern;
        // Read-only is queried only when a ValuePattern exists; otherwise it is false.
        bool isReadOnly = hasValue
            && ((System.Windows.Automation.ValuePattern)valuePattern!).Current.IsReadOnly;
        bool hasText = element.TryGetCurrentPattern(
            System.Windows.Automation.TextPattern.Pattern, out _);
        return IsTextEntry(hasValue, isReadOnly, controlType, hasText, out reason);
    }

    // Prédicat pur — aucun appel UIA — pour que le motif se teste sans application au premier plan.
    //
    // ValuePattern est APPLIQUÉ, pas seulement lu : un élément exposant ValuePattern en lecture seule
    // n'est pas un champ de saisie.
    internal static bool IsTextEntry(
        bool hasValue, bool isReadOnly, System.Windows.Automation.ControlType type, bool hasText,
        out string reason)
    {
        // ValuePattern decides first, even for Edit controls: an Edit with a read-only
        // ValuePattern returns false.
        if (hasValue)
        {
            reason = isReadOnly ? "ValuePattern en lecture seule" : "ValuePattern éditable";
            return !isReadOnly;
        }
        if (type == System.Windows.Automation.ControlType.Edit)
        {
            reason = "Edit sans ValuePattern";
            return true;
        }
        // Document and Text count only when they have TextPattern; for example, a Text label with
        // no TextPattern falls through to false.
        if ((type == System.Windows.Automation.ControlType.Document ||
             type == System.Windows.Automation.ControlType.Text) && hasText)
        {
            reason = "Document/Text avec TextPattern";
            return true;
        }
        reason = "type de contrôle non textuel";
        return false;
    }
}
