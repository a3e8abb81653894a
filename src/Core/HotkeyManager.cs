/*
 * Owns one message-only window, created in the constructor, and turns the messages it receives
 * into events: registered hotkeys, the WM_APP+1..3 messages that low-level hooks post to Handle,
 * clipboard changes and power transitions. TryRegister keeps the _hotkeys table in step with the
 * Win32 registrations. It refuses a combination already held by another id, and when Windows
 * refuses the new combination it puts the previous one back. WM_HOTKEY then goes through a 250 ms
 * debounce for each registration. The clipboard listener records only a sequence number and a
 * tick. Dispose takes everything down while the window still exists.
 */
using System.Windows.Interop;
using VoxLocal.Native;
using VoxLocal.Resources;
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>
/// Gère les raccourcis globaux via une HwndSource en message-only window.
/// La même fenêtre reçoit les messages postés par les hooks bas niveau (Échap, molette,
/// appui seul de Ctrl), les notifications du presse-papiers et les événements d'alimentation.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    /// <summary>
    /// Ids passed to RegisterHotKey and returned in WM_HOTKEY's wParam; HotkeyPressed subscribers
    /// receive these values.
    /// </summary>
    public const int DictationId = 0xA001;
    public const int SelectionRewriteId = 0xA002;
    public const int ContinuousId = 0xA003;

    /// <summary>
    /// Mutable per-id record: LastTicks is updated in place by AcceptHotkey, so the object itself
    /// must stay in the table.
    /// </summary>
    private sealed class Registration
    {
        public uint Modifiers;
        public uint VirtualKey;
        public long LastTicks;
    }

    /// <summary>
    /// Keyed by hotkey id; only ids whose RegisterHotKey succeeded are stored, so WndProc ignores
    /// WM_HOTKEY for any other id.
    /// </summary>
    private readonly Dictionary<int, Registration> _hotkeys = new();
    private readonly Logger _log;
    private readonly HwndSource _source;
    /// <summary>
    /// Limits the refusal warning to the first failure for this instance.
    /// </summary>
    private bool _clipboardWatchFailureLogged;

    /// <summary>Suivi de l’écouteur de presse-papiers — couple
    /// (séquence, tick) seulement : aucune donnée du presse-papiers n’y entre.</summary>
    internal ClipboardSequenceWatch ClipboardWatch { get; } = new();

    public HotkeyManager(Logger log)
    {
        _log = log;
        // Message-only : HWND_MESSAGE, invisible, ne participe pas à la pompe de paint/focus.
        var p = new HwndSourceParameters("VoxLocal.MessageWindow")
        {
            Width = 0, Height = 0, PositionX = 0, PositionY = 0,
            WindowStyle = 0,
            ParentWindow = Win32.HWND_MESSAGE,
        };
        _source = new HwndSource(p);
        // The hook must be attached before any hook code posts to Handle, or those messages are
        // lost.
        _source.AddHook(WndProc);
    }

    /// <summary>HWND de la fenêtre message-only : cible des messages des hooks bas niveau.</summary>
    public nint Handle => _source.Handle;

    public event Action<int>? HotkeyPressed;
    public event EventHandler? EscapePressed;
    public event Action<int>? WheelNotched;
    public event Action? CtrlTapped;

    /// <summary>La session se suspend (<see cref="PowerTransition.Suspending"/>) — reçu par
    /// WM_POWERBROADCAST avant la mise en veille.</summary>
    public event EventHandler? SystemSuspending;

    /// <summary>Le poste vient de se réveiller.</summary>
    public event EventHandler? SystemResumed;

    /// <summary>
    /// Classe un message de puissance reçu sur la fenêtre message-only :
    /// PBT_APMSUSPEND → Suspending ; PBT_APMRESUMEAUTOMATIC / PBT_APMRESUMESUSPEND → Resumed ;
    /// tout le reste → Ignored. Fonction pure, sans effet de bord.
    /// </summary>
    public static PowerTransition ClassifyPowerEvent(long wParam)
    {
        // Pure mapping of the power-broadcast wParam; 4 → Suspending, 7 or 18 → Resumed, anything
        // else (for example 10) → Ignored and no event.
        return wParam switch
        {
            4L => PowerTransition.Suspending,            // PBT_APMSUSPEND
            7L or 18L => PowerTransition.Resumed,        // PBT_APMRESUMESUSPEND | PBT_APMRESUMEAUTOMATIC
            _ => PowerTransition.Ignored,
        };
    }

    public bool IsRegistered(int id) => _hotkeys.ContainsKey(id);

    /// <summary>
    /// Enregistre une combinaison avec MOD_NOREPEAT. Si la combinaison est refusée,
    /// restaure l'éventuelle ancienne combinaison de ce raccourci.
    /// </summary>
    public bool TryRegister(int id, uint modifiers, uint virtualKey, out string? error)
    {
        error = null;

        // Conflit intérieur : deux entrées ne doivent jamais partager une combinaison.
        foreach (var (existingId, existing) in _hotkeys)
        {
            // The same combination under the same id is not a conflict, so re-registering a
            // shortcut with its current keys goes on to the Win32 call.
            if (existingId != id && existing.Modifiers == modifiers && existing.VirtualKey == virtualKey)
            {
                // The message names the entry that already holds the combination, through its
                // CleDuNom key.
                error = Loc.F("Hotkey_ConflitInterne_Format", Loc.T(CleDuNom(existingId)));
                _log.Warn($"Raccourci refusé ({NomPourLeJournal(id)}) : combinaison déjà prise par {NomPourLeJournal(existingId)}.");
                return false;
            }
        }

        // The old registration is dropped first so the new combination replaces it; it is kept in
        // previous for the restore below.
        _hotkeys.TryGetValue(id, out var previous);
        if (previous is not null)
        {
            Win32.UnregisterHotKey(Handle, id);
            _hotkeys.Remove(id);
        }

        // MOD_NOREPEAT stops holding the keys from generating repeated WM_HOTKEY; the stored
        // Modifiers exclude it, so the conflict check compares plain modifiers.
        var ok = Win32.RegisterHotKey(Handle, id, modifiers | Win32.MOD_NOREPEAT, virtualKey);
        if (ok)
        {
            _hotkeys[id] = new Registration { Modifiers = modifiers, VirtualKey = virtualKey };
            _log.Info($"Raccourci enregistré ({NomPourLeJournal(id)}) : modificateurs=0x{modifiers:X}, vk=0x{virtualKey:X}");
            return true;
        }

        // Returned even when the restore below succeeds: the caller learns that the new
        // combination failed.
        error = Loc.T("Hotkey_DejaPris");
        _log.Warn($"RegisterHotKey refusé ({NomPourLeJournal(id)}) : modificateurs=0x{modifiers:X}, vk=0x{virtualKey:X}");

        // Restaurer le précédent pour ne jamais tout désinscrire.
        if (previous is not null &&
            Win32.RegisterHotKey(Handle, id, previous.Modifiers | Win32.MOD_NOREPEAT, previous.VirtualKey))
        {
            // Reset so the first press after the restore is not swallowed by the debounce.
            previous.LastTicks = 0;
            _hotkeys[id] = previous;
            _log.Info("Raccourci précédent restauré (" + NomPourLeJournal(id) + ").");
        }

        return false;
    }

    public void Unregister(int id)
    {
        // An id that was never registered is neither unregistered nor logged.
        if (!_hotkeys.Remove(id)) return;
        Win32.UnregisterHotKey(Handle, id);
        _log.Info("Raccourci retiré (" + NomPourLeJournal(id) + ").");
    }

    /// <summary>
    /// Inscrit l’écouteur du tableau des formats. <c>false</c> si
    /// l’inscription est refusée : la fraîcheur du presse-papiers vaudra alors « âge
    /// inconnu ». Idempotent.
    /// </summary>
    internal bool TryStartClipboardWatch()
    {
        // Already listening: no second listener is added.
        if (ClipboardWatch.IsArmed)
            return true;

        // AddClipboardFormatListener ne lance pas : le retour false est annoncé une fois.
        if (Win32.AddClipboardFormatListener(Handle))
        {
            ClipboardWatch.Arm();
            _log.Info("Écouteur de presse-papiers inscrit : couple (séquence, tick) seulement.");
            return true;
        }

        if (!_clipboardWatchFailureLogged)
        {
            _clipboardWatchFailureLogged = true;
            _log.Warn("AddClipboardFormatListener refusé : la fraîcheur du presse-papiers vaudra « âge inconnu ».");
        }
        // Leaves the watch disarmed after a failure, so its state matches the listener's absence.
        ClipboardWatch.Disarm();
        return false;
    }

    /// <summary>Retire l’écouteur du tableau des formats. Idempotent.</summary>
    internal void StopClipboardWatch()
    {
        if (!ClipboardWatch.IsArmed)
            return;

        // Only reached when armed, so RemoveClipboardFormatListener is never called without a
        // matching successful add.
        Win32.RemoveClipboardFormatListener(Handle);
        ClipboardWatch.Disarm();
        _log.Info("Écouteur de presse-papiers retiré.");
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == Win32.WM_HOTKEY)
        {
            var id = wParam.ToInt32();
            // WM_HOTKEY for an unknown id stays unhandled; a known id is marked handled even when
            // the debounce drops it.
            if (_hotkeys.TryGetValue(id, out var registration))
            {
                handled = true;
                if (AcceptHotkey(registration))
                    HotkeyPressed?.Invoke(id);
            }
        }
        else if (msg == 0x8001) // WM_APP + 1 : Échap
        {
            handled = true;
            EscapePressed?.Invoke(this, EventArgs.Empty);
        }
        else if (msg == 0x8002) // WM_APP + 2 : cran de molette
        {
            handled = true;
            // The wheel direction or count arrives in wParam as posted by the hook and is passed
            // on unchanged.
            WheelNotched?.Invoke(wParam.ToInt32());
        }
        else if (msg == 0x8003) // WM_APP + 3 : appui seul de Ctrl
        {
            handled = true;
            CtrlTapped?.Invoke();
        }
        else if (msg == Win32.WM_CLIPBOARDUPDATE)
        {
            // Le presse-papiers change : seul le couple (séquence, tick) est noté,
            // sans lecture ni écriture du presse-papiers.
            handled = true;
            // Only the sequence number and the current tick are recorded; the clipboard content is
            // never opened.
            ClipboardWatch.Note(Win32.GetClipboardSequenceNumber(), Environment.TickCount64);
        }
        else if (msg == Win32.WM_POWERBROADCAST)
        {
            // Power messages are not marked handled, so the default processing still sees them.
            switch (ClassifyPowerEvent(wParam.ToInt64()))
            {
                case PowerTransition.Suspending:
                    SystemSuspending?.Invoke(this, EventArgs.Empty);
                    break;
                case PowerTransition.Resumed:
                    SystemResumed?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }
        return nint.Zero;
    }

    /// <summary>
    /// Anti-rebond : un WM_HOTKEY du même raccourci reçu moins de 250 ms après le
    /// précédent est ignoré.
    /// </summary>
    private static bool AcceptHotkey(Registration registration)
    {
        // LastTicks starts at 0, so the first press is accepted. With presses at 10000, 10100 and
        // 10300 ms, the second is dropped (100 < 250), and the third is accepted because the
        // rejected press did not move LastTicks (300 ≥ 250).
        var now = Environment.TickCount64;
        if (now - registration.LastTicks < 250)
            return false;
        registration.LastTicks = now;
        return true;
    }

    /// <summary>
    /// UI resource keys, used only in user-facing error messages; the log uses NomPourLeJournal.
    /// </summary>
    private static string CleDuNom(int id) => id switch
    {
        DictationId => "Hotkey_Nom_Dictee",
        SelectionRewriteId => "Hotkey_Nom_Retouche",
        ContinuousId => "Hotkey_Nom_Continu",
        _ => "Hotkey_Nom_Autre",
    };

    /// <summary>Le journal reste en langue d'origine : jamais de clé d'UI.</summary>
    private static string NomPourLeJournal(int id) => id switch
    {
        DictationId => "la dictée",
        SelectionRewriteId => "la retouche de la sélection",
        ContinuousId => "la dictée continue",
        _ => $"le raccourci 0x{id:X}",
    };

    /// <summary>
    /// The listener and hotkeys are removed first because both calls need Handle, which stops being
    /// valid once the source is disposed.
    /// </summary>
    public void Dispose()
    {
        StopClipboardWatch();
        // The keys are copied so the loop does not enumerate the dictionary it belongs to.
        foreach (var id in _hotkeys.Keys.ToList())
            Win32.UnregisterHotKey(Handle, id);
        _hotkeys.Clear();
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }
}
