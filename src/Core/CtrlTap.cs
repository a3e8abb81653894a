/*
 * Recognises two quick, clean taps of Ctrl from a low-level keyboard hook and posts a window
 * message when the second one lands. CtrlTapHook receives every key event and reads the
 * virtual-key code. It passes the code, with the current millisecond tick count, to CtrlTap.Feed,
 * which returns the next CtrlTapState and whether to fire. The hook stores that state in a field
 * between events. It never swallows keys, and it resets the state when the enablement callback
 * says no or when it is uninstalled. DictationOutcome, the broker's result type, also lives here.
 */
using System.Runtime.InteropServices;
using VoxLocal.Native;
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>
/// Détection du double-appui sur Ctrl (Utilisation — Raccourci d'historique).
///
/// État machine pure : aucune API Windows, aucun accès au temps hors de la valeur fournie en paramètre,
/// aucun accès à l'interface. La décision est donc déterministe.
/// </summary>
/// <param name="DownTicks">Horodatage du dernier Ctrl enfoncé non encore relâché ; <c>0</c> si aucun.</param>
/// <param name="Tainted">La séquence en cours comporte une autre touche.</param>
/// <param name="LastTapTicks">Horodatage du relâchement du Ctrl net précédent ; <c>0</c> s'il n'y en a pas.</param>
public readonly record struct CtrlTapState(long DownTicks, bool Tainted, long LastTapTicks);

/// <summary>
/// Tick values are compared directly against WindowMs and MaxHoldMs, so callers must pass
/// milliseconds; the hook passes Environment.TickCount64.
/// </summary>
public static class CtrlTap
{
    /// <summary>Fenêtre des deux appuis : 400 ms, bornes incluses.</summary>
    public const int WindowMs = 400;

    /// <summary>Durée maximale d'un Ctrl enfoncé seul : 250 ms, bornes incluses.</summary>
    public const int MaxHoldMs = 250;

    /// <summary>
    /// Événement Windows délivré par <c>WH_KEYBOARD_LL</c>.
    /// Retourne l'état suivant et <c>true</c> lorsque l'appui final d'une séquence valide est reconnu.
    /// </summary>
    public static (CtrlTapState State, bool Fired) Feed(CtrlTapState state, int virtualKey, bool isKeyUp, long ticks)
    {
        // The generic, left and right Ctrl virtual-key codes all count as Ctrl.
        bool isCtrl = virtualKey is Win32.VK_CONTROL or 0xA2 or 0xA3;

        if (!isCtrl)
        {
            // Une autre touche enfoncée invalide l'appui en cours et oublie l'appui précédent.
            if (!isKeyUp)
            {
                // Pressing any other key, even while Ctrl is held, taints the current press and
                // drops the earlier clean tap, so a Ctrl+C between two taps never fires.
                var touched = state with { Tainted = true, LastTapTicks = 0 };
                return (touched, false);
            }
            return (state, false);
        }

        if (!isKeyUp)
        {
            // Ctrl seul doit rester l'état initial d'une séquence. Un auto-répétition Ctrl enfoncé,
            // ou la pression du second Ctrl d'une combinaison, ne redémarre jamais le chronomètre.
            if (state.DownTicks != 0 || !state.Tainted && state.DownTicks != 0)
            {
                return (state, false);
            }
            // A fresh press starts a new untainted sequence but keeps LastTapTicks, which is what
            // links it to a previous tap.
            return (new CtrlTapState(ticks, false, state.LastTapTicks), false);
        }

        long downTicks = state.DownTicks;
        // Example: Ctrl down at 1000 and up at 1300 gives 300 > 250, so the state resets and any
        // earlier tap is forgotten.
        if (downTicks == 0 || state.Tainted || ticks - downTicks > MaxHoldMs)
        {
            // Relâchement sans Ctrl enfoncé, relâchement après 250 ms, ou séquence contaminée :
            // l'état est rétabli à son état initial (DownTicks=0, Tainted=false, LastTapTicks=0).
            return (default, false);
        }

        // Example: the first tap is released at 1100, and the second is pressed at 1300 and
        // released at 1400. Since 1400 - 1100 = 300 ≤ 400, it fires. The window runs from release
        // to release, not from press to press.
        if (state.LastTapTicks != 0 && ticks - state.LastTapTicks <= WindowMs)
        {
            // Second appui net dans la fenêtre : état initial rétabli, et le déclenchement armé.
            return (default, true);
        }

        // Premier appui net : LastTapTicks mémorise le relâchement. Un horodatage nul est porté à 1
        // pour ne pas se confondre avec « aucun appui ».
        return (new CtrlTapState(0, false, ticks == 0 ? 1 : ticks), false);
    }
}

