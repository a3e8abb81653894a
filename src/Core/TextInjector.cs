/*
 * Pastes transcribed text into a target window through the clipboard. TextInjector runs each
 * clipboard job one at a time behind a one-slot semaphore, each on a new STA thread. InjectCore
 * checks the target window and may bring it back to the front. It then saves the clipboard, puts
 * the text on it, sends Ctrl+V and puts back earlier plain text when asked. Win32InjectionPlatform
 * does the real Win32 focus, keyboard input and WPF clipboard calls, retrying when the clipboard
 * is busy. Failures come back as an InjectionReport with a localized notice instead of an
 * exception.
 */
using System.Windows;
using VoxLocal.Native;
using VoxLocal.Resources;
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>Ce qui a réellement été fait du texte, et pourquoi.</summary>
public sealed record InjectionReport(InjectionOutcome Outcome, string? UserNotice);

/// <summary>
/// Copie vérifiée du presse-papiers de l'utilisateur.
/// </summary>
public readonly record struct ClipboardSnapshot(bool HadText, bool HadNonText, string PreviousText);

/// <summary>Ce que l'injection fait dans le système : fenêtres, presse-papiers, Ctrl+V.</summary>
public interface IInjectionPlatform
{
    bool IsWindow(nint hwnd);
    nint GetForegroundWindow();
    void Reactivate(nint hwnd);
    ClipboardSnapshot? ReadClipboard();
    bool SetTranscribedText(string text);
    bool RestoreUserText(string text);
    void Pause(int ms);
    void SendPaste();
}

/// <summary>
/// Implémentation réelle de <see cref="IInjectionPlatform"/> : Win32 et presse-papiers WPF.
/// </summary>
public sealed class Win32InjectionPlatform : IInjectionPlatform
{
    public bool IsWindow(nint hwnd) => Win32.IsWindow(hwnd);
    public nint GetForegroundWindow() => Win32.GetForegroundWindow();

    /// <summary>
    /// Releases Alt, brings back a minimized window, requests the foreground and waits 150 ms; the
    /// caller checks afterwards whether the switch worked.
    /// </summary>
    public void Reactivate(nint hwnd)
    {
        // Le relâchement d'Alt est émis par l'adaptateur, pas par le chemin pur : celui-ci
        // n'observe jamais le clavier réel.
        var alt = new[] { Win32.KeyUp(Win32.VK_MENU) };
        Win32.SendInput(1, alt, System.Runtime.InteropServices.Marshal.SizeOf<Win32.INPUT>());
        if (Win32.IsIconic(hwnd)) Win32.ShowWindow(hwnd, Win32.SW_RESTORE);
        Win32.SetForegroundWindow(hwnd);
        Thread.Sleep(150);
    }

    /// <summary>
    /// Returns null only when the clipboard cannot be opened after retries. Text wins over other
    /// formats, HadNonText is set only when no text format exists, and an empty clipboard leaves
    /// both flags false.
    /// </summary>
    public ClipboardSnapshot? ReadClipboard()
    {
        bool hadText = false, hadNonText = false;
        string previousText = "";
        if (!TryClipboard(() =>
        {
            var data = System.Windows.Clipboard.GetDataObject();
            if (data == null) return;
            if (data.GetDataPresent(System.Windows.DataFormats.UnicodeText) || data.GetDataPresent(System.Windows.DataFormats.Text))
            {
                hadText = true;
                previousText = System.Windows.Clipboard.GetText();
            }
            else if (data.GetFormats(false).Length != 0)
            {
                hadNonText = true;
            }
        })) return null;
        return new ClipboardSnapshot(hadText, hadNonText, previousText);
    }

    /// <summary>
    /// Both setters return false once every retry has failed; only the transcribed text goes
    /// through ClipboardPrivacy.
    /// </summary>
    public bool SetTranscribedText(string text) =>
        TryClipboard(() => ClipboardPrivacy.SetText(text));

    public bool RestoreUserText(string text) =>
        TryClipboard(() => System.Windows.Clipboard.SetText(text));

    public void Pause(int ms) => Thread.Sleep(ms);

