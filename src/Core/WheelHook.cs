/*
 * The global Ctrl+Alt+wheel gesture: a WH_MOUSE_LL hook that, while the gate says the
 * power wheel applies, turns each wheel event made with Ctrl and Alt held into a WM_APP + 2 message
 * to the hotkey window (wParam = signed delta) and keeps it from scrolling the window below.
 * WheelNotch turns those deltas into whole power steps.
 */
using System.Runtime.InteropServices;
using VoxLocal.Native;
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>Molette → crans entiers : 120 unités par cran, le reste est gardé pour l'événement suivant.</summary>
public static class WheelNotch
{
    public const int Delta = 120;

    /// <summary>Ajoute <paramref name="delta"/> au reliquat (remis à zéro si <paramref name="reset"/>)
    /// et rend les crans entiers (positifs vers le haut) avec le nouveau reliquat.</summary>
    public static (int Steps, int Residu) Accumulate(int residu, int delta, bool reset)
    {
        var total = (reset ? 0 : residu) + delta;
        return (total / Delta, total % Delta);
    }
}

public sealed class WheelHook : IDisposable
{
    private const uint WmWheelNotch = 0x8002;

    private readonly Logger _log;
    private readonly IntPtr _notifyWindow;
    private readonly Func<bool> _applies;
    private IntPtr _hook;
    /// <summary>Holds the delegate handed to native code so it is not collected while installed.</summary>
    private Win32.LowLevelMouseProc? _callback;

    public WheelHook(Logger log, IntPtr notifyWindow, Func<bool> applies)
    {
        _log = log;
        _notifyWindow = notifyWindow;
        _applies = applies;
    }

    public void Install()
    {
        if (_hook != IntPtr.Zero) return;
        _callback = HookCallback;
        _hook = Win32.SetWindowsHookEx(Win32.WH_MOUSE_LL, _callback, Win32.GetModuleHandle(null), 0);
        if (_hook == IntPtr.Zero)
        {
            _log.Warn($"Installation du hook de molette refusée (erreur {Marshal.GetLastWin32Error()}).");
            _callback = null;
            return;
        }
        _log.Info("Hook de molette globale installé.");
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && wParam.ToInt32() == Win32.WM_MOUSEWHEEL
            && Win32.IsKeyDown(Win32.VK_CONTROL) && Win32.IsKeyDown(Win32.VK_MENU) && _applies())
        {
            var data = Marshal.PtrToStructure<Win32.MSLLHOOKSTRUCT>(lParam);
            Win32.PostMessage(_notifyWindow, WmWheelNotch, (short)(data.mouseData >> 16), 0);
            return 1;
        }
        return Win32.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        if (_hook == IntPtr.Zero) return;
        Win32.UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _callback = null;
    }
}