/// <summary>
/// Hook global de clavier (<c>WH_KEYBOARD_LL</c>) intégré à la boucle de messages WPF.
///
/// Il passe toujours l'événement à la prochaine fenêtre de hook, sans jamais consommer de frappe. Il appelle
/// <c>Feed()</c> dans le thread qui l'a installé, qui doit avoir une boucle de messages. Quand
/// <c>isEnabled</c> le refuse, l'état est réinitialisé en interne, sans fenêtre ni erreur.
/// </summary>
public sealed class CtrlTapHook : IDisposable
{
    /// <summary>
    /// This is posted with zero wParam and lParam, so the window behind _notifyWindow can recognise
    /// the double tap only by this message value.
    /// </summary>
    private const uint WmCtrlDoubleTap = 0x8003;

    private readonly Logger _log;
    private readonly IntPtr _notifyWindow;
    private readonly Func<bool> _isEnabled;

    private IntPtr _hook;
    /// <summary>
    /// Holds the delegate handed to native code so it is not collected while the hook is installed.
    /// </summary>
    private Win32.LowLevelKeyboardProc? _callback;
    /// <summary>
    /// State carried between callbacks; Feed returns a new value each time and it is stored back
    /// here.
    /// </summary>
    private CtrlTapState _state;

    public CtrlTapHook(Logger log, IntPtr notifyWindow, Func<bool> isEnabled)
    {
        _log = log;
        _notifyWindow = notifyWindow;
        _isEnabled = isEnabled;
    }

    public bool IsInstalled => _hook != IntPtr.Zero;

    /// <summary>Installe le hook. Idempotent ; à appeler depuis le thread de la boucle de messages.</summary>
    public void Install()
    {
        if (_hook != IntPtr.Zero) return;
        _callback = HookCallback;
        _hook = Win32.SetWindowsHookEx(
            Win32.WH_KEYBOARD_LL, _callback, Win32.GetModuleHandle(null), 0);
        if (_hook == IntPtr.Zero)
        {
            _log.Warn($"Installation du hook Ctrl refusée (erreur {Marshal.GetLastWin32Error()}).");
            // On failure the delegate is released and IsInstalled stays false, so Install can be
            // tried again.
            _callback = null;
            return;
        }
        _log.Info("Hook du double-appui sur Ctrl installé (n'intercepte rien).");
    }

    public void Uninstall()
    {
        if (_hook == IntPtr.Zero) return;
        Win32.UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _callback = null;
        // Resetting the state means a tap made before removal cannot pair with one made after
        // reinstalling.
        _state = default;
        _log.Info("Hook du double-appui sur Ctrl retiré.");
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        // Chaque événement passe au prochain hook ; seul un événement reconnu post un message.
        if (nCode >= 0)
        {
            int message = wParam.ToInt32();
            // System key messages count too, so keys pressed while Alt is held still reach Feed.
            bool down = message is Win32.WM_KEYDOWN or Win32.WM_SYSKEYDOWN;
            bool up = message is Win32.WM_KEYUP or Win32.WM_SYSKEYUP;
            if (down || up)
            {
                // The callback is queried on every key event, so disabling takes effect at the
                // next key and leaves no half-finished sequence behind.
                if (!_isEnabled())
                {
                    // Réinitialisation interne, sans interface ni journal.
                    _state = default;
                }
                else
                {
                    // The first field of the low-level keyboard structure at lParam is the
                    // virtual-key code.
                    int vk = Marshal.ReadInt32(lParam);
                    var (state, fired) = CtrlTap.Feed(_state, vk, up, Environment.TickCount64);
                    _state = state;
                    if (fired)
                        Win32.PostMessage(_notifyWindow, WmCtrlDoubleTap, IntPtr.Zero, IntPtr.Zero);
                }
            }
        }
        // This call runs for every event, including those with a negative nCode, so other hooks
        // and the focused application always see the key.
        return Win32.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    public void Dispose() => Uninstall();
}

/// <summary>Résultat d'une dictée demandée à <see cref="DictationBroker"/>.</summary>
public sealed record DictationOutcome(
    DictationOutcomeKind Kind,
    string? Text = null,
    string? Error = null)
{
    /// <summary>Un utilisateur dicte déjà : refus immédiat, sans toucher à sa session.</summary>
    public static readonly DictationOutcome Busy = new(DictationOutcomeKind.Busy);
    /// <summary>La session a été annulée.</summary>
    public static readonly DictationOutcome Cancelled = new(DictationOutcomeKind.Cancelled);
    /// <summary>Le délai imparti est dépassé sans réponse.</summary>
    public static readonly DictationOutcome TimedOut = new(DictationOutcomeKind.TimedOut);

    /// <summary>
    /// Ok carries the transcript and Failed carries the error text. The shared Busy, Cancelled and
    /// TimedOut instances carry neither.
    /// </summary>
    public static DictationOutcome Ok(string text) => new(DictationOutcomeKind.Ok, Text: text);

    public static DictationOutcome Failed(string error) => new(DictationOutcomeKind.Failed, Error: error);
}

/// <summary>Issue d'une dictée demandée au <see cref="DictationBroker"/>.</summary>
public enum DictationOutcomeKind { Ok, Busy, Cancelled, TimedOut, Failed }