    public void SendPaste()
    {
        // Les modificateurs physiques doivent être relâchés : une touche encore enfoncée
        // transformerait le Ctrl+V en autre chose.
        WaitForModifierRelease();
        SendCtrlV();
    }

    /// <summary>
    /// Tries up to 5 times, 20 ms apart, about 100 ms at worst. Only COM and external exceptions
    /// are retried; any other exception propagates to the STA thread's catch.
    /// </summary>
    private static bool TryClipboard(Action action, int attempts = 5, int delayMs = 20)
    {
        for (int i = 0; i < attempts; i++)
        {
            try { action(); return true; }
            catch (System.Runtime.InteropServices.COMException) { Thread.Sleep(delayMs); }      // CLIPBRD_E_CANT_OPEN
            catch (System.Runtime.InteropServices.ExternalException) { Thread.Sleep(delayMs); }  // ERROR_ACCESS_DENIED ⊂ ExternalException
        }
        return false;
    }

    /// <summary>
    /// Polls Shift, Alt and both Windows keys every 10 ms for about 200 ms, then carries on even if
    /// one is still held.
    /// </summary>
    private static void WaitForModifierRelease()
    {
        for (int waited = 0; waited < 200; waited += 10)
        {
            if (!Win32.IsKeyDown(Win32.VK_SHIFT) && !Win32.IsKeyDown(Win32.VK_MENU)
                && !Win32.IsKeyDown(Win32.VK_LWIN) && !Win32.IsKeyDown(Win32.VK_RWIN))
                return;
            Thread.Sleep(10);
        }
    }

    private static void SendCtrlV()
    {
        // Both key presses and releases go in one SendInput batch, in press-press-release-release
        // order.
        var inputs = new[]
        {
            Win32.KeyDown(Win32.VK_CONTROL),
            Win32.KeyDown(Win32.VK_V),
            Win32.KeyUp(Win32.VK_V),
            Win32.KeyUp(Win32.VK_CONTROL)
        };
        Win32.SendInput((uint)inputs.Length, inputs, System.Runtime.InteropServices.Marshal.SizeOf<Win32.INPUT>());
    }
}

/// <summary>
/// Injection dans la fenêtre cible : sauvegarde du presse-papiers, copie du texte, collage Ctrl+V,
/// restauration si le presse-papiers ne contenait que du texte.
///
/// Aucun fallback silencieux, aucune frappe clavier : si le collage échoue, le texte reste
/// dans le presse-papiers.
///
/// Sérialisée : le presse-papiers Windows est un bien partagé, deux injections qui se croisent
/// se volent le contenu l'une à l'autre.
/// </summary>
public sealed class TextInjector
{
    private readonly Logger _log;
    private readonly IInjectionPlatform _platform;
    /// <summary>
    /// One slot: every clipboard job, paste or plain copy, waits for the previous one.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public TextInjector(Logger log, IInjectionPlatform? platform = null)
    {
        _log = log;
        _platform = platform ?? new Win32InjectionPlatform();
    }

    /// <summary>
    /// Cancellation while waiting for the gate gives Canceled, an unexpected exception gives
    /// ClipboardUnavailable, and each finished report is logged.
    /// </summary>
    public Task<InjectionReport> InjectAsync(string text, nint targetWindow,
        bool preserveClipboard, ForegroundPolicy policy, CancellationToken ct = default) =>
        RunExclusiveAsync(() => InjectCore(text, targetWindow, preserveClipboard, policy, ct),
            onFailure: new InjectionReport(InjectionOutcome.ClipboardUnavailable, Loc.T("Injection_PressePapiersInaccessible")),
            onCanceled: new InjectionReport(InjectionOutcome.Canceled, null),
            trace: report => _log.Info($"Injection : {report.Outcome}"),
            ct: ct);

    /// <summary>
    /// Only places the text on the clipboard, with no window check or paste; false on cancellation
    /// or failure.
    /// </summary>
    public Task<bool> CopyToClipboardAsync(string text, CancellationToken ct = default) =>
        RunExclusiveAsync(() => !ct.IsCancellationRequested && _platform.SetTranscribedText(text),
            onFailure: false, onCanceled: false, trace: null, ct: ct);

