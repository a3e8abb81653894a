/*
 * The P/Invoke declarations and constants that the rest of the program calls, with the few small
 * helpers built on them (key inputs for SendInput, window classification, tool-window styles).
 */
using System.Runtime.InteropServices;
using System.Text;

namespace VoxLocal.Native;

/// <summary>Appels Win32 utilisés par l'application — seulement ceux que le code appelle.</summary>
public static class Win32
{
    /// <summary>
    /// Keys pressed while Alt is held, and F10, arrive as WM_SYSKEYDOWN and WM_SYSKEYUP instead, so
    /// a low-level keyboard hook watching a key must accept both pairs.
    /// </summary>
    public const int WM_KEYDOWN = 0x0100;
    public const int WM_KEYUP = 0x0101;
    public const int WM_SYSKEYDOWN = 0x0104;
    public const int WM_SYSKEYUP = 0x0105;
    public const int WM_HOTKEY = 0x0312;
    public const int WM_CLIPBOARDUPDATE = 0x031D;
    public const int WM_POWERBROADCAST = 0x0218;
    public const int WM_MOUSEWHEEL = 0x020A;
    public const int WH_KEYBOARD_LL = 13;
    /// <summary>
    /// Passing 14 with a LowLevelMouseProc picks the mouse overload of SetWindowsHookEx, as
    /// WheelHook.Install does.
    /// </summary>
    public const int WH_MOUSE_LL = 14;
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;
    public const uint MOD_WIN = 0x0008;
    /// <summary>
    /// OR-ed with the MOD_* keys when registering, MOD_NOREPEAT keeps a held combination from
    /// firing WM_HOTKEY again on auto-repeat.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;
    public const int VK_SHIFT = 0x10;
    public const int VK_CONTROL = 0x11;
    public const int VK_MENU = 0x12;
    public const int VK_ESCAPE = 0x1B;
    /// <summary>
    /// Letter keys use the code of the uppercase ASCII letter, so 0x43 is C and 0x56 is V.
    /// </summary>
    public const int VK_C = 0x43;
    public const int VK_V = 0x56;
    public const int VK_LWIN = 0x5B;
    public const int VK_RWIN = 0x5C;
    /// <summary>
    /// Index for GetWindowLongPtr and SetWindowLongPtr that selects the extended style; the WS_EX_*
    /// values are long so they OR directly with its ToInt64 result.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    public const long WS_EX_TOOLWINDOW = 0x00000080;
    public const long WS_EX_NOACTIVATE = 0x08000000;
    public const int SW_RESTORE = 9;
    public const uint WDA_NONE = 0x0;
    /// <summary>
    /// Arguments for SetWindowDisplayAffinity: WDA_EXCLUDEFROMCAPTURE leaves the window out of
    /// screen captures, WDA_NONE returns it to normal.
    /// </summary>
    public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    /// <summary>
    /// HALFTONE is a mode for SetStretchBltMode and SRCCOPY the raster operation StretchBlt uses to
    /// copy source pixels unchanged.
    /// </summary>
    public const int HALFTONE = 4;
    public const uint SRCCOPY = 0x00CC0020;
    /// <summary>
    /// Used as a parent handle, -3 makes a message-only window: it receives posted messages but is
    /// never shown.
    /// </summary>
    public static readonly nint HWND_MESSAGE = -3;

    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    public delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);
    /// <summary>
    /// The distinct type only picks the SetWindowsHookEx overload; native code keeps the pointer,
    /// so the caller must hold the delegate, as WheelHook does in _callback.
    /// </summary>
    public delegate nint LowLevelMouseProc(int nCode, nint wParam, nint lParam);

    /// <summary>MSLLHOOKSTRUCT : la molette porte son delta signé dans le mot haut de mouseData.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT { public POINT pt; public uint mouseData; public uint flags; public uint time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// Never filled by Key, but as the largest union member it fixes the size of InputUnion and so
    /// the cbSize SendInput expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>INPUT de SendInput ; l'union porte la plus grande des structures (souris).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion U;
    }

    /// <summary>
    /// Explicit layout puts both members at offset 0, so they share the same bytes and only the one
    /// named by INPUT.type is meaningful.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    /// <summary>
    /// One event each: a Ctrl+V chord is KeyDown(VK_CONTROL), KeyDown(VK_V), KeyUp(VK_V),
    /// KeyUp(VK_CONTROL), sent with cbSize = Marshal.SizeOf&lt;INPUT&gt;().
    /// </summary>
    public static INPUT KeyDown(int vk) => Key(vk, 0);
    public static INPUT KeyUp(int vk) => Key(vk, KEYEVENTF_KEYUP);

    /// <summary>
    /// Only wVk and dwFlags are set; wScan, time and dwExtraInfo stay 0, and a dwFlags of 0 means a
    /// press.
    /// </summary>
    private static INPUT Key(int vk, uint flags) => new()
    {
        type = INPUT_KEYBOARD,
        U = new InputUnion { ki = new KEYBDINPUT { wVk = (ushort)vk, dwFlags = flags } },
    };

    /// <summary>La touche est-elle enfoncée en ce moment (bit de poids fort de GetAsyncKeyState) ?</summary>
    public static bool IsKeyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>Aucune fenêtre, ou le bureau / la barre des tâches : pas d'application cible.</summary>
    public static bool IsShellWindow(nint hwnd)
    {
        // A zero handle is treated like the desktop, so callers with no foreground window get the
        // same answer as for the shell.
        if (hwnd == 0 || hwnd == GetShellWindow()) return true;
        // Exact, case-sensitive class names: Progman and WorkerW host the desktop, Shell_TrayWnd
        // the main taskbar and Shell_SecondaryTrayWnd the taskbars on other monitors.
        return ClassName(hwnd) is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd";
    }

    /// <summary>Console classique ou Windows Terminal : Ctrl+C y vaudrait une interruption.</summary>
    public static bool IsConsoleWindow(nint hwnd)
        => hwnd != 0 && ClassName(hwnd) is "ConsoleWindowClass" or "CASCADIA_HOSTING_WINDOW_CLASS";

    /// <summary>Fenêtre outil qui ne prend jamais le focus (hors Alt+Tab).</summary>
    public static void MakeNoActivateToolWindow(nint hwnd)
    {
        // Read first so the existing extended styles are kept; ToInt64 works for both pointer
        // sizes.
        long ex = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(ex | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE));
    }

    /// <summary>
    /// Returns an empty string when GetClassName fails, as for an invalid handle, so the class
    /// tests above simply do not match.
    /// </summary>
    private static string ClassName(nint hwnd)
    {
        var sb = new StringBuilder(256);
        return GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    /// <summary>
    /// SetLastError = true lets Marshal.GetLastWin32Error report why a call failed, as WheelHook
    /// logs after a refused hook.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(nint hWnd, int id);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, nint hMod, uint dwThreadId);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(nint hhk);
    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
    /// <summary>
    /// With null it returns the running executable's module, which WheelHook passes as hMod for its
    /// low-level hook.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandle(string? lpModuleName);
    /// <summary>
    /// Queues the message and returns without waiting, which keeps WheelHook's callback short.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")]
    private static extern nint GetShellWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);
    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint hWnd);
    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")]
    public static extern bool MoveWindow(nint hWnd, int x, int y, int width, int height, bool repaint);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern nint GetWindowLongPtr(nint hWnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    public static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);
    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT lpPoint);
    /// <summary>
    /// The number changes with each clipboard update, so comparing two readings tells whether the
    /// contents changed between them.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool AddClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RemoveClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint RegisterSuspendResumeNotification(nint hRecipient, uint flags);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterSuspendResumeNotification(nint handle);
    [DllImport("user32.dll")]
    public static extern bool SetWindowDisplayAffinity(nint hWnd, uint dwAffinity);
    [DllImport("dwmapi.dll")]
    public static extern int DwmFlush();
    /// <summary>
    /// GDI pairs: GetDC with ReleaseDC, CreateCompatibleDC with DeleteDC, CreateCompatibleBitmap
    /// with DeleteObject; select back the object SelectObject returned before deleting the bitmap.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint GetDC(nint hWnd);
    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hWnd, nint hDC);
    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleBitmap(nint hdc, int cx, int cy);
    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint hdc, nint h);
    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint ho);
    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll")]
    public static extern int SetStretchBltMode(nint hdc, int mode);
    /// <summary>
    /// Scales the source rectangle into the destination one; the mode set by SetStretchBltMode
    /// decides how pixels are combined when shrinking.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern bool StretchBlt(nint hdcDest, int xDest, int yDest, int wDest, int hDest,
        nint hdcSrc, int xSrc, int ySrc, int wSrc, int hSrc, uint rop);
}
