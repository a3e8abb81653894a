/*
 * Puts the Windows system backdrop behind a window through DWM: a transient (acrylic) backdrop,
 * or an accent blur with a tint. Each call returns false where the system refuses, and the window
 * then keeps its own opaque background.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace VoxLocal.UI.Glass;

internal static class WindowBackdrop
{
    internal enum Kind { None = 1, Main = 2, Transient = 3, Tabbed = 4 }

    private const int DwmwaSystemBackdropType = 38;
    private const int WcaAccentPolicy = 19;
    private const int AccentEnableAcrylicBlurBehind = 4;

    [StructLayout(LayoutKind.Sequential)]
    private struct AccentPolicy { public int State; public int Flags; public uint GradientColor; public int AnimationId; }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowCompositionData { public int Attribute; public nint Data; public int Size; }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("user32.dll")]
    private static extern bool SetWindowCompositionAttribute(nint hwnd, ref WindowCompositionData data);

    internal static bool TryApply(Window window, Kind kind)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        var value = (int)kind;
        try { return hwnd != 0 && DwmSetWindowAttribute(hwnd, DwmwaSystemBackdropType, ref value, sizeof(int)) == 0; }
        catch (Exception) { return false; }
    }

    /// <summary>Acrylic blur behind the window, tinted by <paramref name="tint"/> (0xAABBGGRR).</summary>
    internal static bool TryApplyBlurBehind(Window window, uint tint)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == 0) return false;
        var accent = new AccentPolicy { State = AccentEnableAcrylicBlurBehind, Flags = 2, GradientColor = tint };
        var size = Marshal.SizeOf<AccentPolicy>();
        var pointer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(accent, pointer, false);
            var data = new WindowCompositionData { Attribute = WcaAccentPolicy, Data = pointer, Size = size };
            return SetWindowCompositionAttribute(hwnd, ref data);
        }
        catch (Exception) { return false; }
        finally { Marshal.FreeHGlobal(pointer); }
    }
}