    /// <summary>Passe le verrou, puis exécute sur un thread STA :
    /// le presse-papiers Windows exige une apartment STA.</summary>
    private async Task<T> RunExclusiveAsync<T>(Func<T> work, T onFailure, T onCanceled, Action<T>? trace, CancellationToken ct)
    {
        // On cancellation it returns before the try/finally, so a slot that was never taken is
        // never released.
        try { await _gate.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return onCanceled; }
        try
        {
            var outcome = await RunOnStaAsync(work, onFailure).ConfigureAwait(false);
            trace?.Invoke(outcome);
            return outcome;
        }
        finally { _gate.Release(); }
    }

    private Task<T> RunOnStaAsync<T>(Func<T> work, T onFailure)
    {
        // Asynchronous continuations keep awaiting code off the short-lived STA thread that
        // completes the task.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // Every exception is logged and turned into onFailure, so the returned task never
            // faults.
            try { done.SetResult(work()); }
            catch (Exception ex) { _log.Error("Échec inattendu de l'injection", ex); done.SetResult(onFailure); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive if an injection hangs.
        thread.IsBackground = true;
        thread.Start();
        return done.Task;
    }

    private InjectionReport InjectCore(string text, nint targetWindow, bool preserveClipboard, ForegroundPolicy policy, CancellationToken ct)
    {
        // Cancellation is checked until just before Ctrl+V; after the paste the report is always
        // Injected.
        if (ct.IsCancellationRequested) return new(InjectionOutcome.Canceled, null);

        // A closed target leaves the text on the clipboard so the user can paste it by hand.
        if (!_platform.IsWindow(targetWindow))
        {
            _platform.SetTranscribedText(text);
            return new(InjectionOutcome.TargetLost, Loc.T("Injection_CibleFermee"));
        }

        if (_platform.GetForegroundWindow() != targetWindow)
        {
            // RequireForeground never takes focus away from the window the user switched to.
            if (policy == ForegroundPolicy.RequireForeground)
            {
                _platform.SetTranscribedText(text);
                return new(InjectionOutcome.TargetLost, Loc.T("Injection_CiblePerdue"));
            }
            _platform.Reactivate(targetWindow);
            // Checks again, since asking for the foreground may not have worked.
            if (_platform.GetForegroundWindow() != targetWindow)
            {
                _platform.SetTranscribedText(text);
                return new(InjectionOutcome.TargetLost, Loc.T("Injection_CiblePerdue"));
            }
            _log.Info("Fenêtre cible réactivée avant injection.");
        }

        ClipboardSnapshot snap;
        {
            // The snapshot comes before any write; if it cannot be read, the clipboard is left as
            // it was.
            var read = _platform.ReadClipboard();
            if (read is { } got) snap = got;
            else return new(InjectionOutcome.ClipboardUnavailable, Loc.T("Injection_PressePapiersInaccessible"));
        }

        if (ct.IsCancellationRequested) return new(InjectionOutcome.Canceled, null);

        if (!_platform.SetTranscribedText(text))
            return new(InjectionOutcome.ClipboardUnavailable, Loc.T("Injection_PressePapiersInaccessible"));

        _platform.Pause(40);
        if (ct.IsCancellationRequested) return new(InjectionOutcome.Canceled, null);

        // Last focus check before pasting; the text is already on the clipboard for a manual
        // paste.
        if (_platform.GetForegroundWindow() != targetWindow)
            return new(InjectionOutcome.TargetLost, Loc.T("Injection_CiblePerdue"));

        _platform.SendPaste();
        // Gives the target time to read the clipboard before it is overwritten again.
        _platform.Pause(120);

        // Only plain text is put back. For example, "abc" with preservation on is restored after
        // the paste, but an image stays replaced by the transcription. The result of the restore
        // is not checked.
        if (snap.HadText && preserveClipboard) _platform.RestoreUserText(snap.PreviousText);

        // HadNonText + texte écrasé ne peut être signalé que si le mode préservation
        // était actif : sinon l'information est fausse (le contenu a été volontairement laissé).
        return new(InjectionOutcome.Injected, snap.HadNonText && preserveClipboard
            ? Loc.T("Selection_NonTextuelNonPreserve") : null);
    }
}
